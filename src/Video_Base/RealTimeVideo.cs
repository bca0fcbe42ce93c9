/*
 * Base for recorders fed live by a camera provider. StartVideo subscribes the subclass handler to
 * ImageProcessed if the provider implements ICameraControllerImageProcessor, otherwise to
 * ImageTransaction, and starts a stopwatch. EndRecording removes that subscription, stops the
 * stopwatch and traces duration, frame count and measured rate. Subclasses implement both handlers
 * and store the frames.
 */
using System;
using System.Diagnostics;
using Ralveto.Drivers.Grabbers;
using Ralveto.Imaging;
using Ralveto.Media.Exceptions;

namespace Ralveto.Media.Video_Base
{
	public abstract partial class RealTimeVideo : VideoMonitor
	{
		/// <summary>
		/// The frame size is the provider's, known before any frame arrives.
		/// </summary>
		protected RealTimeVideo(string fileName, ICameraDataProvider provider, int sensorId, bool continuousRecording = true)
			: base(fileName, sensorId, continuousRecording)
		{
			Provider = provider;
			Width = provider.Width;
			Height = provider.Height;
		}
		protected RealTimeVideo(string fileName, ICameraDataProvider provider, bool continuousRecording = true)
			: this(fileName, provider, 0, continuousRecording)
		{

		}
		/// <summary>
		/// Will start recording video. Subscribe to ImageTransaction event
		/// </summary>
		public override void StartVideo()
		{
			if (Provider == null)
				throw new VideoRecorderException("Invalid Provider.");

			// Provider is fixed at construction, so EndRecording's identical test unsubscribes
			// from the same event.
			if (Provider is ICameraControllerImageProcessor)
				((ICameraControllerImageProcessor)Provider).ImageProcessed += provider_ImageProcessed;
			else
				Provider.ImageTransaction += provider_ImageTransaction;

			// Start resumes rather than resets, so after a rollover the stopwatch keeps counting
			// from the earlier file.
			stopwatch.Start();

			OnNewMessage("Video recording started.");
		}

		/// <summary>
		/// Will end video recording
		/// </summary>
		public override void EndRecording()
		{
			if (Provider is ICameraControllerImageProcessor)
				((ICameraControllerImageProcessor)Provider).ImageProcessed -= provider_ImageProcessed;
			else
				Provider.ImageTransaction -= provider_ImageTransaction;

			stopwatch.Stop();

			TimeSpan ts = TimeSpan.FromMilliseconds(stopwatch.ElapsedMilliseconds);

			Trace.TraceInformation("Total time: " + String.Format("{0:D2}h:{1:D2}m:{2:D2}s:{3:D3}ms",
			ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds));

			Trace.TraceInformation("Total Video frames: " + TotalFrameCount, "debug");
			// 300 frames over 10000 ms gives 30.00. With zero elapsed ms the float division gives
			// infinity or NaN instead of throwing.
			Trace.TraceInformation("Video Calculated FPS: " + (TotalFrameCount / (stopwatch.ElapsedMilliseconds / 1000f)).ToString("0.00"), "Debug");
			Trace.TraceInformation("Video FPS: " + framerate.ToString("0.00"), "Debug");

			OnNewMessage("Video recording finished.");
		}

		protected abstract void provider_ImageTransaction(object sender, Drivers.Grabbers.Events.ImageReceivedEventArgs e);
		protected abstract void provider_ImageProcessed(object sender, Drivers.Grabbers.Events.ImageProcessedEventArgs e);

		private Stopwatch stopwatch = new Stopwatch();
		protected double framerate;
		protected ICameraDataProvider Provider { get; }
		/// <summary>
		/// Milliseconds elapsed while recording, accumulated across restarts.
		/// </summary>
		protected double TimeStampInterval { get { return stopwatch.ElapsedMilliseconds; } }

	}
}
