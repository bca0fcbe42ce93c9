/*
 * Converts a whole awvideo into an .avi beside it. Frame 0 sets the AVI size, then every frame
 * passes through ConvertRawToARGB as grey four-byte pixels. The finally block ends the recording
 * even if conversion throws.
 */
using System.IO;
using Ralveto.Imaging;
using Ralveto.Media.Video_Base;

namespace Ralveto.Media.AwVideo
{
	public class ExportAvi
	{
		private AVI.AviVideo aviVideo;
		private AwVideoReader awVideo;
		public ExportAvi(AwVideoReader awvideo, double fps)
		{
			aviVideo = new AVI.AviVideo(Path.ChangeExtension(awvideo.FileName, EXT),
				awvideo.GetImage(0).Width,
				awvideo.GetImage(0).Height,
				fps);
			
			awVideo = awvideo;
			StartVideo();
			try
			{
				ConvertVideo();
			}
			finally
			{
				EndRecording();
			}
		}
		public void StartVideo()
		{
			aviVideo.StartVideo();
		}
		public void EndRecording()
		{
			aviVideo.EndRecording();
		}

		private void ConvertVideo()
		{
			for (int i = 0; i < awVideo.NumFrames; ++i)
			{
				PGMImage image = awVideo.GetImage(i);
				aviVideo.AddFrame(Utilities.ConvertRawToARGB(image.RawData, image.BitsPerPixel));
			}
		}
		protected string EXT => (".avi");
		public string OutputFile => aviVideo.FileName;
	}
}
