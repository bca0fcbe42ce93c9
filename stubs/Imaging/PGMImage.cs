// Stand-in for the imaging library's PGM image.
namespace Ralveto.Imaging
{
	/// <summary>
	/// A gray image read from a file.
	/// </summary>
	public class PGMImage : GrayImage
	{
		public PGMImage(int width, int height, int bitsPerPixel, byte[] data)
			: base(width, height, bitsPerPixel, data)
		{
		}
	}
}
