/*
 * Writes uncompressed frames into one stream of an AVI file through the Avi calls. The constructor
 * creates the stream with its rate and bitmap format. AddFrame flips each frame's rows and hands
 * the result to WriteFrame, which writes it at the next sample number under a lock, so frames
 * added from several tasks never share a sample number. exportStream reads the written frames back
 * by number and writes them into a stream of a new file made through AviManager.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Ralveto.Media.AVI
{
    /// <summary>
    /// An uncompressed video stream of an AVI file. Frames are given top row first and written
    /// bottom-up, as DIBs are stored.
    /// </summary>
    public class VideoStream : AviStream
    {
        private double frameRate;
        private int frameSize;
        private int width;
        private int height;
        private PixelFormat format;
        private int countFrames = 0;
        private object locker = new object();

        /// <summary>
        /// There is no codec: isCompressed is stored and the frames are still written as they are.
        /// </summary>
        public VideoStream(nint aviFile, bool isCompressed, double frameRate, int frameSize, int width, int height, PixelFormat format)
        {
            this.aviFile = aviFile;
            this.writeCompressed = isCompressed;
            this.frameRate = frameRate;
            this.frameSize = frameSize;
            this.width = width;
            this.height = height;
            this.format = format;

            Avi.AVISTREAMINFO info = new Avi.AVISTREAMINFO();
            info.fccType = Avi.mmioStringToFOURCC("vids", 0);
            info.fccHandler = 0;
            info.dwScale = 1000;
            // The rate is kept in thousandths over a scale of 1000, so a fractional rate survives:
            // 29.97 fps gives dwRate 29970 and dwScale 1000.
            info.dwRate = (int)Math.Round(frameRate * 1000);
            info.dwSuggestedBufferSize = frameSize;
            Avi.AVIFileCreateStream(aviFile, out aviStream, ref info);

            Avi.BITMAPINFOHEADER bitmapInfo = new Avi.BITMAPINFOHEADER();
            bitmapInfo.biSize = Marshal.SizeOf(bitmapInfo);
            bitmapInfo.biWidth = width;
            bitmapInfo.biHeight = height;
            bitmapInfo.biPlanes = 1;
            bitmapInfo.biBitCount = (short)Image.GetPixelFormatSize(format);
            bitmapInfo.biSizeImage = frameSize;
            Avi.AVIStreamSetFormat(aviStream, 0, ref bitmapInfo, bitmapInfo.biSize);
        }

        public void AddFrame(byte[] data)
        {
            // frameSize must hold a whole number of rows: a frameSize of 230400 at height 240
            // gives a stride of 960. Data shorter than frameSize makes BlockCopy throw.
            int stride = frameSize / height;
            byte[] bitmap = new byte[frameSize];
            for (int y = 0; y < height; y++)
            {
                // Row y of data goes to row height - 1 - y. With height 6, the first row lands at
                // offset 5 * stride and the last at offset 0.
                Buffer.BlockCopy(data, y * stride, bitmap, (height - 1 - y) * stride, stride);
            }
            WriteFrame(bitmap);
        }

        public Task AddFrameUsingTask(byte[] data)
        {
            // The flip and the write run inside the task, so the caller must leave data unchanged
            // until the returned task ends.
            return Task.Run(() => AddFrame(data));
        }

        /// <summary>
        /// Copies the frames written so far into a new AVI file.
        /// </summary>
        public override void exportStream(string fileName)
        {
            // The copy uses AviManager's create mode, so an existing file of that name is
            // replaced.
            AviManager copy = new AviManager(fileName, false);
            VideoStream stream = copy.AddVideoStream(writeCompressed, frameRate, frameSize, width, height, format);
            byte[] bitmap = new byte[frameSize];
            // Only the frames counted when the loop checks countFrames are copied, read back by
            // their sample numbers 0 to countFrames - 1.
            for (int n = 0; n < countFrames; n++)
            {
                Avi.AVIStreamRead(aviStream, n, 1, bitmap, frameSize, 0, 0);
                stream.WriteFrame(bitmap);
            }
            copy.Close();
        }

        private void WriteFrame(byte[] bitmap)
        {
            lock (locker)
            {
                // The sample number is countFrames, so the write and the increment have to stay
                // together inside the lock; otherwise two threads could write the same number.
                Avi.AVIStreamWrite(aviStream, countFrames, 1, bitmap, frameSize, Avi.AVIIF_KEYFRAME, 0, 0);
                countFrames++;
            }
        }
    }
}
