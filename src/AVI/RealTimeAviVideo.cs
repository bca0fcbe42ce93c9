/*
 * Records one sensor's camera frames to an AVI file alongside the base real-time recorder. When no
 * positive rate is given, the constructor subscribes an estimation handler that counts that
 * sensor's images for about three seconds, computes frames per second and signals a wait handle.
 * StartVideo blocks on that handle, then creates and starts the AviVideo with the rate before
 * starting the base recorder. Each incoming frame is converted to ARGB and written to both
 * recorders under one lock, and any write failure ends the recording before rethrowing.
 */
using Ralveto.Drivers.Grabbers;
using Ralveto.Drivers.Grabbers.Common;
using Ralveto.Drivers.Grabbers.Events;
using Ralveto.Imaging;
using Ralveto.Media.Exceptions;
using Ralveto.Media.Video;
using Ralveto.Media.Video_Base;
using System;
using System.Diagnostics;
using System.Threading;

namespace Ralveto.Media.AVI
{
    /// <summary>
    /// AVI Video recorder
    /// </summary>
    public class RealTimeAviVideo : RealTimeVideo
    {
        #region Private Members

        private AviVideo avi;
        
        /// <summary>
        /// Runs from the first event the estimation handler receives, from any sensor, until the
        /// window ends; its elapsed time is the divisor of the rate.
        /// </summary>
        private Stopwatch estimationStopwatch = new Stopwatch();
        private AutoResetEvent waitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Length of the estimation window in milliseconds; images are counted only while the
        /// stopwatch reads below it.
        /// </summary>
        private uint msTimeforFPSEstimation = 3000;
        private uint initialtime;
        private uint totaltime;
        private double imagecounter;
        private object locker = new object();
        /// <summary>
        /// Guards against a nested call on the same thread, which the reentrant lock would let
        /// through; such a call skips its frame.
        /// </summary>
        private bool entered = false;
        #endregion

        #region Constructors

        public RealTimeAviVideo(string filename, ICameraDataProvider provider, int senId, double frmrate = 0, bool continuousRecording = true)
            : base(filename, provider, senId, continuousRecording)
        {
			framerate = frmrate;
            // A rate of zero or below means the rate is unknown, so frames are sampled to estimate
            // one before recording can start.
            if (frmrate <= 0)
			{
                provider.ImageTransaction += provider_SetupAvifile;
                OnNewMessage("Estimating framerate..");

            }
			else
			{
                // With a known rate the handle is signaled and closed at once, so StartVideo never
                // waits.
                waitHandle.Set();
                waitHandle.Close();
            }
		}

        public RealTimeAviVideo(string filename, ICameraDataProvider provider, double frmrate = 0, bool continuousRecording = true)
            : this(filename, provider, 0, frmrate, continuousRecording)
        {
        }

        #endregion

        #region Public Methods

        public override void StartVideo()
        {
            lock (locker)
            {
                try 
                {
                    // A closed handle means the rate is already known, and WaitOne on a closed
                    // handle would throw. provider_SetupAvifile does not take locker, so it can
                    // release this wait while the lock is held; it only sets the handle, and this
                    // method closes it.
                    if(!waitHandle.SafeWaitHandle.IsClosed)
                    {
                        waitHandle.WaitOne();
                        waitHandle.Close();
                    }

                    // The file must be created with the final rate before either recorder starts,
                    // so a file that cannot be created leaves no frame handler subscribed.
                    InitializeAvi(framerate);
                    avi.StartVideo();
                    base.StartVideo();
                } 
                catch(Exception ex)
                {
                    throw new VideoRecorderException("Error recording video: " + ex.Message, ex);
                }
            }
        }

        public override void EndRecording()
        {
            lock (locker)
            {
                try
                {
                    if (avi == null)
                    {
                        throw new Exception("Avi file is null. Need to be initialized first");
                    }

                    // The base recorder is ended before the AVI file is closed; a null avi,
                    // meaning StartVideo never created it, fails before either is touched.
                    base.EndRecording();
                    avi.EndRecording();

                    Trace.TraceInformation($"AVI Frame Count {avi.FrameCount}", "debug");
                }
                catch(Exception ex)
                {
                    throw new VideoRecorderException("Error finishing recording.", ex);
                }
            }
        }

        public override void Dispose()
        {
            // Unsubscribing first stops later estimation events from reaching the handle that is
            // closed next.
            Provider.ImageTransaction -= provider_SetupAvifile;
            waitHandle.Close();
            avi?.Dispose();
        }

        #endregion

        #region Protected methods
        protected override void provider_ImageTransaction(object sender, ImageReceivedEventArgs e)
        {
            lock (locker)
            {
                try
                {
                    if (entered == false)
                    {
                        entered = true;
                        // Frames from other sensors of the same provider are ignored.
                        if (e.SensorID != SensorId)
                        {
                            entered = false;
                            return;
                        }
                        if (imagecounter == 0)
                        {
                            initialtime = e.TimeStamp;

                        }

                        // Raw pixels are converted once, and the same ARGB buffer goes to the base
                        // recorder and to the AVI file.
                        byte[] data = Utilities.ConvertRawToARGB(e.PixelData, e.BitsPerPixel);

                        AddFrame(data);
                        avi.AddFrame(data);

                        totaltime = e.TimeStamp - initialtime;

                        entered = false;
                    }
                }
                catch (Exception ex)
                {
                    entered = false;
                    // EndRecording takes the same lock, which this thread already holds, so it
                    // tries to close the file before the error propagates.
                    EndRecording();
                    throw new VideoRecorderException("Error adding frame.", ex);
                }
            }
        }

        protected override void provider_ImageProcessed(object sender, ImageProcessedEventArgs e)
        {
            lock (locker)
            {
                try
                {
                    // The image is cast to RawImage for its bit depth; any other image type throws
                    // and, like any failure here, ends the recording.
                    byte[] data = Utilities.ConvertRawToARGB(Utilities.GetData(e.Image), ((RawImage)e.Image).BitsPerPixel);

                    AddFrame(data);
                    avi.AddFrame(data);
                    totaltime = (uint)DateTime.UtcNow.Ticks - initialtime;
                }
                catch (Exception ex)
                {
                    EndRecording();
                    throw new VideoRecorderException("Error adding frame.", ex);
                }
            }
        }

        private void provider_SetupAvifile(object sender, ImageReceivedEventArgs e)
        {
            // Start does nothing while the stopwatch is running, so the window begins with the
            // first event from any sensor.
            estimationStopwatch.Start();
            if (e.SensorID != SensorId)
            {
                return;
            }

            if (imagecounter == 0)
            {
                initialtime = e.TimeStamp;
            }

            // Only frames inside the window are counted; the frame that crosses it is not counted
            // and ends estimation.
            if (estimationStopwatch.ElapsedMilliseconds < msTimeforFPSEstimation)
            {
                imagecounter++;
                return;
            }

            estimationStopwatch.Stop();

            // Unsubscribing makes estimation run once; the stopwatch is stopped but not yet reset,
            // so SetupAvi still reads the elapsed time.
            Provider.ImageTransaction -= provider_SetupAvifile;
            try
            {
                SetupAvi(e);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                estimationStopwatch.Reset();
                // The counter returns to 0 even when SetupAvi throws, and the frame handlers check
                // it when setting initialtime.
                imagecounter = 0;
            }            
        }

        private void SetupAvi(ImageReceivedEventArgs e)
        {
            if (e.SensorID != SensorId)
            {
                return;
            }

            try
            {
                framerate = SetFrameRateAutomatically();
            }
            catch (Exception ex)
            {
                throw new VideoRecorderException("Error estimating framerate.", ex);
            }

            // Set releases StartVideo, waiting now or called later; StartVideo then closes the
            // handle so that later calls do not wait.
            waitHandle.Set();
        }

        private void InitializeAvi(double framerate)
        {
            avi = new AviVideo(FileName, Width, Height, framerate);
        }

        private void InitializeAviWithTask(double framerate)
        {
            avi = new AviVideoWithTask(FileName, Width, Height, framerate);
        }
        #endregion

        #region Private Methods

        private double SetFrameRateAutomatically()
        {
            // Images counted divided by elapsed seconds: 90 images with 3012 ms elapsed gives 90 /
            // 3.012, about 29.88 FPS.
            double frameRate = imagecounter / (estimationStopwatch.ElapsedMilliseconds / 1000f);
            OnNewMessage($"Automatically detected {frameRate:0.00} FPS.");
            return frameRate;

        }

        #endregion

        protected override string EXT
        {
            get { return ".avi"; }
        }
    }

}
