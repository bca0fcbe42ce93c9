// Stand-in for the imaging library's gray image.
namespace Ralveto.Imaging
{
	/// <summary>
	/// A gray image: one byte a sample at 8 bits or less, else two bytes a sample, high byte first.
	/// </summary>
	public class GrayImage
	{
		public GrayImage(int width, int height, int bitsPerPixel, byte[] data)
		{
			Width = width;
			Height = height;
			BitsPerPixel = bitsPerPixel;
			RawData = data;
		}

		public int Width { get; }
		public int Height { get; }
		public int BitsPerPixel { get; }
		public byte[] RawData { get; }

		public int this[int y, int x]
		{
			get
			{
				int i = y * Width + x;
				return BitsPerPixel > 8 ? RawData[2 * i] << 8 | RawData[2 * i + 1] : RawData[i];
			}
		}
	}
}
