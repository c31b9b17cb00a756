// Stand-in for the ZXing.Net Windows bindings (ZXing.Net.Bindings.Windows.Compatibility, namespace
// ZXing.Windows.Compatibility), which no registry here serves. Only the members that
// Routes/Functional/BarcodeRouteClient.2.cs calls: a luminance source read from a System.Drawing
// Bitmap, and a renderer that draws a barcode into one. Both hand on to ZXing.Net's own
// RGBLuminanceSource and PixelDataRenderer. System.Drawing works on Windows only.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ZXing.Common;
using ZXing.Rendering;

namespace ZXing.Windows.Compatibility
{
    /// <summary>The luminance of a <see cref="Bitmap"/>, for a BarcodeReader&lt;Bitmap&gt;.</summary>
    [SupportedOSPlatform("windows")]
    public class BitmapLuminanceSource : RGBLuminanceSource
    {
        public BitmapLuminanceSource(Bitmap bitmap)
            : base(ReadBgra32(bitmap), bitmap.Width, bitmap.Height, BitmapFormat.BGRA32)
        {
        }

        private static byte[] ReadBgra32(Bitmap bitmap)
        {
            var area = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            var data = bitmap.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var rowBytes = bitmap.Width * 4;
                var pixels = new byte[rowBytes * bitmap.Height];
                // Rows are copied one by one, since a locked row may be padded past its pixels (Stride).
                for (int y = 0; y < bitmap.Height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * rowBytes, rowBytes);
                return pixels;
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }
    }

    /// <summary>Draws an encoded barcode into a new <see cref="Bitmap"/>, for a BarcodeWriter&lt;Bitmap&gt;.</summary>
    [SupportedOSPlatform("windows")]
    public class BitmapRenderer : IBarcodeRenderer<Bitmap>
    {
        private readonly PixelDataRenderer _pixels = new PixelDataRenderer();

        public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content)
            => ToBitmap(_pixels.Render(matrix, format, content));

        public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions options)
            => ToBitmap(_pixels.Render(matrix, format, content, options));

        private static Bitmap ToBitmap(PixelData pixelData)
        {
            var bitmap = new Bitmap(pixelData.Width, pixelData.Height, PixelFormat.Format32bppArgb);
            var area = new Rectangle(0, 0, pixelData.Width, pixelData.Height);
            var data = bitmap.LockBits(area, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                var rowBytes = pixelData.Width * 4;
                for (int y = 0; y < pixelData.Height; y++)
                    Marshal.Copy(pixelData.Pixels, y * rowBytes, data.Scan0 + y * data.Stride, rowBytes);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }
    }
}
