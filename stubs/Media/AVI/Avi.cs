// Stand-in for Video for Windows (avifil32.dll, Windows only): the calls that AviManager and
// VideoStream make, under the API's own names, writing an uncompressed RIFF AVI file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ralveto.Media.AVI
{
    /// <summary>
    /// Creates AVI files: streams, their formats and frames are kept per handle, the frames are
    /// written at once and the headers and index when the file is released.
    /// </summary>
    public static class Avi
    {
        public const int OF_WRITE = 0x1;
        public const int OF_CREATE = 0x1000;
        public const int AVIIF_KEYFRAME = 0x10;
        public const int AVIF_HASINDEX = 0x10;
        public const int AVIERR_FILEOPEN = unchecked((int)0x80044069);

        /// <summary>
        /// Holds five fields of the Windows AVISTREAMINFO, which also has flags, quality, sample
        /// size, length, frame rectangle, name and more, so only these five can reach this stub.
        /// </summary>
        public struct AVISTREAMINFO
        {
            public int fccType;
            public int fccHandler;
            public int dwScale;
            public int dwRate;
            public int dwSuggestedBufferSize;
        }

        public struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        private class AviFile
        {
            public FileStream File;
            public List<AviFileStream> Streams = new List<AviFileStream>();
            public List<long[]> Index = new List<long[]>();
        }

        private class AviFileStream
        {
            public AviFile File;
            public AVISTREAMINFO Info;
            public BITMAPINFOHEADER Format;
            public List<long[]> Chunks = new List<long[]>();
        }

        private static readonly Dictionary<nint, object> handles = new Dictionary<nint, object>();
        private static int lastHandle;

        /// <summary>
        /// uFlags is ignored here, whereas in Windows the MMIO_TOUPPER flag makes the call convert
        /// the characters to upper case first.
        /// </summary>
        public static int mmioStringToFOURCC(string sz, int uFlags)
        {
            return sz[0] | sz[1] << 8 | sz[2] << 16 | sz[3] << 24;
        }

        /// <summary>
        /// Only creates files: without OF_CREATE it answers AVIERR_FILEOPEN.
        /// </summary>
        public static int AVIFileOpen(ref nint ppfile, string szFile, int uMode, int pclsidHandler)
        {
            if ((uMode & OF_CREATE) == 0)
                return AVIERR_FILEOPEN;
            ppfile = NewHandle(new AviFile { File = new FileStream(szFile, FileMode.Create, FileAccess.ReadWrite) });
            return 0;
        }

        public static int AVIFileCreateStream(nint pfile, out nint ppavi, ref AVISTREAMINFO psi)
        {
            AviFile file = (AviFile)Target(pfile);
            AviFileStream stream = new AviFileStream { File = file, Info = psi };
            file.Streams.Add(stream);
            ppavi = NewHandle(stream);
            return 0;
        }

        /// <summary>
        /// lPos and cbFormat are ignored and the header is kept as given, whereas the Windows call
        /// copies cbFormat bytes of format for position lPos.
        /// </summary>
        public static int AVIStreamSetFormat(nint pavi, int lPos, ref BITMAPINFOHEADER lpFormat, int cbFormat)
        {
            ((AviFileStream)Target(pavi)).Format = lpFormat;
            return 0;
        }

        /// <summary>
        /// Appends the samples as one chunk after the reserved headers, one sample a chunk; lStart
        /// is not used.
        /// </summary>
        public static int AVIStreamWrite(nint pavi, int lStart, int lSamples, byte[] lpBuffer, int cbBuffer, int dwFlags, int plSampWritten, int plBytesWritten)
        {
            AviFileStream stream = (AviFileStream)Target(pavi);
            AviFile file = stream.File;
            lock (file)
            {
                ReserveHeaders(file);
                int number = file.Streams.IndexOf(stream);
                long[] entry = new long[] { number, dwFlags, file.File.Position, cbBuffer };
                file.Index.Add(entry);
                stream.Chunks.Add(entry);
                BinaryWriter writer = new BinaryWriter(file.File);
                writer.Write(Encoding.ASCII.GetBytes(number.ToString("00") + "db"));
                writer.Write(cbBuffer);
                writer.Write(lpBuffer, 0, cbBuffer);
                if (cbBuffer % 2 == 1)
                    writer.Write((byte)0);
            }
            return 0;
        }

        /// <summary>
        /// Reads the chunk of sample lStart back from the file.
        /// </summary>
        public static int AVIStreamRead(nint pavi, int lStart, int lSamples, byte[] lpBuffer, int cbBuffer, int plBytes, int plSamples)
        {
            AviFileStream stream = (AviFileStream)Target(pavi);
            AviFile file = stream.File;
            lock (file)
            {
                // A sample number past the written ones throws ArgumentOutOfRangeException from
                // the list in this stub, whereas the Windows call returns an error code.
                long[] entry = stream.Chunks[lStart];
                long end = file.File.Position;
                file.File.Position = entry[2] + 8;
                file.File.Read(lpBuffer, 0, Math.Min(cbBuffer, (int)entry[3]));
                file.File.Position = end;
            }
            return 0;
        }

        /// <summary>
        /// Only forgets the handle, whereas the Windows call decrements the stream's reference
        /// count and frees the stream when the count reaches zero.
        /// </summary>
        public static int AVIStreamRelease(nint pavi)
        {
            lock (handles)
                handles.Remove(pavi);
            return 0;
        }

        /// <summary>
        /// Writes the index after the frames, then the headers before them, and closes the file.
        /// </summary>
        public static int AVIFileRelease(nint pfile)
        {
            // Closes the file at once, whereas the Windows call only decrements a reference count
            // and writes and closes the file when that count reaches zero.
            AviFile file = (AviFile)Target(pfile);
            lock (handles)
                handles.Remove(pfile);
            lock (file)
            {
                int headerLength = ReserveHeaders(file);
                long moviEnd = file.File.Position;
                BinaryWriter writer = new BinaryWriter(file.File);
                writer.Write(Encoding.ASCII.GetBytes("idx1"));
                writer.Write(file.Index.Count * 16);
                foreach (long[] entry in file.Index)
                {
                    writer.Write(Encoding.ASCII.GetBytes(entry[0].ToString("00") + "db"));
                    writer.Write((int)entry[1]);
                    writer.Write((int)(entry[2] - (headerLength - 4)));
                    writer.Write((int)entry[3]);
                }

                file.File.Position = 0;
                AviFileStream first = file.Streams.Count > 0 ? file.Streams[0] : new AviFileStream();
                WriteFourCC(writer, "RIFF", (int)file.File.Length - 8, "AVI ");
                WriteFourCC(writer, "LIST", headerLength - 32, "hdrl");
                WriteFourCC(writer, "avih", 56, null);
                writer.Write(first.Info.dwRate == 0 ? 0 : (int)(1000000L * first.Info.dwScale / first.Info.dwRate));
                writer.Write(0);
                writer.Write(0);
                writer.Write(AVIF_HASINDEX);
                writer.Write(first.Chunks.Count);
                writer.Write(0);
                writer.Write(file.Streams.Count);
                writer.Write(first.Info.dwSuggestedBufferSize);
                writer.Write(first.Format.biWidth);
                writer.Write(Math.Abs(first.Format.biHeight));
                writer.Write(new byte[16]);
                foreach (AviFileStream stream in file.Streams)
                {
                    WriteFourCC(writer, "LIST", 4 + 64 + 48, "strl");
                    WriteFourCC(writer, "strh", 56, null);
                    writer.Write(stream.Info.fccType);
                    writer.Write(stream.Info.fccHandler);
                    writer.Write(new byte[12]);
                    writer.Write(stream.Info.dwScale);
                    writer.Write(stream.Info.dwRate);
                    writer.Write(0);
                    writer.Write(stream.Chunks.Count);
                    writer.Write(stream.Info.dwSuggestedBufferSize);
                    writer.Write(-1);
                    writer.Write(0);
                    writer.Write((short)0);
                    writer.Write((short)0);
                    writer.Write((short)stream.Format.biWidth);
                    writer.Write((short)Math.Abs(stream.Format.biHeight));
                    WriteFourCC(writer, "strf", 40, null);
                    writer.Write(stream.Format.biSize);
                    writer.Write(stream.Format.biWidth);
                    writer.Write(stream.Format.biHeight);
                    writer.Write(stream.Format.biPlanes);
                    writer.Write(stream.Format.biBitCount);
                    writer.Write(stream.Format.biCompression);
                    writer.Write(stream.Format.biSizeImage);
                    writer.Write(stream.Format.biXPelsPerMeter);
                    writer.Write(stream.Format.biYPelsPerMeter);
                    writer.Write(stream.Format.biClrUsed);
                    writer.Write(stream.Format.biClrImportant);
                }
                WriteFourCC(writer, "LIST", (int)(moviEnd - headerLength + 4), "movi");
                file.File.Close();
            }
            return 0;
        }

        /// <summary>
        /// RIFF, LIST hdrl, avih, a LIST strl with strh and strf a stream, and the LIST movi head.
        /// </summary>
        private static int HeaderLength(AviFile file)
        {
            return 12 + 12 + 64 + file.Streams.Count * (12 + 64 + 48) + 12;
        }

        /// <summary>
        /// Leaves room for the headers before the first chunk; returns their length.
        /// </summary>
        private static int ReserveHeaders(AviFile file)
        {
            int headerLength = HeaderLength(file);
            if (file.File.Length == 0)
                file.File.Write(new byte[headerLength], 0, headerLength);
            return headerLength;
        }

        private static void WriteFourCC(BinaryWriter writer, string id, int size, string type)
        {
            writer.Write(Encoding.ASCII.GetBytes(id));
            writer.Write(size);
            if (type != null)
                writer.Write(Encoding.ASCII.GetBytes(type));
        }

        private static object Target(nint handle)
        {
            lock (handles)
                return handles[handle];
        }

        private static nint NewHandle(object target)
        {
            lock (handles)
            {
                nint handle = ++lastHandle;
                handles[handle] = target;
                return handle;
            }
        }
    }
}
