// Stand-in for the Android API: media projection, image readers and bitmaps of the simulated
// phone in Device.cs. Bitmap.Compress writes a real JPEG through StbImageWriteSharp.
using Android.Content;
using StbImageWriteSharp;

namespace Android.Media.Projection
{
    public class MediaProjectionManager
    {
        internal const string ActionCaptureConsent = "android.media.projection.CAPTURE_CONSENT";
        internal const string ActionConsentGiven = "android.media.projection.CONSENT_GIVEN";

        public Intent CreateScreenCaptureIntent() => new Intent(ActionCaptureConsent);

        /// <summary>
        /// A projection only for the token of an allowed consent dialog.
        /// </summary>
        public MediaProjection GetMediaProjection(int resultCode, Intent resultData) =>
            resultCode == (int)App.Result.Ok && resultData?.Action == ActionConsentGiven ? new MediaProjection() : null;
    }

    public class MediaProjection
    {
        public Hardware.Display.VirtualDisplay CreateVirtualDisplay(string name, int width, int height, int dpi,
            Hardware.Display.VirtualDisplayFlags flags, Views.Surface surface, Hardware.Display.VirtualDisplay.Callback callback, OS.Handler handler)
        {
            return new Hardware.Display.VirtualDisplay(width, height, surface);
        }
    }
}

namespace Android.Media
{
    public class ImageReader
    {
        private int _width;

        /// <summary>
        /// Only the width is kept in this stub, and height, format and maxImages are ignored,
        /// unlike on Android.
        /// </summary>
        public static ImageReader NewInstance(int width, int height, Graphics.ImageFormatType format, int maxImages) =>
            new ImageReader { _width = width };

        public Views.Surface Surface { get; } = new();

        /// <summary>
        /// What the virtual display drawing into this reader shows now, or null without one.
        /// </summary>
        public Image AcquireLatestImage()
        {
            // In this stub every call returns a new image with no maxImages limit, whereas Android
            // throws once that many images are held open.
            var display = Surface.Display;
            if (display == null || display.Released)
                return null;
            return new Image(_width, display.ReadPixels());
        }

        public void Close() { Surface.Display = null; }
    }

    public class Image : IDisposable
    {
        public class Plane
        {
            internal Plane(Java.Nio.ByteBuffer buffer, int rowStride) { Buffer = buffer; RowStride = rowStride; }

            public Java.Nio.ByteBuffer Buffer { get; }
            public int PixelStride => 4;
            public int RowStride { get; }
        }

        private readonly Plane[] _planes;

        internal Image(int width, byte[] rgba)
        {
            _planes = new[] { new Plane(new Java.Nio.ByteBuffer(rgba), width * 4) };
        }

        public Plane[] GetPlanes() => _planes;

        public void Close() { }

        public void Dispose() => Close();
    }
}

namespace Android.Graphics
{
    public enum Format { Rgba8888 = 1 }
    public enum ImageFormatType { }

    public class Path
    {
        internal float StartX { get; private set; }
        internal float StartY { get; private set; }

        public void MoveTo(float x, float y) { StartX = x; StartY = y; }
    }

    public class Bitmap
    {
        public enum Config { Argb8888 }
        public enum CompressFormat { Jpeg }

        private readonly int _width, _height;
        private byte[] _rgba;

        private Bitmap(int width, int height, byte[] rgba) { _width = width; _height = height; _rgba = rgba; }

        public static Bitmap CreateBitmap(int width, int height, Config config) => new(width, height, new byte[width * height * 4]);

        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height)
        {
            var rgba = new byte[width * height * 4];
            for (int row = 0; row < height; row++)
                Array.Copy(source._rgba, ((y + row) * source._width + x) * 4, rgba, row * width * 4, width * 4);
            return new Bitmap(width, height, rgba);
        }

        public void CopyPixelsFromBuffer(Java.Nio.Buffer src)
        {
            // A source smaller than the bitmap fills only its first bytes in this stub, unlike
            // Android, which throws when the buffer is too small.
            Array.Copy(src.Array, _rgba, Math.Min(_rgba.Length, src.Array.Length));
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            new ImageWriter().WriteJpg(_rgba, _width, _height, ColorComponents.RedGreenBlueAlpha, stream, quality);
            return true;
        }
    }
}

namespace Java.Nio
{
    public abstract class Buffer
    {
        internal abstract byte[] Array { get; }
    }

    public class ByteBuffer : Buffer
    {
        private readonly byte[] _bytes;

        internal ByteBuffer(byte[] bytes) { _bytes = bytes; }

        internal override byte[] Array => _bytes;
    }
}
