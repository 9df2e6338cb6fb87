/*
 * Receives no accessibility events and acts only through gestures and global actions, which
 * ConnectPage asks for through Instance. OnServiceConnected sets Instance and OnUnbind clears it,
 * so callers must check it for null first.
 */
using Android.AccessibilityServices;
using Android.App;
using Android.Views.Accessibility;

namespace BrivoZo.Platforms.Android
{
    /// <summary>
    /// The accessibility service that replays the remote user's taps and keys. Instance is set
    /// only while the system has it connected.
    /// </summary>
    [Service(Label = "BrivoZo", Permission = "android.permission.BIND_ACCESSIBILITY_SERVICE", Exported = true)]
    public class TapService : AccessibilityService
    {
        private const long TAP_DURATION_MS = 50;

        public static TapService Instance { get; private set; }

        protected override void OnServiceConnected()
        {
            base.OnServiceConnected();
            Instance = this;
        }

        public override bool OnUnbind(global::Android.Content.Intent intent)
        {
            Instance = null;
            return base.OnUnbind(intent);
        }

        public override void OnAccessibilityEvent(AccessibilityEvent e)
        {
        }

        public override void OnInterrupt()
        {
        }

        public void Tap(Microsoft.Maui.Graphics.Point point)
        {
            var path = new global::Android.Graphics.Path();
            path.MoveTo((float)point.X, (float)point.Y);
            // A stroke whose path is a single point, starting at once and lasting TAP_DURATION_MS,
            // is a tap at that point; its coordinates are narrowed from double to float.
            var gesture = new GestureDescription.Builder()
                .AddStroke(new GestureDescription.StrokeDescription(path, 0, TAP_DURATION_MS))
                .Build();
            // With no callback or handler given, nothing reports whether the gesture completed.
            DispatchGesture(gesture, null, null);
        }
    }
}
