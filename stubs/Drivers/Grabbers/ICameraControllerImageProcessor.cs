// Stand-in for the camera driver's image processor interface.
using System;
using Ralveto.Drivers.Grabbers.Events;

namespace Ralveto.Drivers.Grabbers
{
	/// <summary>
	/// A camera controller that also raises ImageProcessed with the processed image of each frame.
	/// </summary>
	public interface ICameraControllerImageProcessor
	{
		event EventHandler<ImageProcessedEventArgs> ImageProcessed;
	}
}
