using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Ralveto.Media.Video_Base
{
	/// <summary>
	/// Exposes useful methods for a video saved in disk
	/// </summary>
	public abstract class VideoMonitor : VideoRecorder
	{
		/// <summary>
		/// The base class stores the file name; sensor id defaults to 0.
		/// </summary>
		protected VideoMonitor(string filename, bool continuousRecording = true)
			: base(filename)
		{
			SensorId = 0;
			ContinuousRecording = continuousRecording;
			StartTime = DateTime.Now;
		}

		protected VideoMonitor(string filename, int senId, bool continuousRecording = true)
			: this(filename, continuousRecording)
		{
			SensorId = senId;
		}

		protected bool ContinuousRecording { get; set; }
		public DateTime StartTime { get; }
		public int SensorId { get; protected set; }
		public virtual int TotalFrameCount { get; protected set; }

		/// <summary>
		/// Checks the size limit before counting the frame, so the frame is counted in the new file
		/// when a split happens.
		/// </summary>
		protected override void AddFrame(byte[] data)
		{
			if (!VideoSizeValid(data.Length))
			{
				if (ContinuousRecording)
				{
					OnNewMessage("Maximum video size reached. Creating a new file.");
					EndRecording();
					ProcessFilename();
					StartVideo();
					FrameCount = 0;
				}
				else
				{
					OnNewMessage("Maximum video size reached. Stopping video recording.");
					EndRecording();
				}
			}
			++FrameCount;
			++TotalFrameCount;
		}

		private bool VideoSizeValid(int frameSize)
		{
			// The limit is 1073741823 bytes (2^30 - 1). The multiply is done in int before
			// conversion, so very large files can overflow it.
			if (Convert.ToInt64(frameSize * FrameCount) + frameSize > 1073741823)
				return false;
			return true;
		}

		protected void ProcessFilename()
		{
			string original = FileName;
			FileName = Path.ChangeExtension(FileName, EXT);
			if (File.Exists(FileName))
				FileName = NextAvailableFilename(FileName);
			if (original != FileName)
				OnNewMessage("New File produced!");

		}

		static string filenameNumberPattern = "_part{0}";
		/// <summary>
		/// Get next available filename by adding '_part#'
		/// until no path is found with such name
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		private static string NextAvailableFilename(string path)
		{
			// Short-cut if already available
			if (!File.Exists(path))
				return path;

			// If path has extension then insert the number pattern just before the extension and return next filename
			if (Path.HasExtension(path))
				return GetNextFilename(path.Insert(path.LastIndexOf(Path.GetExtension(path)), filenameNumberPattern));

			// Otherwise just append the pattern to the path and return next filename
			return GetNextFilename(path + filenameNumberPattern);
		}

		/// <summary>
		/// Strips any existing "_partN" (one to three digits), then finds the lowest free number by
		/// doubling and then binary search, assuming the numbered files are contiguous.
		/// </summary>
		private static string GetNextFilename(string pattern)
		{
			pattern = Regex.Replace(pattern, filenameNumberPattern.Replace("{0}", "[0-9]{1,3}"), "");
			string tmp = String.Format(pattern, 1);

			if (tmp == pattern)
				throw new ArgumentException("The pattern must include an index place-holder", "pattern");

			if (!File.Exists(tmp))
				return tmp; // First numbered file name does not exist, return it.

			// Invariant during both loops: the file with index min exists and the one with index
			// max does not.
			int min = 1, max = 2; // Min is inclusive, max is exclusive/untested

			while (File.Exists(String.Format(pattern, max)))
			{
				min = max;
				max *= 2;
			}

			while (max != min + 1)
			{
				int pivot = (max + min) / 2;
				if (File.Exists(String.Format(pattern, pivot)))
					min = pivot;
				else
					max = pivot;
			}

			// Example: if _part1 to _part5 exist, doubling stops at max 8 and the search returns
			// 6.
			return String.Format(pattern, max);
		}

		protected void OnNewMessage(string message)
		{
			Trace.TraceInformation(message);
			videoRecorderNotification?.Invoke(this, message);
		}

		public event EventHandler<string> videoRecorderNotification;
	}
}
