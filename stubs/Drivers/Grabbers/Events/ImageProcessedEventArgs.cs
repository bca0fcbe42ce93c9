// Stand-in for the camera driver's processed image event arguments.
using System;
using Ralveto.Imaging;

namespace Ralveto.Drivers.Grabbers.Events
{
	/// <summary>
	/// The processed image of one frame.
	/// </summary>
	public class ImageProcessedEventArgs : EventArgs
	{
		public ImageProcessedEventArgs(GrayImage image)
		{
			Image = image;
		}

		public GrayImage Image { get; }
	}
}
