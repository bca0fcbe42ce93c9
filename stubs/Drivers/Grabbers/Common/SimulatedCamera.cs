// Stand-in for the camera device: a simulated camera that makes its frames on its own thread.
using System;
using System.Diagnostics;
using System.Threading;
using Ralveto.Drivers.Grabbers.Events;

namespace Ralveto.Drivers.Grabbers.Common
{
	/// <summary>
	/// While capturing, a thread raises ImageTransaction for each sensor at the given rate. A pixel
	/// is 1 + (x + 3y + 5 frame + 7 sensor) modulo (2^bits - 2), so no frame is all zero.
	/// </summary>
	public class SimulatedCamera : ICameraDataProvider
	{
		private readonly int bitsPerPixel;
		private readonly double framesPerSecond;
		private readonly int sensors;
		private Thread thread;
		private volatile bool stopping;

		public SimulatedCamera(int width, int height, int bitsPerPixel, double framesPerSecond, int sensors = 1)
		{
			Width = width;
			Height = height;
			this.bitsPerPixel = bitsPerPixel;
			this.framesPerSecond = framesPerSecond;
			this.sensors = sensors;
		}

		public event EventHandler<ImageReceivedEventArgs> ImageTransaction;

		public int Width { get; }
		public int Height { get; }
		/// <summary>
		/// True until the capture thread has ended, also after StopCapture was called on it.
		/// </summary>
		public bool IsCapturing => thread != null && thread.IsAlive;

		public void StartCapture()
		{
			if (IsCapturing)
				return;
			stopping = false;
			thread = new Thread(Run) { IsBackground = true };
			thread.Start();
		}

		/// <summary>
		/// Waits for the capture thread to end, unless it is called on that thread.
		/// </summary>
		public void StopCapture()
		{
			stopping = true;
			if (thread != null && thread != Thread.CurrentThread)
				thread.Join();
		}

		protected virtual void OnFrame(ImageReceivedEventArgs e)
		{
			ImageTransaction?.Invoke(this, e);
		}

		private void Run()
		{
			Stopwatch clock = Stopwatch.StartNew();
			for (int frame = 0; !stopping; frame++)
			{
				for (int sensor = 0; sensor < sensors && !stopping; sensor++)
					OnFrame(new ImageReceivedEventArgs(sensor, (uint)clock.ElapsedMilliseconds, Pixels(frame, sensor), bitsPerPixel, Width, Height));

				int wait = (int)((frame + 1) * 1000 / framesPerSecond - clock.ElapsedMilliseconds);
				if (wait > 0)
					Thread.Sleep(wait);
			}
		}

		private byte[] Pixels(int frame, int sensor)
		{
			int bytes = bitsPerPixel > 8 ? 2 : 1;
			int range = (1 << bitsPerPixel) - 2;
			byte[] data = new byte[Width * Height * bytes];
			for (int i = 0; i < Width * Height; i++)
			{
				int value = 1 + (i % Width + 3 * (i / Width) + 5 * frame + 7 * sensor) % range;
				data[i * bytes] = (byte)(bytes == 2 ? value >> 8 : value);
				data[i * bytes + bytes - 1] = (byte)value;
			}
			return data;
		}
	}
}
