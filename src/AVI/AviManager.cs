using System;
using System.Collections.Generic;
using System.Drawing.Imaging;

namespace Ralveto.Media.AVI
{
    /// <summary>
    /// Creates an AVI file through Video for Windows and the streams written into it.
    /// </summary>
    public class AviManager
    {
        private nint aviFile = 0;
        private List<AviStream> streams = new List<AviStream>();

        /// <summary>
        /// False creates the file, replacing one of that name; true opens an existing file.
        /// </summary>
        public AviManager(string fileName, bool open)
        {
            int result = Avi.AVIFileOpen(ref aviFile, fileName, open ? Avi.OF_WRITE : Avi.OF_WRITE | Avi.OF_CREATE, 0);
            if (result != 0)
            {
                throw new Exception("Exception in AVIFileOpen: " + result);
            }
        }

        public VideoStream AddVideoStream(bool isCompressed, double frameRate, int frameSize, int width, int height, PixelFormat format)
        {
            VideoStream stream = new VideoStream(aviFile, isCompressed, frameRate, frameSize, width, height, format);
            streams.Add(stream);
            return stream;
        }

        /// <summary>
        /// Releases the streams, then the file.
        /// </summary>
        public void Close()
        {
            foreach (AviStream stream in streams)
            {
                stream.Close();
            }
            Avi.AVIFileRelease(aviFile);
        }
    }
}
