/*
 * Drives the simulated cameras through the awvideo and AVI recorders as a caller would: by
 * starting and stopping capture, cancelling tokens or ending recordings. Each test then compares
 * the written file with the frames the camera sent, read back through AwVideoReader or AviHeaders.
 * Files.Collect subscribes before capture starts, so sent holds every frame of the chosen sensor
 * from the first one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ralveto.Drivers.Grabbers.CameraExtensions;
using Ralveto.Drivers.Grabbers.Common;
using Ralveto.Media.AVI;
using Ralveto.Media.AwVideo;
using Ralveto.Media.Exceptions;
using Xunit;

namespace Ralveto.Media.Tests
{
	/// <summary>
	/// Recording the simulated camera to awvideo and AVI files, as a user calls the recorders.
	/// </summary>
	public class RecordingTests
	{
		[Fact]
		public void CaptureAwVideoRecordsOnlyTheChosenSensorsFrames()
		{
			SimulatedCamera camera = new SimulatedCamera(8, 6, 10, 50, 2);
			List<byte[]> sent = Files.Collect(camera, 1);
			string file = Files.Temp(".awvideo");
			CancellationTokenSource stop = new CancellationTokenSource();

			camera.CaptureAwVideo(file, stop, 1);
			Thread.Sleep(400);
			stop.Cancel();
			Files.WaitUntil(() => !camera.IsCapturing);

			AwVideoReader reader = new AwVideoReader(file);
			Assert.Equal(8, reader.Width);
			Assert.Equal(6, reader.Height);
			// At 50 fps for 400 ms, about 20 frames of sensor 1 are sent. At least 5 must be
			// recorded, and never more than were sent.
			Assert.InRange(reader.NumFrames, 5, sent.Count);
			Assert.Equal(10, reader.GetImage(0).BitsPerPixel);
			// The recorder may miss frames sent before it attached, so its first frame is looked
			// up among those sent, and the rest must follow it one for one.
			int first = sent.FindIndex(f => f.SequenceEqual(reader.GetImage(0).RawData));
			Assert.True(first >= 0);
			for (int n = 0; n < reader.NumFrames; n++)
				Assert.Equal(sent[first + n], reader.GetImage(n).RawData);
			reader.Close();
		}

		[Fact]
		public void CaptureAviVideoAsyncEstimatesTheCamerasRate()
		{
			SimulatedCamera camera = new SimulatedCamera(8, 6, 8, 40);
			string file = Files.Temp(".avi");
			CancellationTokenSource stop = new CancellationTokenSource();

			camera.CaptureAviVideoAsync(file, stop);
			Files.WaitUntil(() => System.IO.File.Exists(file));
			Thread.Sleep(500);
			stop.Cancel();
			Files.WaitUntil(() => !camera.IsCapturing);

			AviHeaders avi = new AviHeaders(file);
			// The rate the recorder estimated must lie within a quarter of the camera's 40 fps.
			Assert.InRange(avi.Rate / (double)avi.Scale / 40, 0.75, 1.25);
			Assert.True(avi.TotalFrames > 5);
			Assert.Equal(avi.TotalFrames, avi.IndexEntries);
		}

		[Fact]
		public void AviVideoAtAGivenRateWritesTheFramesUpright()
		{
			SimulatedCamera camera = new SimulatedCamera(8, 6, 8, 50);
			List<byte[]> sent = Files.Collect(camera, 0);
			string file = Files.Temp(".avi");
			AviVideoNanEyeUSB2 video = new AviVideoNanEyeUSB2(file, camera, 0, 25);
			// Neither a recorder that never started nor one whose file cannot be made keeps the camera's frames.
			new AviVideoNanEyeUSB2(file, camera, 0, 25).Dispose();
			// A path under a file cannot be created, so the failure surfaces when StartVideo is
			// called, not in the constructor.
			Assert.Throws<VideoRecorderException>(new AviVideoNanEyeUSB2(Path.Combine(file, "video.avi"), camera, 0, 25).StartVideo);

			video.StartVideo();
			camera.StartCapture();
			Thread.Sleep(300);
			camera.StopCapture();
			video.EndRecording();

			AviHeaders avi = new AviHeaders(file);
			Assert.Equal(25.0, avi.Rate / (double)avi.Scale);
			// Capture stops before EndRecording, so every frame sent must be in the file once, in
			// both the header count and the index.
			Assert.Equal(sent.Count, avi.TotalFrames);
			Assert.Equal(sent.Count, avi.IndexEntries);
			// DIB rows are bottom-up: the file's first row is the frame's last.
			for (int i = 0; i < 48; i++)
				Assert.Equal(sent[0][(5 - i / 8) * 8 + i % 8], avi.FirstFrame[4 * i]);
		}

		[Fact]
		public void BothRecordersRecordTheProcessedImages()
		{
			SimulatedProcessingCamera camera = new SimulatedProcessingCamera(8, 6, 10, 50);
			List<byte[]> sent = Files.Collect(camera, 0);
			string awFile = Files.Temp(".awvideo");
			string aviFile = Files.Temp(".avi");
			AwRawVideo raw = new AwRawVideo(awFile, camera);
			RealTimeAviVideo avi = new RealTimeAviVideo(aviFile, camera, 25.0);

			raw.StartVideo();
			avi.StartVideo();
			camera.StartCapture();
			Thread.Sleep(300);
			camera.StopCapture();
			raw.EndRecording();
			avi.EndRecording();

			AwVideoReader reader = new AwVideoReader(awFile);
			byte[] aviFrame = new AviHeaders(aviFile).FirstFrame;
			Assert.Equal(sent.Count, reader.NumFrames);
			for (int i = 0; i < 48; i++)
			{
				// A 10-bit sample of 1 in sent[0] gives 1023 - 1 = 1022 in the awvideo file, and
				// 1022 / 4 = 255 in the AVI file.
				int negative = 1023 - (sent[0][2 * i] << 8 | sent[0][2 * i + 1]);
				Assert.Equal(negative, reader.GetImage(0)[i / 8, i % 8]);
				// Pixel i of frame row i / 8 sits in file row 5 - i / 8 at four bytes a pixel, so
				// pixel 0 is read at byte 4 * 40 = 160.
				Assert.Equal(negative / 4, aviFrame[4 * ((5 - i / 8) * 8 + i % 8)]);
			}
			reader.Close();
		}

		[Fact]
		public void RecordersTellWhenTheyStartAndFinish()
		{
			SimulatedCamera camera = new SimulatedCamera(8, 6, 8, 50);
			AwRawVideo video = new AwRawVideo(Files.Temp(".awvideo"), camera);
			List<string> messages = new List<string>();
			video.videoRecorderNotification += (o, message) => messages.Add(message);

			video.StartVideo();
			video.EndRecording();

			// The recorder announces its start and its finish even with no frame captured in
			// between.
			Assert.Equal(new[] { "Video recording started.", "Video recording finished." }, messages);
		}
	}
}
