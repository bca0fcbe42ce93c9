// Stand-in for a camera device whose controller also processes images.
using System;
using Ralveto.Drivers.Grabbers.Events;
using Ralveto.Imaging;

namespace Ralveto.Drivers.Grabbers.Common
{
	/// <summary>
	/// The simulated camera, raising after each frame's ImageTransaction an ImageProcessed with the
	/// frame's negative (2^bits - 1 - value), so that processed images differ from raw frames.
	/// </summary>
	public class SimulatedProcessingCamera : SimulatedCamera, ICameraControllerImageProcessor
	{
		public SimulatedProcessingCamera(int width, int height, int bitsPerPixel, double framesPerSecond, int sensors = 1)
			: base(width, height, bitsPerPixel, framesPerSecond, sensors)
		{
		}

		public event EventHandler<ImageProcessedEventArgs> ImageProcessed;

		protected override void OnFrame(ImageReceivedEventArgs e)
		{
			base.OnFrame(e);

			int bytes = e.BitsPerPixel > 8 ? 2 : 1;
			int max = (1 << e.BitsPerPixel) - 1;
			byte[] negative = new byte[e.PixelData.Length];
			for (int i = 0; i < negative.Length; i += bytes)
			{
				int value = max - (bytes == 2 ? e.PixelData[i] << 8 | e.PixelData[i + 1] : e.PixelData[i]);
				negative[i] = (byte)(bytes == 2 ? value >> 8 : value);
				negative[i + bytes - 1] = (byte)value;
			}
			ImageProcessed?.Invoke(this, new ImageProcessedEventArgs(new RawImage(e.Width, e.Height, e.BitsPerPixel, negative)));
		}
	}
}
