using System;
using System.Linq;
using System.Threading;
using DPUruNet.Constants;
using Xunit;

namespace DPUruNet.Tests
{
    /// <summary>The reader operations, against the reader stand-in with the two sensors of the test run's settings.</summary>
    public class ReaderTests : IDisposable
    {
        private readonly ReaderCollection m_readers;

        public ReaderTests()
        {
            // Clears any print a previous test left, so a test sees no finger until it places one;
            // File.Delete does not throw when the file is already absent.
            Prints.Lift(0);
            Prints.Lift(1);
            m_readers = ReaderCollection.GetReaders();
        }

        public void Dispose()
        {
            // Disposed before lifting the prints so no reader is still capturing from a sensor
            // file while it is being deleted.
            m_readers.Dispose();
            Prints.Lift(0);
            Prints.Lift(1);
        }

        private Reader Open(int index)
        {
            Reader reader = m_readers[index];
            // A failed open stops the test here, so test bodies can assume an open reader.
            Assert.Equal(ResultCode.DP_SUCCESS, reader.Open(CapturePriority.DP_PRIORITY_COOPERATIVE));
            return reader;
        }

        private static CaptureResult Capture(Reader reader, int timeout)
        {
            return reader.Capture(Formats.Fid.ANSI, CaptureProcessing.DP_IMG_PROC_DEFAULT, timeout, reader.Capabilities.Resolutions[0]);
        }

        private static CaptureResult CaptureAsync(Reader reader, Action whileWaiting)
        {
            CaptureResult captured = null;
            using (var done = new ManualResetEventSlim())
            {
                // Subscribed before CaptureAsync starts, so a result that arrives at once is not
                // missed; the handler stores the result and then signals, so the read at the end
                // sees it.
                reader.On_Captured += result => { captured = result; done.Set(); };
                // The 500 ms timeout bounds the capture itself; the 5000 ms wait below only guards
                // against the event never being raised.
                Assert.Equal(ResultCode.DP_SUCCESS, reader.CaptureAsync(Formats.Fid.ISO, CaptureProcessing.DP_IMG_PROC_DEFAULT, 500));
                // Runs on the test thread while the capture is pending, which is what lets callers
                // place a finger, probe busy states or cancel.
                whileWaiting();
                Assert.True(done.Wait(5000), "On_Captured was raised");
            }
            return captured;
        }

        [Fact]
        public void GetReaders_ListsBothWithDescriptions()
        {
            Assert.Equal(2, m_readers.Count);
            Assert.NotEqual(m_readers[0].Description.Name, m_readers[1].Description.Name);
            Reader.ReaderDescription description = m_readers[1].Description;
            Assert.Equal("STUB-0002", description.SerialNumber);
            Assert.Equal(ReaderModality.DP_MODALITY_AREA, description.Modality);
            Assert.Equal(ReaderTechnology.DP_TECHNOLOGY_OPTICAL, description.Technology);
            Assert.Equal("Stand-in Vendor", description.Id.VendorName);
            Assert.Equal(0x7E57, description.Id.VendorId);
            Assert.Equal("Stand-in Area Reader", description.Id.ProductName);
            Assert.Equal(1, description.Id.ProductId);
            Assert.Equal("2.1.3", description.Version.FirmwareVersion);
            Assert.Equal("1.0.0", description.Version.HardwareVersion);
        }

        [Fact]
        public void Open_ReportsCapabilitiesAndRefusesSecondOpen()
        {
            Reader reader = Open(0);
            Assert.Equal(new[] { 500 }, reader.Capabilities.Resolutions);
            Assert.True(reader.Capabilities.CanCapture);
            Assert.True(reader.Capabilities.CanStream);
            Assert.Equal(0x1D, reader.Capabilities.IndicatorType);

            // A second enumeration reaches the same device, which is still open through reader, so
            // opening it again must report busy.
            using (ReaderCollection again = ReaderCollection.GetReaders())
            {
                Assert.Equal(ResultCode.DP_DEVICE_BUSY, again[0].Open(CapturePriority.DP_PRIORITY_COOPERATIVE));
            }
            // A Reader not obtained from GetReaders has no device behind it, and Open throws
            // instead of returning a code.
            Assert.Throws<SDKException>(() => new Reader().Open(CapturePriority.DP_PRIORITY_COOPERATIVE));
        }

        [Fact]
        public void Capture_WithFingerGivesFrame()
        {
            Reader reader = Open(0);
            // Seed 1 with no shift, so the frame can be compared pixel for pixel with
            // Prints.Draw(1).
            Prints.Place(0, 1);

            CaptureResult result = Capture(reader, 2000);

            Assert.Equal(ResultCode.DP_SUCCESS, result.ResultCode);
            Assert.Equal(CaptureQuality.DP_QUALITY_GOOD, result.Quality);
            Assert.InRange(result.Score, 1, 100);
            byte[] record = result.Data.Bytes;
            // Bytes 8 to 13 hold the record length as a big-endian 6-byte number; the fold shifts
            // left 8 bits per byte, so bytes 0,0,0,0,1,44 give 256 + 44 = 300.
            Assert.Equal(record.Length, record.Skip(8).Take(6).Aggregate(0L, (length, b) => length << 8 | b));
            Fid.Fiv view = Assert.Single(result.Data.Views);
            Assert.Equal(Prints.SensorWidth, view.Width);
            Assert.Equal(Prints.SensorHeight, view.Height);
            Assert.Equal(Prints.SensorWidth * Prints.SensorHeight, view.RawImage.Length);
            // The print lies at the sensor's centre on white.
            Assert.Equal(255, view.RawImage[0]);
            // The 240×280 print is centred in the 320×360 frame, offset 40 columns and 40 rows, so
            // print pixel (10, 140) lands at frame pixel (50, 180), the row SensorHeight/2.
            Assert.Equal(Prints.Draw(1)[Prints.Height / 2 * Prints.Width + 10],
                view.RawImage[Prints.SensorHeight / 2 * Prints.SensorWidth + 10 + (Prints.SensorWidth - Prints.Width) / 2]);
        }

        [Fact]
        public void Capture_NoFingerTimesOutAndOtherResolutionIsRefused()
        {
            Reader reader = Open(1);

            // With no finger a capture is not an error: the code is success and only the quality
            // reports the timeout.
            CaptureResult result = Capture(reader, 100);
            Assert.Equal(ResultCode.DP_SUCCESS, result.ResultCode);
            Assert.Equal(CaptureQuality.DP_QUALITY_TIMED_OUT, result.Quality);

            // A finger is present, so the refusals below come from the resolution and not from an
            // empty sensor.
            Prints.Place(1, 1);
            foreach (int resolution in new[] { 0, 1000 })
                Assert.Equal(ResultCode.DP_INVALID_PARAMETER, reader.Capture(Formats.Fid.ANSI, CaptureProcessing.DP_IMG_PROC_DEFAULT, 100, resolution).ResultCode);
        }

        [Fact]
        public void CaptureAsync_RaisesOnCapturedWithImage()
        {
            Reader reader = Open(0);

            // The finger arrives 100 ms after the capture starts, inside its 500 ms timeout, so
            // the capture has to wait for it.
            CaptureResult result = CaptureAsync(reader, () => { Thread.Sleep(100); Prints.Place(0, 2); });

            Assert.Equal(ResultCode.DP_SUCCESS, result.ResultCode);
            Assert.Equal(CaptureQuality.DP_QUALITY_GOOD, result.Quality);
            // The helper asks for ISO, unlike the synchronous helper's ANSI, so this shows the
            // requested format reaches the result.
            Assert.Equal(Formats.Fid.ISO, result.Data.Format);
            Assert.Equal(Prints.SensorWidth, Assert.Single(result.Data.Views).Width);
        }

        [Fact]
        public void CancelCapture_EndsWaitingCaptureAsync()
        {
            Reader reader = Open(0);

            CaptureResult result = CaptureAsync(reader, () =>
            {
                // Only one capture at a time: while the asynchronous one is pending a synchronous
                // capture is refused as busy.
                Assert.Equal(ResultCode.DP_DEVICE_BUSY, Capture(reader, 100).ResultCode);
                Assert.Equal(ResultCode.DP_SUCCESS, reader.GetStatus());
                Assert.Equal(ReaderStatuses.DP_STATUS_BUSY, reader.Status.Status);
                // Cancelling raises On_Captured with a canceled quality, which is what lets the
                // helper's wait finish.
                Assert.Equal(ResultCode.DP_SUCCESS, reader.CancelCapture());
            });

            Assert.Equal(ResultCode.DP_SUCCESS, result.ResultCode);
            Assert.Equal(CaptureQuality.DP_QUALITY_CANCELED, result.Quality);
            Assert.Null(result.Data);
        }

        [Fact]
        public void Streaming_GivesFramesOfOneSizeAndStops()
        {
            Reader reader = Open(1);
            Assert.Equal(ResultCode.DP_SUCCESS, reader.StartStreaming());

            // No finger is placed yet, yet the stream still yields a full frame, which the size
            // comparison below depends on.
            CaptureResult empty = reader.GetStreamImage(Formats.Fid.ANSI, CaptureProcessing.DP_IMG_PROC_DEFAULT, 500);
            Prints.Place(1, 3);
            CaptureResult finger = reader.GetStreamImage(Formats.Fid.ANSI, CaptureProcessing.DP_IMG_PROC_DEFAULT, 500);

            Assert.Equal(CaptureQuality.DP_QUALITY_NO_FINGER, empty.Quality);
            Assert.Equal(CaptureQuality.DP_QUALITY_GOOD, finger.Quality);
            Assert.Equal(empty.Data.Bytes.Length, finger.Data.Bytes.Length);
            Assert.Equal(Prints.SensorHeight, finger.Data.Views[0].Height);

            Assert.Equal(ResultCode.DP_SUCCESS, reader.StopStreaming());
            // After stopping, fetching a stream image fails, whereas a plain capture without a
            // finger still succeeds.
            Assert.Equal(ResultCode.DP_FAILURE, reader.GetStreamImage(Formats.Fid.ANSI, CaptureProcessing.DP_IMG_PROC_DEFAULT, 500).ResultCode);
        }

        [Fact]
        public void GetStatus_TellsFinger()
        {
            Reader reader = Open(0);
            Assert.Equal(ResultCode.DP_SUCCESS, reader.GetStatus());
            Assert.Equal(ReaderStatuses.DP_STATUS_READY, reader.Status.Status);
            // FingerDetected is reported as 0 or 1, not as a boolean.
            Assert.Equal(0, reader.Status.FingerDetected);

            Prints.Place(0, 1);
            Assert.Equal(ResultCode.DP_SUCCESS, reader.GetStatus());
            Assert.Equal(1, reader.Status.FingerDetected);
        }

        [Fact]
        public void CalibrateAndReset_Succeed()
        {
            Reader reader = Open(0);
            Assert.Equal(ResultCode.DP_SUCCESS, reader.Calibrate());
            Assert.Equal(ResultCode.DP_SUCCESS, reader.StartStreaming());
            Assert.Equal(ResultCode.DP_SUCCESS, reader.Reset());
            // Reset ended the stream.
            Assert.Equal(ResultCode.DP_FAILURE, reader.GetStreamImage(Formats.Fid.ANSI, CaptureProcessing.DP_IMG_PROC_DEFAULT, 500).ResultCode);
        }

        [Fact]
        public void Leds_ConfigureAndUpdate()
        {
            Reader reader = Open(0);
            Assert.Equal(ResultCode.DP_SUCCESS, reader.UpdateLed(LedId.DP_LED_ALL, LedCommand.DP_LED_CMD_ON));
            // (LedId)0x02 and (LedCommand)5 are values ConfigureLed and UpdateLed reject as
            // invalid parameters.
            Assert.Equal(ResultCode.DP_INVALID_PARAMETER, reader.ConfigureLed((LedId)0x02, LedMode.DP_LED_CLIENT));
            Assert.Equal(ResultCode.DP_INVALID_PARAMETER, reader.UpdateLed(LedId.DP_LED_MAIN, (LedCommand)5));

            // While a capture is pending an LED in AUTO mode belongs to the reader.
            CaptureAsync(reader, () =>
            {
                // The ACCEPT LED starts in AUTO mode, so the pending capture owns it and a client
                // update is refused until the LED is switched to CLIENT mode.
                Assert.Equal(ResultCode.DP_DEVICE_BUSY, reader.UpdateLed(LedId.DP_LED_ACCEPT, LedCommand.DP_LED_CMD_ON));
                Assert.Equal(ResultCode.DP_SUCCESS, reader.ConfigureLed(LedId.DP_LED_ACCEPT, LedMode.DP_LED_CLIENT));
                Assert.Equal(ResultCode.DP_SUCCESS, reader.UpdateLed(LedId.DP_LED_ACCEPT, LedCommand.DP_LED_CMD_ON));
                // Ends the pending capture so the helper's wait returns; its result is not checked
                // here.
                reader.CancelCapture();
            });
        }

        [Fact]
        public void Dispose_LeavesEveryCallInvalidDevice()
        {
            Reader reader = Open(0);
            // A finger is present, so every failure below comes from the disposed reader, not from
            // an empty sensor.
            Prints.Place(0, 1);
            reader.Dispose();

            Assert.Equal(ResultCode.DP_INVALID_DEVICE, Capture(reader, 100).ResultCode);
            Assert.Equal(ResultCode.DP_INVALID_DEVICE, reader.CaptureAsync(Formats.Fid.ANSI, CaptureProcessing.DP_IMG_PROC_DEFAULT, 500));
            Assert.Equal(ResultCode.DP_INVALID_DEVICE, reader.GetStreamImage(Formats.Fid.ANSI, CaptureProcessing.DP_IMG_PROC_DEFAULT, 500).ResultCode);
            Assert.Equal(ResultCode.DP_INVALID_DEVICE, reader.CancelCapture());
            Assert.Equal(ResultCode.DP_INVALID_DEVICE, reader.StartStreaming());
            Assert.Equal(ResultCode.DP_INVALID_DEVICE, reader.StopStreaming());
            Assert.Equal(ResultCode.DP_INVALID_DEVICE, reader.GetStatus());
            Assert.Equal(ResultCode.DP_INVALID_DEVICE, reader.Calibrate());
            Assert.Equal(ResultCode.DP_INVALID_DEVICE, reader.Reset());
            Assert.Equal(ResultCode.DP_INVALID_DEVICE, reader.ConfigureLed(LedId.DP_LED_MAIN, LedMode.DP_LED_AUTO));
            Assert.Equal(ResultCode.DP_INVALID_DEVICE, reader.UpdateLed(LedId.DP_LED_MAIN, LedCommand.DP_LED_CMD_OFF));
            // The reader was closed, so it opens again.
            Assert.Equal(ResultCode.DP_SUCCESS, reader.Open(CapturePriority.DP_PRIORITY_COOPERATIVE));
        }
    }
}
