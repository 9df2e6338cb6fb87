using Android.Graphics;
using Android.Hardware.Display;
using Android.Media;
using Android.Media.Projection;

namespace BrivoZo.Platforms.Android
{
    /// <summary>
    /// Mirrors the screen into an ImageReader through a VirtualDisplay and hands out its latest
    /// image as JPEG bytes.
    /// </summary>
    public static class AndroidScreenCaptureService
    {
        private const int JPEG_QUALITY = 60;

        private static MediaProjection _projection;
        private static VirtualDisplay _virtualDisplay;
        private static ImageReader _imageReader;
        private static int _width;
        private static int _height;

        public static void Init(MediaProjection projection, int width, int height, int dpi)
        {
            _virtualDisplay?.Release();
            _imageReader?.Close();

            _projection = projection;
            _width = width;
            _height = height;
            _imageReader = ImageReader.NewInstance(width, height, (ImageFormatType)Format.Rgba8888, 2);
            _virtualDisplay = projection.CreateVirtualDisplay("BrivoZoCapture", width, height, dpi,
                VirtualDisplayFlags.AutoMirror, _imageReader.Surface, null, null);
        }

        /// <summary>
        /// The latest screen image as JPEG, or null before Init or when no image is ready.
        /// </summary>
        public static byte[] CaptureJpeg()
        {
            using var image = _imageReader?.AcquireLatestImage();
            if (image == null)
                return null;

            var plane = image.GetPlanes()[0];
            int rowPadding = plane.RowStride - plane.PixelStride * _width;
            var bitmap = Bitmap.CreateBitmap(_width + rowPadding / plane.PixelStride, _height, Bitmap.Config.Argb8888);
            bitmap.CopyPixelsFromBuffer(plane.Buffer);
            if (rowPadding > 0)
                bitmap = Bitmap.CreateBitmap(bitmap, 0, 0, _width, _height);

            using var stream = new MemoryStream();
            bitmap.Compress(Bitmap.CompressFormat.Jpeg, JPEG_QUALITY, stream);
            return stream.ToArray();
        }
    }
}
