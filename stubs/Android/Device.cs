// Stand-in for the Android API: the simulated phone behind the Android types of this project.
// A 720 x 1600 px screen (density 320, status bar 48 px, navigation bar 96 px) showing the
// picture the host gives it, else plain white. What the phone does is reported as [device] lines;
// what it asks its user goes to the host through Ask.
using StbImageSharp;

namespace Android.StandIn
{
    public static class Device
    {
        public const int ScreenWidth = 720;
        public const int ScreenHeight = 1600;
        public const int DensityDpi = 320;
        public const int StatusBarHeight = 48;
        public const int NavigationBarHeight = 96;

        /// <summary>
        /// The screen's pixels, RGBA, row after row.
        /// </summary>
        public static byte[] ScreenRgba { get; private set; } = Enumerable.Repeat((byte)255, ScreenWidth * ScreenHeight * 4).ToArray();

        public static Action<string> Report { get; set; } = line => Console.WriteLine("[device] " + line);

        /// <summary>
        /// Asks the phone's user a yes/no question; without a host every question is refused.
        /// </summary>
        public static Func<string, Task<bool>> Ask { get; set; } = question => Task.FromResult(false);

        /// <summary>
        /// Shows a PNG (or any picture StbImage reads) on the screen, resized to fill it.
        /// </summary>
        public static void ShowPicture(string path)
        {
            var image = ImageResult.FromMemory(File.ReadAllBytes(path), ColorComponents.RedGreenBlueAlpha);
            ScreenRgba = Resize(image.Data, image.Width, image.Height, ScreenWidth, ScreenHeight);
        }

        /// <summary>
        /// The system binds or unbinds an accessibility service, as the user's switch in
        /// Settings does.
        /// </summary>
        public static void SetAccessibilityService(AccessibilityServices.AccessibilityService service, bool on)
        {
            if (on)
                service.OnServiceConnected();
            else
                service.OnUnbind(null);
            Report("accessibility service " + (on ? "on" : "off"));
        }

        internal static byte[] Resize(byte[] rgba, int width, int height, int newWidth, int newHeight)
        {
            if (width == newWidth && height == newHeight)
                return (byte[])rgba.Clone();
            var result = new byte[newWidth * newHeight * 4];
            for (int y = 0; y < newHeight; y++)
            {
                int sy = y * height / newHeight;
                for (int x = 0; x < newWidth; x++)
                    Array.Copy(rgba, (sy * width + x * width / newWidth) * 4, result, (y * newWidth + x) * 4, 4);
            }
            return result;
        }
    }
}
