// Stand-in for OpenCvSharp4.Extensions, which is not served here: a Mat's pixels as a System.Drawing.Bitmap.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        public static Bitmap ToBitmap(this Mat src)
        {
            using (Mat bgr = new Mat())
            {
                // Single-channel input becomes a 24-bit colour bitmap here; OpenCvSharp's
                // converter gives an 8-bit indexed grayscale bitmap.
                if (src.Channels() == 1) Cv2.CvtColor(src, bgr, ColorConversionCodes.GRAY2BGR);
                else src.CopyTo(bgr);
                int width = bgr.Width, height = bgr.Height;
                Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                byte[] row = new byte[width * 3];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(bgr.Ptr(y), row, 0, row.Length);
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                }
                bitmap.UnlockBits(data);
                return bitmap;
            }
        }
    }
}
