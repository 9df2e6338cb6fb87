using Android.App;
using Application = Android.App.Application;
using Android.Content;
using Android.Hardware.Display;
using Android.Util;
using Microsoft.Maui.Graphics;
using BrivoZo.Platforms.Android;

namespace BrivoZo.Platforms.Android
{

    /// <summary>
    /// Converts percentage positions to physical pixels. It caches sizes, so call Refresh after a
    /// rotation or display change.
    /// </summary>
    public static class ScreenHelper
    {
        static int ScreenWidth;
        static int ScreenHeight;
        static int StatusBarHeight;
        static int NavBarHeight;

        static ScreenHelper()
        {
            // The static constructor fills the cache on first use, from the application context.
            Refresh();
        }

        public static void Refresh()
        {
            // DisplayMetrics excludes system decorations. They serve only as a fallback if display
            // 0 is unavailable.
            var dm = Application.Context.Resources.DisplayMetrics;
            ScreenWidth = dm.WidthPixels;
            ScreenHeight = dm.HeightPixels;

            // Get real display resolution
            var display = ((DisplayManager)Application.Context
                .GetSystemService(Context.DisplayService))?.GetDisplay(0);

            if (display != null)
            {
                var size = new DisplayMetrics();
                // Real metrics include the status and navigation bars, so percentages span the
                // whole physical screen.
                display.GetRealMetrics(size);
                ScreenWidth = size.WidthPixels;
                ScreenHeight = size.HeightPixels;
            }

            // Get status bar height
            int id = Application.Context.Resources.GetIdentifier(
                "status_bar_height", "dimen", "android");
            // An id of 0 means the resource was not found. The height then stays 0 and no bar is
            // assumed.
            if (id > 0)
                StatusBarHeight = Application.Context.Resources.GetDimensionPixelSize(id);

            // Get navigation bar height
            int navId = Application.Context.Resources.GetIdentifier(
                "navigation_bar_height", "dimen", "android");
            if (navId > 0)
                NavBarHeight = Application.Context.Resources.GetDimensionPixelSize(navId);
        }

        public static Point PercentToPoint(float xPercent, float yPercent)
        {
            // Example: 50% on a 1080-wide screen gives 540. Values outside 0 to 100 are not
            // clamped.
            float x = (xPercent * ScreenWidth) / 100f;
            float y = (yPercent * ScreenHeight) / 100f;
            return new Point(x, y);
        }
        public static bool IsOnNavBar(float yPercent)
        {
            // Example: a 126 px bar on a 2400 px screen gives 5.25%, so yPercent of 94.75 or more
            // counts as on the bar. This assumes the bar sits at the bottom, and a zero
            // ScreenHeight would divide by zero.
            float positionNavBar = (float)NavBarHeight / ScreenHeight * 100f;
            return (yPercent >= 100 - positionNavBar);
        }


    }
}
