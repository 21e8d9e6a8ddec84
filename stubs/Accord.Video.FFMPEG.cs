// Stand-in for Accord.Video.FFMPEG, which is not served here: the MP4 writer,
// handing on to OpenCvSharp's VideoWriter (mp4v), so the file holds each frame written.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using OpenCvSharp;

namespace Accord.Video.FFMPEG
{
    public enum VideoCodec
    {
        MPEG4
    }

    public class VideoFileWriter
    {
        VideoWriter writer;

        // OpenCV's writer sets its own bit rate, so bitRate is not used.
        public void Open(string fileName, int width, int height, int frameRate, VideoCodec codec, int bitRate)
        {
            writer = new VideoWriter(fileName, FourCC.FromString("mp4v"), frameRate, new OpenCvSharp.Size(width, height), true);
            if (!writer.IsOpened())
            {
                Close();
                throw new IOException("Cannot open the video file " + fileName);
            }
        }

        public void WriteVideoFrame(Bitmap frame)
        {
            BitmapData data = frame.LockBits(new Rectangle(0, 0, frame.Width, frame.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                using (Mat mat = Mat.FromPixelData(frame.Height, frame.Width, MatType.CV_8UC3, data.Scan0, data.Stride))
                {
                    writer.Write(mat);
                }
            }
            finally
            {
                frame.UnlockBits(data);
            }
        }

        public void Close()
        {
            if (writer != null)
            {
                writer.Release();
                writer.Dispose();
                writer = null;
            }
        }
    }
}
