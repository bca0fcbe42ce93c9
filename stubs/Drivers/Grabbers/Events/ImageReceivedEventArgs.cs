// Stand-in for the camera driver's frame event arguments.
using System;

namespace Ralveto.Drivers.Grabbers.Events
{
	/// <summary>
	/// One frame of one sensor: one byte a pixel at 8 bits or less, else two bytes a pixel, high
	/// byte first.
	/// </summary>
	public class ImageReceivedEventArgs : EventArgs
	{
		public ImageReceivedEventArgs(int sensorId, uint timeStamp, byte[] pixelData, int bitsPerPixel, int width, int height)
		{
			SensorID = sensorId;
			TimeStamp = timeStamp;
			PixelData = pixelData;
			BitsPerPixel = bitsPerPixel;
			Width = width;
			Height = height;
		}

		public int SensorID { get; }
		/// <summary>
		/// Milliseconds since the capture started.
		/// </summary>
		public uint TimeStamp { get; }
		public byte[] PixelData { get; }
		public int BitsPerPixel { get; }
		public int Width { get; }
		public int Height { get; }
	}
}
