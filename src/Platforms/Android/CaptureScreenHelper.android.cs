using BrivoZo.Platforms.Android;

namespace BrivoZo
{
    public static class CaptureScreenHelper
    {
        /// <summary>
        /// One capture of the phone's screen as JPEG, or null while capturing is not set up. A
        /// phone has one screen, so the secondary-monitor flag changes nothing here.
        /// </summary>
        public static Task<byte[]> CaptureNow(bool fromSecondaryMonitor)
        {
            return Task.Run(AndroidScreenCaptureService.CaptureJpeg);
        }
    }
}
