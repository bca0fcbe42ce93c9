/*
 * AVI writer that serialises frame additions on a lock shared by all instances. Each frame goes to
 * the base AddFrame first and then to the stream's task-based add.
 */
using Ralveto.Media.Exceptions;
using System;

namespace Ralveto.Media.Video
{
    class AviVideoWithTask : AVI.AviVideo
    {
        private static object locker = new object();
        public AviVideoWithTask(string filename, int width, int height, double framerate) : base(filename, width, height, framerate)
        {
            
        }

        public void AddFrame(byte[] data)
        {
            lock (locker)
            {
                try
                {
                    // A missing stream raises VideoRecorderException before the base AddFrame
                    // runs.
                    if (aviStream == null)
                        throw new VideoRecorderException("Empty video stream.");
                    base.AddFrame(data);
                    aviStream.AddFrameUsingTask(data);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
    }
}
