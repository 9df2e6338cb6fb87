/*
 * Relays the system capture dialog's answer and closes itself afterwards, whatever the answer was.
 * A yes starts ScreenCaptureService in the foreground, and anything else raises ConsentNotifier's
 * denial.
 */
using Android.App;
using Android.Content;
using Android.Media.Projection;
using Android.OS;

namespace BrivoZo.Platforms.Android
{
    /// <summary>
    /// Asks the user for the MediaProjection consent, then starts ScreenCaptureService with it.
    /// </summary>
    [Activity(Theme = "@android:style/Theme.Translucent.NoTitleBar")]
    public class ScreenCaptureConsentActivity : Activity
    {
        private const int REQUEST_MEDIA_PROJECTION = 1001;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var mgr = (MediaProjectionManager)GetSystemService(MediaProjectionService);
            StartActivityForResult(mgr.CreateScreenCaptureIntent(), REQUEST_MEDIA_PROJECTION);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // A cancelled dialog and any other request code both count as a denial.
            if (requestCode == REQUEST_MEDIA_PROJECTION && resultCode == Result.Ok)
            {
                var intent = new Intent(this, typeof(ScreenCaptureService));
                // The result code and the consent intent travel as extras, because both are needed
                // to obtain the media projection.
                intent.PutExtra("resultCode", (int)resultCode);
                intent.PutExtra("data", data);
                StartForegroundService(intent);
            }
            else
            {
                ConsentNotifier.RaiseConsentDenied();
            }
            Finish();
        }
    }
}
