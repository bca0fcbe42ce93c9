/*
 * Builds awvideo files by hand and checks what AwVideoReader reads from them and what ExportAvi
 * writes from them.
 */
using System.IO;
using Ralveto.Media.AwVideo;
using Xunit;

namespace Ralveto.Media.Tests
{
	/// <summary>
	/// Reading awvideo files of both header kinds and exporting them to AVI.
	/// </summary>
	public class ReaderTests
	{
		[Theory]
		[InlineData(100, 10)]
		[InlineData(700, 10)]
		[InlineData(3000, 12)]
		public void HeaderWithoutBitsEstimatesThemFromTheFirstFrame(int max, int bits)
		{
			// The first frame holds 1 and max, so max alone sets the expected bits. The second
			// frame must come back byte for byte, high byte first.
			string file = Files.AwVideo(0xa2e0ce52, 2, 1, 0, new[] { 1, max }, new[] { 5, 6 });

			AwVideoReader reader = new AwVideoReader(file);

			Assert.Equal(2, reader.NumFrames);
			Assert.Equal(bits, reader.GetImage(0).BitsPerPixel);
			Assert.Equal(new byte[] { 0, 5, 0, 6 }, reader.GetImage(1).RawData);
			reader.Close();
		}

		[Fact]
		public void GetImageOutOfRangeGivesNull()
		{
			AwVideoReader reader = new AwVideoReader(Files.AwVideo(0xa2e0ce80, 2, 1, 10, new[] { 1, 2 }));

			Assert.NotNull(reader.GetImage(0));
			Assert.Null(reader.GetImage(1));
			Assert.Null(reader.GetImage(-1));
			reader.Close();
		}

		[Fact]
		public void ExportAviWritesTheFramesBesideTheSource()
		{
			string file = Files.AwVideo(0xa2e0ce80, 2, 2, 12, new[] { 16, 32, 4095, 64 }, new[] { 1, 2, 3, 4 });
			AwVideoReader reader = new AwVideoReader(file);

			ExportAvi export = new ExportAvi(reader, 10);
			reader.Close();

			Assert.Equal(Path.ChangeExtension(file, ".avi"), export.OutputFile);
			AviHeaders avi = new AviHeaders(export.OutputFile);
			Assert.Equal(10.0, avi.Rate / (double)avi.Scale);
			Assert.Equal(2, avi.TotalFrames);
			Assert.Equal(2, avi.IndexEntries);
			// The 12-bit samples lose their four low bits, so 4095 becomes 255 and 64 becomes 4.
			// Each sample becomes four equal bytes, and the bottom row comes first.
			Assert.Equal(new byte[] { 255, 255, 255, 255, 4, 4, 4, 4, 1, 1, 1, 1, 2, 2, 2, 2 }, avi.FirstFrame);
		}
	}
}
