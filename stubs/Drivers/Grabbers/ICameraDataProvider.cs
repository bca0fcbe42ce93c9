// Stand-in for the camera driver's frame provider interface.
using System;
using Ralveto.Drivers.Grabbers.Events;

namespace Ralveto.Drivers.Grabbers
{
	/// <summary>
	/// A camera that raises ImageTransaction for each frame of each sensor while it captures.
	/// </summary>
	public interface ICameraDataProvider
	{
		event EventHandler<ImageReceivedEventArgs> ImageTransaction;
		bool IsCapturing { get; }
		int Width { get; }
		int Height { get; }
		void StartCapture();
		void StopCapture();
	}
}
