/*
 * Opens an awvideo file, parses its big-endian header and serves single frames by seeking. The
 * constructor reads magic, frame count, width and height. It then either reads a stored bit depth
 * or, for the other magic value, infers one by scanning the first frame's samples. From that depth
 * it derives bytes per pixel and the offset where frame data begins. Failures show a message box
 * instead of throwing; after an early return GetImage yields null, since either the stream was
 * never opened or NumFrames is still -1.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Ralveto.Media.AwVideo
{
	/// <summary>
	/// This class reads an awvideo file and provide useful get methods
	/// </summary>
	public class AwVideoReader
	{
		private Stream stream;

		/// <summary>
		/// NumFrames stays -1 if the header was never read, so every frame id is rejected.
		/// </summary>
		private int width, height, numFrames = -1;

		public int Width
		{
			get
			{
				return this.width;
			}
		}
		public int Height
		{
			get
			{
				return this.height;
			}
		}
		public int NumFrames
		{
			get
			{
				return numFrames;
			}
		}
		public string Name
		{
			get
			{
				return name;
			}
		}
		public string FileName
		{
			get
			{
				return fileName;
			}
		}
		public long Size
		{
			get
			{
				// Total pixel-data bytes, widened to long first. For example, 1920*1080*2*1000 =
				// 4147200000 would overflow int.
				return Convert.ToInt64(this.width) * this.height * this.numBytes * this.NumFrames;
			}
		}
		/// <summary>
		/// Byte offset of frame 0: 20 for the 0xa2e0ce80 layout, 16 for the other, which has no
		/// stored depth field.
		/// </summary>
		private int startOffset;

		private string name;
		private string fileName;
		private int numBits;
		private int numBytes;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="_fileName">Location of the file</param>
		public AwVideoReader(string _fileName)
		{
			try
			{
				fileName = _fileName;

				if (Path.GetExtension(fileName ) != ".awvideo")
				{
					MessageBox.Show("Awvideovisualizar can only open awvideo files!", "File not valid");
					return;
				}

				name = Path.GetFileNameWithoutExtension(fileName);

				stream = new BufferedStream(File.Open(fileName, FileMode.Open));

				int currentPos = 0;

				byte[] bytesBuffer = new byte[4];

				stream.Read(bytesBuffer, 0, 4);
				// Header fields are big-endian, and reversing converts them for BitConverter on a
				// little-endian host.
				Array.Reverse(bytesBuffer);
				currentPos += 4;

				UInt32 magic;

				magic = System.BitConverter.ToUInt32(bytesBuffer, 0);

				if ((magic != 0xa2e0ce80) && (magic != 0xa2e0ce52))
				{
					MessageBox.Show("Magic id " + magic + "not valid! Valid magic id: 0xa2e0ce80 or 0xa2e0ce52", "File not valid");
					return;
				}

				// Frames
				stream.Read(bytesBuffer, 0, 4);
				Array.Reverse(bytesBuffer);
				currentPos += 4;
				numFrames = System.BitConverter.ToInt32(bytesBuffer, 0);
				// Width
				stream.Read(bytesBuffer, 0, 4);
				Array.Reverse(bytesBuffer);
				currentPos += 4;
				width = System.BitConverter.ToInt32(bytesBuffer, 0);

				// Height
				stream.Read(bytesBuffer, 0, 4);
				Array.Reverse(bytesBuffer);
				currentPos += 4;
				height = System.BitConverter.ToInt32(bytesBuffer, 0);

				if (magic == 0xa2e0ce80)
				{
					stream.Read(bytesBuffer, 0, 4);
					Array.Reverse(bytesBuffer);
					currentPos += 4;
					//bits
					numBits = System.BitConverter.ToInt32(bytesBuffer, 0);
				}
				else if (magic == 0xa2e0ce52)
				{
					// The first width*height 16-bit big-endian samples are scanned for their
					// maximum. This moves the stream past them, which GetImage undoes by seeking.
					int max = 0;
					byte[] data = new byte[2];
					long sampleBytes = (long)width * height * 2;
					for (long i = 0; i < sampleBytes; i += 2)
					{
						if (stream.Read(data, 0, 2) < 2)
							break;
						Array.Reverse(data);

						short temp = BitConverter.ToInt16(data, 0);
						if (temp > max)
							max = temp;
					}

					// Depth is the count of binary digits of the maximum, floored at 10. A max of
					// 4095 gives 12, and a max of 300 gives 9, raised to 10.
					numBits = Convert.ToString(max, 2).Length;

					if (numBits < 10)
						numBits = 10;
				}

				// Rounds bits up to whole bytes: 12 bits gives 1.5, so 2 bytes, while 8 bits gives
				// exactly 1.
				double nb = (double)(numBits) / 8;
				int additionalbyte = ((nb - Math.Truncate(nb) == 0) ? 0 : 1);
				numBytes = Convert.ToInt32(Math.Truncate(nb) + additionalbyte);

				startOffset = currentPos;
			}
			catch (Exception)
			{
				MessageBox.Show("File " + fileName + " could not be opened!\nPlease check that the file has the correct awvideo format");
			}
		}

		/// <summary>
		/// Gets an image from the file
		/// </summary>
		/// <param name="frameId">The zero-based id of the frame.</param>
		/// <returns>A frame, or null if no frame was found</returns>
		public Imaging.PGMImage GetImage(long frameId)
		{
			if (stream == null)
				return null;

			// Sizes above int.MaxValue are rejected because Read takes an int count.
			long frameSize = (long)Width * Height * numBytes;

			if (frameId < 0 || frameId >= NumFrames || frameSize < 0 || frameSize > int.MaxValue)
				return null;

			long currentFrame = frameId * frameSize + startOffset;

			if (currentFrame < 0)
				return null;

			// Keeps the read inside both the header-declared data and the real file length, so a
			// truncated file yields null rather than a short frame.
			if (currentFrame + frameSize > Size + startOffset)
				return null;

			if (currentFrame + frameSize > stream.Length)
				return null;

			if (stream.Position != currentFrame)
				stream.Seek(currentFrame, SeekOrigin.Begin);

			byte[] fullImage = new byte[frameSize];
			stream.Read(fullImage, 0, (int)frameSize);




			return new Imaging.PGMImage(Width, Height, numBits, fullImage);
		}

		/// <summary>
		/// Closes the file
		/// </summary>
		public void Close()
		{
			// Does nothing when the constructor returned before opening the stream.
			if (stream != null)
				stream.Close();
		}
	}
}
