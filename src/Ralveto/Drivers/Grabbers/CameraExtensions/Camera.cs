/*
 * Extension methods that start recording from a camera provider and stop it later through a
 * cancellation token. Each creates an awvideo or AVI recorder for one sensor and subscribes a
 * handler to ImageTransaction. On the first frame seen after cancellation, the handler
 * unsubscribes itself, ends and disposes the recorder, and stops capture if it was off beforehand.
 * The methods return once recording is running, and the async variants do the same setup on a
 * thread-pool task.
 */
using System;
using Ralveto.Drivers.Grabbers;
using Ralveto.Drivers.Grabbers.Events;
using Ralveto.Media.AVI;
using Ralveto.Media.AwVideo;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Ralveto.Drivers.Grabbers.CameraExtensions
{
	public static class Camera
	{
		public static void CaptureAwVideo(this ICameraDataProvider controller, string filename, CancellationTokenSource stopRecording, int senId = 0)
		{
			var video = new AwRawVideo(filename, controller, senId);

			// Remembered so stopping only turns capture off when this call turned it on.
			var wasCapturing = controller.IsCapturing;
			EventHandler<ImageReceivedEventArgs> stopHandler = null;
			stopHandler = (o, e) =>
			{
				// Serialises the stop check across concurrent frame events on the recorder object.
				lock (video)
					if (stopRecording.IsCancellationRequested)
					{
						controller.ImageTransaction -= stopHandler;
						video.EndRecording();
						video.Dispose();

						if (!wasCapturing)
						{
							controller.StopCapture();
						}
					}
			};
			try
			{
				controller.ImageTransaction += stopHandler;

				// The awvideo file is created before capture starts, whereas the AVI variant
				// starts capture first.
				video.StartVideo();

				if (!wasCapturing)
				{
					controller.StartCapture();
				}
			}
			catch
			{
				// StartVideo runs before StartCapture, so when it throws capture has not been
				// started by this call.
				controller.ImageTransaction -= stopHandler;
				throw;
			}
		}
		public static void CaptureAviVideo(this ICameraDataProvider controller, string filename, CancellationTokenSource stopRecording, int senId = 0)
		{
			var video = new RealTimeAviVideo(filename, controller, senId);

			var wasCapturing = controller.IsCapturing;
			EventHandler<ImageReceivedEventArgs> stopHandler = null;
			stopHandler = (o, e) =>
			{
				lock (video)
					if (stopRecording.IsCancellationRequested)
					{
						controller.ImageTransaction -= stopHandler;
						video.EndRecording();
						video.Dispose();

						if (!wasCapturing)
						{
							controller.StopCapture();
						}
					}

			};
			try
			{
				controller.ImageTransaction += stopHandler;

				if (!wasCapturing)
				{
					controller.StartCapture();
				}

				video.StartVideo();
			}
			catch
			{
				// Capture may already have been started by this call, so it is stopped again
				// unless it ran beforehand.
				controller.ImageTransaction -= stopHandler;
				if (!wasCapturing)
				{
					controller.StopCapture();
				}
				throw;
			}
		}

		/// <summary>
		/// async void: callers cannot await it, and the exception rethrown after the await goes to
		/// the thread pool or synchronization context, not to the caller.
		/// </summary>
		public static async void CaptureAwVideoAsync(this ICameraDataProvider controller, string filename, CancellationTokenSource stopRecording, int senId = 0)
		{
			try
			{
				await Task.Run(() =>
				{
					var video = new AwRawVideo(filename, controller, senId);

					var wasCapturing = controller.IsCapturing;
					EventHandler<ImageReceivedEventArgs> stopHandler = null;
					stopHandler = (o, e) =>
					{
						lock (video)
							if (stopRecording.IsCancellationRequested)
							{
								controller.ImageTransaction -= stopHandler;
								video.EndRecording();
								video.Dispose();

								if (!wasCapturing)
								{
									controller.StopCapture();
								}
							}
					};
					controller.ImageTransaction += stopHandler;

					video.StartVideo();

					if (!wasCapturing)
					{
						controller.StartCapture();
					}
				}).ConfigureAwait(false);
			}
			catch (Exception)
			{
				throw;
			}
		}

		public static async void CaptureAviVideoAsync(this ICameraDataProvider controller, string filename, CancellationTokenSource stopRecording, int senId = 0)
		{
			try
			{
				await Task.Run(() =>
				{
					var video = new RealTimeAviVideo(filename, controller, senId);

					var wasCapturing = controller.IsCapturing;
					EventHandler<ImageReceivedEventArgs> stopHandler = null;
					stopHandler = (o, e) =>
					{
						lock (video)
							if (stopRecording.IsCancellationRequested)
							{
								controller.ImageTransaction -= stopHandler;
								video.EndRecording();
								video.Dispose();

								if (!wasCapturing)
								{
									controller.StopCapture();
								}
							}

					};
					controller.ImageTransaction += stopHandler;

					if (!wasCapturing)
					{
						controller.StartCapture();
					}

					video.StartVideo();
				}).ConfigureAwait(false);
			}
			catch (Exception)
			{
				throw;
			}
		}
	}
}
