// Stand-in for the imaging library's raw sensor image.
namespace Ralveto.Imaging
{
	/// <summary>
	/// A gray image as a sensor or its processing gives it.
	/// </summary>
	public class RawImage : GrayImage
	{
		public RawImage(int width, int height, int bitsPerPixel, byte[] data)
			: base(width, height, bitsPerPixel, data)
		{
		}
	}
}
