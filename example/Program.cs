using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Ralveto.Drivers.Grabbers.CameraExtensions;
using Ralveto.Drivers.Grabbers.Common;
using Ralveto.Media.AwVideo;

namespace Ralveto.Media.Example
{
	/// <summary>
	/// Records a simulated camera into awvideo and AVI files, and exports awvideo files to AVI.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			Trace.Listeners.Add(new ConsoleTraceListener());
			if (args.Length == 2 || args.Length == 3)
			{
				double? number = args.Length == 3 ? double.Parse(args[2], CultureInfo.InvariantCulture) : null;
				if (args[0] == "record")
				{
					Record(args[1], number ?? 2);
					return 0;
				}
				if (args[0] == "export")
				{
					Export(args[1], number ?? 25);
					return 0;
				}
			}
			Console.Error.WriteLine("usage: Example.exe record DIR [seconds] | export FILE.awvideo [fps]");
			return 1;
		}

		/// <summary>
		/// The live AVI is live.avi, because the export writes camera.avi beside camera.awvideo.
		/// </summary>
		private static void Record(string dir, double seconds)
		{
			Directory.CreateDirectory(dir);
			SimulatedCamera camera = new SimulatedCamera(320, 240, 10, 25);
			string awvideo = Path.Combine(dir, "camera.awvideo");
			string live = Path.Combine(dir, "live.avi");

			Capture(camera, stop => camera.CaptureAwVideo(awvideo, stop), seconds);
			// CaptureAviVideo returns once it has estimated the rate from 3 s of frames.
			Capture(camera, stop => camera.CaptureAviVideo(live, stop), seconds);
			Console.WriteLine($"{live}: {AviFrames(live)} frames");
			Export(awvideo, 25);
		}

		private static void Capture(SimulatedCamera camera, Action<CancellationTokenSource> start, double seconds)
		{
			CancellationTokenSource stop = new CancellationTokenSource();
			start(stop);
			Thread.Sleep(TimeSpan.FromSeconds(seconds));
			stop.Cancel();
			while (camera.IsCapturing)
				Thread.Sleep(10);
		}

		private static void Export(string file, double fps)
		{
			AwVideoReader reader = new AwVideoReader(file);
			Console.WriteLine($"{file}: {reader.Width}x{reader.Height}, {reader.NumFrames} frames of {reader.GetImage(0).BitsPerPixel} bits");
			ExportAvi export = new ExportAvi(reader, fps);
			reader.Close();
			Console.WriteLine($"{export.OutputFile}: {AviFrames(export.OutputFile)} frames");
		}

		/// <summary>
		/// Reads dwTotalFrames from the main AVI header, which follows RIFF, LIST hdrl and avih.
		/// </summary>
		private static int AviFrames(string file)
		{
			using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
			{
				reader.BaseStream.Position = 48;
				return reader.ReadInt32();
			}
		}
	}
}
