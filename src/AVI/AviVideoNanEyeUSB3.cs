/*
 * Records NanEye USB3 frames to AVI continuously; a framerate of 0 makes the base class estimate
 * it.
 */
using Ralveto.Drivers.Grabbers;

namespace Ralveto.Media.AVI
{
    /// <summary>
    /// AVI Video for NanEye USB3
    /// </summary>
    public class AviVideoNanEyeUSB3 : RealTimeAviVideo
    {
        public AviVideoNanEyeUSB3(string filename, ICameraDataProvider provider, int sensorId, double framerate = 0)
            : base(filename, provider, sensorId, framerate, true)
        {
        }
    }
}
