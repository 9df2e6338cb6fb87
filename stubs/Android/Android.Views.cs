// Stand-in for the Android API: views, the display and its virtual displays, the soft keyboard
// and accessibility gestures of the simulated phone in Device.cs.
using Android.OS;
using Android.StandIn;

namespace Android.Views
{
    public class View
    {
        private sealed class WindowBinder : IBinder { }

        public View(Content.Context context) { Context = context; }

        public Content.Context Context { get; }
        public IBinder WindowToken { get; } = new WindowBinder();
    }

    /// <summary>
    /// Where a display draws; a virtual display fills it with the screen's pixels.
    /// </summary>
    public class Surface
    {
        internal Hardware.Display.VirtualDisplay Display { get; set; }
    }

    public class Display
    {
        public void GetRealMetrics(Util.DisplayMetrics outMetrics)
        {
            outMetrics.WidthPixels = Device.ScreenWidth;
            outMetrics.HeightPixels = Device.ScreenHeight;
            outMetrics.DensityDpi = Device.DensityDpi;
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags { None = 0 }

    public class InputMethodManager
    {
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
        {
            Device.Report("soft keyboard hidden");
            return true;
        }
    }
}

namespace Android.Views.Accessibility
{
    public class AccessibilityEvent { }
}

namespace Android.Hardware.Display
{
    [Flags] public enum VirtualDisplayFlags { AutoMirror = 16 }

    public class DisplayManager
    {
        public Views.Display GetDisplay(int displayId) => displayId == 0 ? new Views.Display() : null;
    }

    /// <summary>
    /// Mirrors the phone's screen, scaled to its own size, into its surface.
    /// </summary>
    public class VirtualDisplay
    {
        public class Callback { }

        internal VirtualDisplay(int width, int height, Views.Surface surface)
        {
            Width = width;
            Height = height;
            if (surface != null)
                surface.Display = this;
        }

        internal int Width { get; }
        internal int Height { get; }
        internal bool Released { get; private set; }

        internal byte[] ReadPixels() => Device.Resize(Device.ScreenRgba, Device.ScreenWidth, Device.ScreenHeight, Width, Height);

        public void Release() { Released = true; }
    }
}

namespace Android.AccessibilityServices
{
    public enum GlobalAction
    {
        Back, Home, Recents, Notifications, QuickSettings, PowerDialog, ToggleSplitScreen, LockScreen,
        TakeScreenshot, KeycodeHeadsethook, AccessibilityButton, AccessibilityButtonChooser,
        AccessibilityShortcut, AccessibilityAllApps, DismissNotificationShade, DpadUp, DpadDown,
        DpadLeft, DpadRight, Menu, MediaPlayPause
    }

    public abstract class AccessibilityService : App.Service
    {
        public abstract class GestureResultCallback { }

        protected internal virtual void OnServiceConnected() { }

        public override IBinder OnBind(Content.Intent intent) => null;

        public abstract void OnAccessibilityEvent(Views.Accessibility.AccessibilityEvent e);

        public abstract void OnInterrupt();

        /// <summary>
        /// Only reports the action and returns true in this stub; Android performs the action.
        /// </summary>
        public bool PerformGlobalAction(GlobalAction action)
        {
            Device.Report("global action " + action);
            return true;
        }

        /// <summary>
        /// This stub reports each stroke's start point, ignores timing and never calls the
        /// callback, unlike Android, which runs the gesture and reports its end.
        /// </summary>
        public bool DispatchGesture(GestureDescription gesture, GestureResultCallback callback, Handler handler)
        {
            foreach (var stroke in gesture.Strokes)
                Device.Report($"tap at {(int)Math.Round(stroke.Path.StartX)},{(int)Math.Round(stroke.Path.StartY)}");
            return true;
        }
    }

    public class GestureDescription
    {
        internal List<StrokeDescription> Strokes { get; } = new();

        public class StrokeDescription
        {
            /// <summary>
            /// Start time and duration are dropped in this stub without Android's check, which
            /// throws when the duration is not positive.
            /// </summary>
            public StrokeDescription(Graphics.Path path, long startTime, long duration) { Path = path; }

            internal Graphics.Path Path { get; }
        }

        public class Builder
        {
            private readonly GestureDescription _gesture = new();

            public Builder AddStroke(StrokeDescription stroke)
            {
                _gesture.Strokes.Add(stroke);
                return this;
            }

            public GestureDescription Build() => _gesture;
        }
    }
}

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        public class Builder
        {
            private readonly Android.App.Notification _notification = new();

            public Builder(Android.Content.Context context, string channelId) { }

            public Builder SetContentTitle(string title) { _notification.Title = title; return this; }
            public Builder SetContentText(string text) { _notification.Text = text; return this; }
            /// <summary>
            /// The ongoing flag is ignored in this stub, while on Android it keeps the notification
            /// from being swiped away.
            /// </summary>
            public Builder SetOngoing(bool ongoing) => this;
            public Builder SetSmallIcon(int icon) { _notification.SmallIcon = icon; return this; }
            public Android.App.Notification Build() => _notification;
        }
    }
}
