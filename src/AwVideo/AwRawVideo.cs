/*
 * Records live camera frames into an uncompressed awvideo file. StartVideo writes a 20-byte
 * big-endian header with placeholder frame-count and bit-depth fields. Each incoming frame is
 * appended raw after it. EndRecording then patches those two fields in place. A single static lock
 * serialises header writes, frame appends and patching for every instance.
 */
using System;
using System.IO;
using Ralveto.Drivers.Grabbers;
using Ralveto.Drivers.Grabbers.Events;
using Ralveto.Imaging;
using Ralveto.Media.Exceptions;
using Ralveto.Media.Video_Base;

namespace Ralveto.Media.AwVideo
{
	public class AwRawVideo : RealTimeVideo
	{
		/// <summary>
		/// Static, so all recorders of this type share one lock, not just this instance.
		/// </summary>
		private static Object locker = new Object();
		public AwRawVideo(string fileName, ICameraDataProvider provider, int sensorId, bool continuousRecording = true)
			: base(fileName, provider, sensorId, continuousRecording)
		{

		}
		public AwRawVideo(string fileName, ICameraDataProvider provider, bool continuousRecording = true)
			: this(fileName, provider, 0, continuousRecording)
		{
		}

		public override void StartVideo()
		{
			lock (locker)
			{
				base.StartVideo();
				try
				{
					// Header order is magic, frame count, width, height, bit depth. The two zeros
					// are placeholders patched at offsets 4 and 16, and FileMode.Create truncates
					// an existing file.
					using (BinaryWriter writer = new BinaryWriter(new FileStream(FileName, FileMode.Create)))
					{
						writer.Write(Utilities.ConvertToBig(magicId));
						writer.Write(0);
						writer.Write(Utilities.ConvertToBig(Width));
						writer.Write(Utilities.ConvertToBig(Height));
						writer.Write(0);
					}
				}
				catch (Exception e)
				{
					// Removes the event subscription made by base.StartVideo before the wrapped
					// exception is thrown.
					EndRecording();
					throw new VideoRecorderException("Exception throw while creating awvideo file: " + e.Message, e);
				}
			}
		}

		public override void EndRecording()
		{
			lock (locker)
			{
				base.EndRecording();

				try
				{
					// Opens without truncating so only the placeholders change. Offset 4 gets
					// FrameCount and offset 16 the bit depth of the last frame written.
					using (BinaryWriter writer = new BinaryWriter(new FileStream(FileName, FileMode.Open)))
					{
						writer.Seek(4, SeekOrigin.Begin);
						writer.Write(Utilities.ConvertToBig(FrameCount));
						writer.Seek(16, SeekOrigin.Begin);
						writer.Write(Utilities.ConvertToBig(numBits));
					}
				}
				catch (Exception e)
				{
					throw new VideoRecorderException("Exception throw while closing awvideo file: " + e.Message, e);
				}
			}
		}

		public override void Dispose()
		{
		}

		protected override void provider_ImageTransaction(object sender, ImageReceivedEventArgs e)
		{
			// Frames from other sensors of the same provider are ignored.
			if (e.SensorID != SensorId)
				return;

			AddFrame(e);
		}

		protected override void provider_ImageProcessed(object sender, ImageProcessedEventArgs e)
		{
			AddFrame(e);
		}

		private void AddFrame(ImageReceivedEventArgs e)
		{
			lock (locker)
			{
				#region ProcessImage
				// Overwritten on every frame, so the header ends up with the depth of the last
				// one.
				numBits = e.BitsPerPixel;

				// Null means every byte of the frame was zero.
				byte[] final = Utilities.FrameVerifier(e);

				if (final == null)
				{
					throw new VideoRecorderException("Image data is corrupt.");
				}
				#endregion ProcessImage

				// Counts the frame. Near the 1073741823-byte limit the base may call EndRecording
				// and StartVideo to roll over, re-entering this lock (Monitor locks are
				// reentrant), so the bytes below go to the new FileName.
				base.AddFrame(final);

				try
				{
					// The file is opened, appended to and closed per frame, so nothing stays open
					// between frames.
					using (BinaryWriter writer = new BinaryWriter(new FileStream(FileName, FileMode.Append)))
					{
						writer.Write(final, 0, final.Length);
					}
				}
				catch (Exception e2)
				{
					throw new VideoRecorderException("Error writing frame: " + e2.Message, e2);
				}
			}
		}

		private void AddFrame(ImageProcessedEventArgs e)
		{
			lock (locker)
			{
				#region ProcessImage
				numBits = e.Image.BitsPerPixel;

				// Packs the image at 2 bytes per pixel, high byte first, whatever its
				// BitsPerPixel.
				byte[] final = Utilities.GetData(e.Image);
				#endregion ProcessImage

				base.AddFrame(final);

				try
				{
					using (BinaryWriter writer = new BinaryWriter(new FileStream(FileName, FileMode.Append)))
					{
						writer.Write(final, 0, final.Length);
					}
				}
				catch (Exception e2)
				{
					throw new VideoRecorderException("Error writing frame: " + e2.Message, e2);
				}
			}
		}
		private uint magicId = 0xa2e0ce80;
		private int numBits;
		protected override string EXT => (".awvideo");
	}
}
