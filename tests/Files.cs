using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Ralveto.Drivers.Grabbers;

namespace Ralveto.Media.Tests
{
	/// <summary>
	/// Temporary files, the frames a camera sent, and awvideo files written by hand.
	/// </summary>
	internal static class Files
	{
		public static string Temp(string extension)
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return Path.Combine(folder, "video" + extension);
		}

		public static List<byte[]> Collect(ICameraDataProvider camera, int sensor)
		{
			List<byte[]> frames = new List<byte[]>();
			camera.ImageTransaction += (o, e) =>
			{
				if (e.SensorID == sensor)
					frames.Add(e.PixelData);
			};
			return frames;
		}

		public static void WaitUntil(Func<bool> condition)
		{
			for (int i = 0; i < 200 && !condition(); i++)
				Thread.Sleep(50);
			if (!condition())
				throw new TimeoutException();
		}

		/// <summary>
		/// Writes the big-endian header, with the bits field only for 0xa2e0ce80, then the
		/// two-byte samples high byte first.
		/// </summary>
		public static string AwVideo(uint magic, int width, int height, int bits, params int[][] frames)
		{
			string path = Temp(".awvideo");
			List<int> header = new List<int> { (int)magic, frames.Length, width, height };
			if (magic == 0xa2e0ce80)
				header.Add(bits);
			IEnumerable<byte> data = header.SelectMany(v => BitConverter.GetBytes(v).Reverse())
				.Concat(frames.SelectMany(f => f.SelectMany(v => new[] { (byte)(v >> 8), (byte)v })));
			File.WriteAllBytes(path, data.ToArray());
			return path;
		}
	}

	/// <summary>
	/// An AVI file's own headers: avih's frame count, the first strh's scale and rate, the idx1
	/// entries and the first frame's chunk.
	/// </summary>
	internal class AviHeaders
	{
		public AviHeaders(string path)
		{
			byte[] file = File.ReadAllBytes(path);
			int avih = Find(file, "avih") + 8;
			int strh = Find(file, "strh") + 8;
			int frame = Find(file, "00db");
			TotalFrames = BitConverter.ToInt32(file, avih + 16);
			Scale = BitConverter.ToInt32(file, strh + 20);
			Rate = BitConverter.ToInt32(file, strh + 24);
			IndexEntries = BitConverter.ToInt32(file, Find(file, "idx1") + 4) / 16;
			FirstFrame = file.Skip(frame + 8).Take(BitConverter.ToInt32(file, frame + 4)).ToArray();
		}

		public int TotalFrames { get; }
		public int Scale { get; }
		public int Rate { get; }
		public int IndexEntries { get; }
		public byte[] FirstFrame { get; }

		private static int Find(byte[] file, string id)
		{
			for (int i = 0; i < file.Length - 3; i++)
				if (Encoding.ASCII.GetString(file, i, 4) == id)
					return i;
			return -1;
		}
	}
}
