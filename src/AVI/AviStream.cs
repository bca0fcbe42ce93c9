/*
 * Holds the native handles of one AVI stream for subclasses to fill. Close frees the compressed
 * handle first, only when writeCompressed is set, then whichever handle the virtual StreamPointer
 * returns, so subclasses choose what is released.
 */
namespace Ralveto.Media.AVI
{
	public abstract class AviStream
	{
        protected nint aviFile = 0;
        protected nint aviStream = 0;
        protected nint compressedStream = 0;
        protected bool writeCompressed = false;
        
        internal nint FilePointer
        { 
            get { return this.aviFile; } 
        }

        internal virtual nint StreamPointer
        { 
            get { return this.aviStream; } 
        }

        internal bool WriteCompressed
        { 
            get { return this.writeCompressed; } 
        }

        public abstract void exportStream(string fileName);

        public virtual void Close()
        {
            if (this.writeCompressed)
            {
                Avi.AVIStreamRelease(this.compressedStream);
            }
            Avi.AVIStreamRelease(this.StreamPointer);
        }

    }
}
