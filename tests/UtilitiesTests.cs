using System.Linq;
using Ralveto.Drivers.Grabbers.Events;
using Xunit;

namespace Ralveto.Media.Tests
{
	/// <summary>
	/// The pixel conversions that the recorders and the export rest on.
	/// </summary>
	public class UtilitiesTests
	{
		/// <summary>
		/// Each case is one pixel, and the expected output repeats the same gray byte in all four
		/// positions, alpha included.
		/// </summary>
		[Theory]
		[InlineData(8, new byte[] { 200 }, 200)]
		[InlineData(10, new byte[] { 0x03, 0xFF }, 255)]
		[InlineData(12, new byte[] { 0x08, 0x00 }, 128)]
		[InlineData(14, new byte[] { 0x01, 0x00 }, 255)]
		public void ConvertRawToARGBScalesToEightBitsAndClamps(int bits, byte[] raw, byte gray)
		{
			Assert.Equal(new[] { gray, gray, gray, gray }, Utilities.ConvertRawToARGB(raw, bits));
		}

		[Fact]
		public void ConvertRGBtoARGBAddsAnOpaqueAlpha()
		{
			// Every three input bytes gain a fourth byte of 255, so six bytes become two four-byte
			// pixels.
			Assert.Equal(new byte[] { 1, 2, 3, 255, 4, 5, 6, 255 }, Utilities.ConvertRGBtoARGB(new byte[] { 1, 2, 3, 4, 5, 6 }));
		}

		[Fact]
		public void ConvertToBigPutsTheHighByteFirst()
		{
			Assert.Equal(new byte[] { 0xa2, 0xe0, 0xce, 0x80 }, Utilities.ConvertToBig(0xa2e0ce80));
			// 258 is 1 × 256 + 2, so the last two bytes are 1 and 2.
			Assert.Equal(new byte[] { 0, 0, 1, 2 }, Utilities.ConvertToBig(258));
		}

		[Fact]
		public void FrameVerifierRejectsAnAllZeroFrame()
		{
			// A frame whose bytes are all zero yields null.
			Assert.Null(Utilities.FrameVerifier(new ImageReceivedEventArgs(0, 0, new byte[4], 10, 2, 1)));
			// One nonzero byte is enough for the bytes to come back unchanged.
			Assert.Equal(new byte[] { 0, 1, 0, 0 }, Utilities.FrameVerifier(new ImageReceivedEventArgs(0, 0, new byte[] { 0, 1, 0, 0 }, 10, 2, 1)));
			byte[] bright = Enumerable.Repeat((byte)255, 3000 * 2000 * 2).ToArray();
			// Assert.Same demands the very array passed in, not a copy, for this 12,000,000-byte
			// frame.
			Assert.Same(bright, Utilities.FrameVerifier(new ImageReceivedEventArgs(0, 0, bright, 16, 3000, 2000)));
		}
	}
}
