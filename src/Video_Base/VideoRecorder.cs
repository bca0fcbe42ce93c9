using System;

namespace Ralveto.Media.Video_Base
{
	/// <summary>
	/// Base class for video recorders
	/// </summary>
	public abstract class VideoRecorder : IDisposable
	{
		/// <summary>
		/// Base for all recorders; FileName can later change when a recording splits into numbered
		/// files.
		/// </summary>
		protected VideoRecorder(string filename)
		{
			FileName = filename;
		}

		public int Width { get; protected set; }
		public int Height { get; protected set; }
		public virtual int FrameCount { get; protected set; }
		public string FileName { get; protected set; }

		public abstract void Dispose();
		/// <summary>
		/// Will start recording video
		/// </summary>
		public abstract void StartVideo();
		/// <summary>
		/// Will end video recording
		/// </summary>
		public abstract void EndRecording();
		/// <summary>
		/// Does nothing here; derived recorders use it to count frames or enforce size limits.
		/// </summary>
		protected virtual void AddFrame(byte[] data) { }
		protected abstract string EXT { get; }
	}
}
