// Stand-in for the Android API: Android.App and Android.Content (context, intents, activities,
// services and notifications) of the simulated phone in Device.cs.
using Android.OS;
using Android.StandIn;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }
    public enum StartCommandResult { NotSticky = 2 }
    [Flags] public enum StartCommandFlags { }
    public enum NotificationImportance { High = 4 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public Content.PM.ForegroundService ForegroundServiceType { get; set; }
        public string Label { get; set; }
        public string Permission { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Theme { get; set; }
    }

    public class Application : Content.Context
    {
        public static Content.Context Context { get; } = new Application();
    }

    public class Activity : Content.Context
    {
        protected internal virtual void OnCreate(Bundle savedInstanceState) { }

        protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Content.Intent data) { }

        /// <summary>
        /// The system's screen-capture dialog asks the phone's user; its answer comes back
        /// through OnActivityResult, with the consent token as data when it is yes.
        /// </summary>
        public void StartActivityForResult(Content.Intent intent, int requestCode)
        {
            // Only the capture-consent intent is acted on in this stub. Any other intent is
            // ignored and no OnActivityResult follows, unlike Android, which starts the activity.
            if (intent.Action == Media.Projection.MediaProjectionManager.ActionCaptureConsent)
                AskForConsent();

            async void AskForConsent()
            {
                bool yes = await Device.Ask("Start recording or casting with BrivoZo? BrivoZo will have access to everything shown on your screen.");
                OnActivityResult(requestCode, yes ? Result.Ok : Result.Canceled,
                    yes ? new Content.Intent(Media.Projection.MediaProjectionManager.ActionConsentGiven) : null);
            }
        }

        /// <summary>
        /// Does nothing in this stub, while on Android it closes the activity.
        /// </summary>
        public void Finish() { }
    }

    public abstract class Service : Content.Context
    {
        public virtual void OnCreate() { }

        /// <summary>
        /// Returns NotSticky by default in this stub, unlike Android, whose default is sticky.
        /// </summary>
        public virtual StartCommandResult OnStartCommand(Content.Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.NotSticky;

        public abstract IBinder OnBind(Content.Intent intent);

        public virtual bool OnUnbind(Content.Intent intent) => false;

        /// <summary>
        /// As on a phone, a notification without a small icon is refused and the app crashes.
        /// </summary>
        public void StartForeground(int id, Notification notification)
        {
            if (notification.SmallIcon == 0)
                throw new InvalidOperationException("Bad notification for startForeground: no valid small icon");
            Device.Report("notification: " + notification.Title + " - " + notification.Text);
        }
    }

    public class Notification
    {
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        public int SmallIcon { get; internal set; }
    }

    public class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { }
    }

    public class NotificationManager
    {
        public void CreateNotificationChannel(NotificationChannel channel) { }
    }
}

namespace Android
{
    /// <summary>
    /// The system's own resources.
    /// </summary>
    public static class Resource
    {
        public static class Drawable
        {
            public const int IcMenuCamera = 1;
        }
    }
}

namespace Android.Content
{
    [Flags] public enum ActivityFlags { NewTask = 0x10000000 }

    public class Context
    {
        public const string NotificationService = "notification";
        public const string MediaProjectionService = "media_projection";
        public const string DisplayService = "display";
        public const string InputMethodService = "input_method";

        public Res.Resources Resources => Res.Resources.System;

        public object GetSystemService(string name) => name switch
        {
            NotificationService => new App.NotificationManager(),
            MediaProjectionService => new Media.Projection.MediaProjectionManager(),
            DisplayService => new Hardware.Display.DisplayManager(),
            InputMethodService => new Views.InputMethods.InputMethodManager(),
            _ => null
        };

        /// <summary>
        /// Creates the named activity and runs its OnCreate, as the system does.
        /// </summary>
        public void StartActivity(Intent intent)
        {
            // The activity is created and its OnCreate runs before this returns, while Android
            // starts it later; the intent's flags are never checked.
            var activity = (App.Activity)Activator.CreateInstance(intent.Component);
            activity.OnCreate(null);
        }

        /// <summary>
        /// Creates the named service and runs OnCreate and OnStartCommand, as the system does.
        /// </summary>
        public void StartForegroundService(Intent intent)
        {
            var service = (App.Service)Activator.CreateInstance(intent.Component);
            service.OnCreate();
            service.OnStartCommand(intent, 0, 1);
        }
    }

    public class Intent : IParcelable
    {
        private readonly Dictionary<string, object> _extras = new();

        public Intent(string action) { Action = action; }

        public Intent(Context context, Type type) { Component = type; }

        public string Action { get; }
        public Type Component { get; }

        /// <summary>
        /// Flags are ignored in this stub, unlike Android, which stores them on the intent.
        /// </summary>
        public Intent AddFlags(ActivityFlags flags) => this;

        public Intent PutExtra(string name, int value) { _extras[name] = value; return this; }

        public Intent PutExtra(string name, IParcelable value) { _extras[name] = value; return this; }

        public int GetIntExtra(string name, int defaultValue) => _extras.TryGetValue(name, out var v) && v is int i ? i : defaultValue;

        public IParcelable GetParcelableExtra(string name) => _extras.GetValueOrDefault(name) as IParcelable;
    }
}

namespace Android.Content.PM
{
    public enum ForegroundService { TypeMediaProjection = 32 }
}

namespace Android.Content.Res
{
    /// <summary>
    /// The screen's sizes and the system's bar dimensions.
    /// </summary>
    public class Resources
    {
        private const int STATUS_BAR_HEIGHT_ID = 1, NAVIGATION_BAR_HEIGHT_ID = 2;

        internal static Resources System { get; } = new();

        public Util.DisplayMetrics DisplayMetrics => new() { WidthPixels = Device.ScreenWidth, HeightPixels = Device.ScreenHeight, DensityDpi = Device.DensityDpi };

        public int GetIdentifier(string name, string defType, string defPackage) =>
            defType != "dimen" || defPackage != "android" ? 0
            : name == "status_bar_height" ? STATUS_BAR_HEIGHT_ID
            : name == "navigation_bar_height" ? NAVIGATION_BAR_HEIGHT_ID : 0;

        public int GetDimensionPixelSize(int id) =>
            id == STATUS_BAR_HEIGHT_ID ? Device.StatusBarHeight : id == NAVIGATION_BAR_HEIGHT_ID ? Device.NavigationBarHeight : 0;
    }
}

namespace Android.Util
{
    public class DisplayMetrics
    {
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
        public int DensityDpi { get; set; }
    }
}

namespace Android.OS
{
    public interface IBinder { }
    public interface IParcelable { }
    public class Bundle { }
    public class Handler { }
    public enum BuildVersionCodes { O = 26, UpsideDownCake = 34 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always reports UpsideDownCake in this stub, whatever Android version a real device
            /// runs.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
        }
    }
}
