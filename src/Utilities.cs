/*
 * Byte-level helpers for the recorders and the converter. They cover big-endian encoding of header
 * integers, checking and packing of frame pixels, and expansion of grey or RGB samples into four
 * bytes per pixel.
 */
using System;
using System.Linq;
using Ralveto.Imaging;
using Ralveto.Drivers.Grabbers.Events;

namespace Ralveto.Media
{
	public static class Utilities
	{
		/// <summary>
		/// Reverses in place on little-endian hosts, so the caller's array itself is changed and
		/// returned.
		/// </summary>
		public static byte[] ConvertToBig(byte[] data)
		{
			if (BitConverter.IsLittleEndian)
				Array.Reverse(data);

			return data;
		}
		public static byte[] ConvertToBig(uint data)
		{
			return ConvertToBig(BitConverter.GetBytes(data));
		}
		public static byte[] ConvertToBig(int data)
		{
			return ConvertToBig(BitConverter.GetBytes(data));
		}
		public static byte[] FrameVerifier(ImageReceivedEventArgs e)
		{
			byte[] pixelData = e.PixelData;

			// More than one byte per pixel is treated as 16-bit samples, swapped in place on
			// big-endian hosts in the event's own array. A zero width or height throws
			// DivideByZeroException here.
			if (pixelData.Length / (e.Width * e.Height) > 1)
				if (!BitConverter.IsLittleEndian)
					for (int i = 0; i < pixelData.Length; i = i + 2)
					{
						byte temp = pixelData[i];
						pixelData[i] = pixelData[i + 1];
						pixelData[i + 1] = temp;
					}

			// An all-zero frame yields null, which AwRawVideo reports as corrupt.
			if (pixelData.Sum(x => (long)x) == 0)
				return null;

			return pixelData;
		}

		internal static byte[] GetData(GrayImage image)
		{
			byte[] data = new byte[image.Width * image.Height * 2];
			int index = 0;
			for (int y = 0; y < image.Height; y++)
			{
				for (int x = 0; x < image.Width; x++)
				{
					// High byte first, the order AwVideoReader reads back.
					data[index++] = (byte)(image[y, x] >> 8);
					data[index++] = (byte)image[y, x];
				}
			}
			return data;
		}

		public static byte[] ConvertRawToARGB(ImageReceivedEventArgs e)
		{
			return ConvertRawToARGB(e.PixelData, e.BitsPerPixel);
		}

		public static byte[] ConvertRawToARGB(byte[] data, int bitsPerPixel)
		{
			// Above 8 bits each pixel is a big-endian byte pair, otherwise a single byte.
			int pixelCount = (bitsPerPixel > 8 ? data.Length / 2 : data.Length);
			byte[] rgbaData = new byte[pixelCount * 4];
			int factor = GetDivideFactor(bitsPerPixel);
			int dataIndex = 0;
			int rgbaDataIndex = 0;
			int dataIndexUint16 = 0;

			while (dataIndex < pixelCount)
			{
				//number might be above 255
				int tempPixel = (bitsPerPixel > 8 ? data[dataIndexUint16] << 8 | data[dataIndexUint16 + 1] : data[dataIndex]) / factor;
				if (tempPixel > 255)
					tempPixel = 255;

				byte finalPixel = Convert.ToByte(tempPixel);
				rgbaData[rgbaDataIndex] = finalPixel;
				rgbaData[rgbaDataIndex + 1] = finalPixel;
				rgbaData[rgbaDataIndex + 2] = finalPixel;
				// All four bytes, the fourth included, get the same grey value.
				rgbaData[rgbaDataIndex + 3] = finalPixel;

				++dataIndex;
				rgbaDataIndex += 4;
				dataIndexUint16 += 2;
			}
			return rgbaData;
		}

		public static byte[] ConvertRGBtoARGB(byte[] data)
		{
			byte[] rgbaData = new byte[((data.Length / 3) * 4)] ;
			int dataIndex = 0;
			int rgbaDataIndex = 0;

			while (dataIndex < data.Length)
			{
				// RGB
				rgbaData[rgbaDataIndex] = data[dataIndex];
				rgbaData[rgbaDataIndex + 1] = data[dataIndex + 1];
				rgbaData[rgbaDataIndex + 2] = data[dataIndex + 2];
				// The fourth byte is set fully opaque.
				rgbaData[rgbaDataIndex + 3] = 255; // Alpha
				dataIndex += 3;
				rgbaDataIndex += 4;
			}
			return rgbaData;
		}

		private static int GetDivideFactor(int bitsPerPixel)
		{
			int factor = 1;
			// Factor is 2^(bits-8) for 9 to 13 and 16 bits.
			switch (bitsPerPixel)
			{
				case 9: factor = 2; break;
				case 10: factor = 4; break;
				case 11: factor = 8; break;
				case 12: factor = 16; break;
				case 13: factor = 32; break;
				case 16: factor = 256; break;
				case 8:
				default:
					factor = 1;
					break;
			}
			return factor;
		}
	}
}
