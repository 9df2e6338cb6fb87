using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Core.App;
using BrivoZo.Platforms.Android;


namespace BrivoZo.Platforms.Android
{
    /// <summary>
    /// The media projection foreground type is required before a projection can be obtained from
    /// this service on newer Android versions.
    /// </summary>
    [Service(ForegroundServiceType = global::Android.Content.PM.ForegroundService.TypeMediaProjection)]
    public class ScreenCaptureService : Service
    {

        /// <summary>
        /// Started service only. It returns a null binder, so binding is not supported.
        /// </summary>
        public override IBinder OnBind(Intent intent) => null;

   
        public override void OnCreate()
        {
            base.OnCreate();

            string channelId = "screen_capture_channel";

            // Notification channels exist from API 26 on. Below that the builder ignores the
            // channel id.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var channel = new NotificationChannel(
                    channelId,
                    "Screen Capture",
                    NotificationImportance.High);

                var manager = (NotificationManager)GetSystemService(NotificationService);
                manager?.CreateNotificationChannel(channel);
            }

            var notification = new NotificationCompat.Builder(this, channelId)
                .SetContentTitle("Screen Sharing Active")
                .SetContentText("Your screen is being shared")
                .SetSmallIcon(global::Android.Resource.Drawable.IcMenuCamera)
                .SetOngoing(true)
                .Build();

            // The service must enter the foreground before GetMediaProjection is called in
            // OnStartCommand. That ordering is why this runs in OnCreate.
            StartForeground(1, notification);
        }


        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // Without an intent there is no consent data, so capture is not set up.
            if (intent != null)
            {
                // resultCode and data are the user's consent result, passed in by the starter.
                // They can be used once for a single projection.
                int resultCode = intent.GetIntExtra("resultCode", 0);
                Intent data = (Intent)intent.GetParcelableExtra("data");

                var mgr = (global::Android.Media.Projection.MediaProjectionManager)
                    GetSystemService(MediaProjectionService);
                var projection = mgr.GetMediaProjection(resultCode, data);

                var dm = Resources.DisplayMetrics;
                AndroidScreenCaptureService.Init(
                    projection,
                    dm.WidthPixels,
                    dm.HeightPixels,
                    (int)dm.DensityDpi);
                // Raised only after Init, so listeners can rely on the capture service being set
                // up.
                ConsentNotifier.RaiseConsentGranted();
            }
            // Not sticky: a service recreated after it is killed would enter the media projection
            // foreground in OnCreate without a fresh consent.
            return StartCommandResult.NotSticky;
        }


    }
}
