/*
 * Writes ARGB frames to an AVI file through AviManager using one video stream. The constructor
 * only validates and stores the size and rate. StartVideo creates the file and the stream,
 * AddFrame appends frames and counts them, and EndRecording closes the manager. AddFrame called
 * before StartVideo fails, and once EndRecording has begun it silently drops frames.
 */
using Ralveto.Media.Exceptions;
using Ralveto.Media.Video_Base;
using System;

namespace Ralveto.Media.AVI
{
    class AviVideo : VideoRecorder
    {
        protected AviManager aviManager;
        protected VideoStream aviStream;

        double frameRate;
        /// <summary>
        /// Static, so AddFrame calls on every AviVideo instance are serialized against each other,
        /// not only calls on one recorder.
        /// </summary>
        static object locker = new object();

        /// <summary>
        /// Set at the start of EndRecording, even when that call then throws, so later AddFrame
        /// calls return without writing.
        /// </summary>
        volatile bool closing = false;

        public AviVideo(string filename, int width, int height, double framerate)
            : base(filename)
        {
            if (string.IsNullOrWhiteSpace(filename))
            {
                throw new ArgumentOutOfRangeException("Invalid file name.");
            }
            if (framerate <= 0 || framerate > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException("Invalid framerate value.");
            }
            if (width > int.MaxValue || width <= 0)
            {
                throw new ArgumentOutOfRangeException("Invalid width value.");
            }
            if (height > int.MaxValue || height <= 0)
            {
                throw new ArgumentOutOfRangeException("Invalid height value.");
            }
            Width = width;
            Height = height;
            frameRate = framerate;
        }

        /// <summary>
        /// Ends a recording that EndRecording has not, so the file is closed, then drops the
        /// references.
        /// </summary>
        public override void Dispose()
        {
            if (aviManager != null)
                EndRecording();
            aviManager = null;
            aviStream = null;
        }

        public override void StartVideo()
        {
            aviManager = new AviManager(FileName, false);

            if (frameRate <= 0)
            {
                EndRecording();
                throw new VideoRecorderException("Frame rate must be higher than 0");
            }

            // The buffer size argument is one 32bpp frame at 4 bytes per pixel, so 640 by 480
            // gives 1,228,800 bytes.
            aviStream = aviManager.AddVideoStream(false, frameRate, Width * Height * 4, Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        }

        public override void EndRecording()
        {
            try
            {
                closing = true;

                if (aviManager == null)
                    throw new VideoRecorderException("Error accessing AVI manager.");

                aviManager.Close();
                // Clearing the manager makes a later Dispose skip EndRecording, so the file is not
                // closed a second time.
                aviManager = null;

            }
            catch
            {
                throw;
            }
        }

        public void AddFrame(byte[] data)
        {
            lock (locker)
            {
                try
                {
                    if (closing) return;

                    if (aviStream == null)
                    {
                        throw new VideoRecorderException("Empty video stream.");
                    }
                    // Any failure here, including a missing stream, is rethrown wrapped in
                    // VideoRecorderException; FrameCount rises only after a successful write.
                    aviStream.AddFrame(data);
                    FrameCount++;
                }
                catch (Exception ex)
                {
                    throw new VideoRecorderException("Error adding frame to the video.", ex);
                }
            }
        }

        protected override string EXT
        {
            get { return ".avi"; }
        }
    }
}
