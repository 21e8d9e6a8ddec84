// Stand-in for the BeyonSense camera and its SDK (BeyonSenseAPICLR), a device that can't be had here:
// a plain 128x128 camera in the same process, answering each call that BeyonSense Viewer makes.
using System;
using System.Linq;
using System.Threading;

namespace BeyonSenseAPICLR
{
    public enum BSResult { Succeeded, Failed, Timedout, Unknown }

    public enum BSMode { BSModeUnknown, BSModeDefault, BSModeCustom }

    public enum BSNetworkEvent { BSNetworkEventUnknown, BSNetworkEventStatus }

    public enum BSResolution { BSResolution128x128, BSResolution8x11 }

    public class Frame
    {
        public int width;
        public int height;
        public uint frameNo;
        public ushort[] rawData;
        public byte[] frameData;
    }

    public class CameraInfo
    {
        public BSMode Mode { get; set; }
        public string FWVersion { get; set; }
        public string HWVersion { get; set; }
        public string UDID { get; set; }
        public BSResolution Resolution { get; set; }
    }

    public class CalibrationInfo
    {
        public int[] maxData;
        public int[] minData;
        public int[] defectData;
    }

    public class BeyonSenseCLR_Internal
    {
        const int SIZE = 128;
        const int UPDATE_CHUNKS = 30;

        public static BeyonSenseCLR_Internal SharedInstance { get; } = new BeyonSenseCLR_Internal();

        public Action<Frame> frameDelegate;
        public Action<BSNetworkEvent, float> eventDelegate;

        volatile bool isConnected;
        // Start makes a new token; Stop and Close drop it, and the frame thread ends once its own is gone,
        // so neither waits for it.
        volatile object streamToken;
        volatile bool isUpdateCanceled;
        volatile bool isAutoContrast;
        float contrast = 1.0f;
        BSMode mode = BSMode.BSModeDefault;
        string fwVersion = "1.0.10";

        static int answer(bool succeeded)
        {
            return (int)(succeeded ? BSResult.Succeeded : BSResult.Failed);
        }

        public int Connect(string ipAddress, int port)
        {
            isConnected = true;
            return answer(true);
        }

        public int Close()
        {
            streamToken = null;
            isConnected = false;
            return answer(true);
        }

        public int RequestCameraInfo() { return answer(isConnected); }

        public CameraInfo GetCameraInfo()
        {
            if (!isConnected) return null;
            return new CameraInfo { Mode = mode, FWVersion = fwVersion, HWVersion = "1.0", UDID = "000000000001", Resolution = BSResolution.BSResolution128x128 };
        }

        public int RequestCalibration() { return answer(isConnected); }

        public CalibrationInfo GetCalibrationInfo(BSMode mode)
        {
            return new CalibrationInfo
            {
                minData = Enumerable.Repeat(0, SIZE * SIZE).ToArray(),
                maxData = Enumerable.Repeat(0xffff, SIZE * SIZE).ToArray(),
                defectData = Enumerable.Repeat(0, SIZE * SIZE).ToArray()
            };
        }

        public int ChangeMode(BSMode mode)
        {
            if (!isConnected) return answer(false);
            this.mode = mode;
            return answer(true);
        }

        public int ChangeCalibration(BSMode mode) { return ChangeMode(mode); }

        public int SimpleCalibrationOn() { return answer(isConnected); }

        public int SimpleCalibrationOff() { return answer(isConnected); }

        public int AdvancedCalibrationOn() { return answer(isConnected); }

        public int AdvancedCalibrationOff() { return answer(isConnected); }

        public int Start()
        {
            if (!isConnected) return answer(false);
            object token = new object();
            streamToken = token;
            new Thread(() => sendFrames(token)) { IsBackground = true }.Start();
            return answer(true);
        }

        public int Stop()
        {
            if (!isConnected) return answer(false);
            streamToken = null;
            return answer(true);
        }

        void sendFrames(object token)
        {
            for (uint frameNo = 0; streamToken == token; frameNo++)
            {
                Frame frame = new Frame { width = SIZE, height = SIZE, frameNo = frameNo, rawData = new ushort[SIZE * SIZE], frameData = new byte[SIZE * SIZE] };
                for (int i = 0; i < frame.rawData.Length; i++)
                {
                    // a diagonal ramp that moves 4 pixels a frame
                    frame.rawData[i] = (ushort)(8192 + ((i % SIZE + i / SIZE + (int)frameNo * 4) % SIZE) * 256);
                }
                int min = frame.rawData.Min(), max = frame.rawData.Max();
                for (int i = 0; i < frame.rawData.Length; i++)
                {
                    float value = isAutoContrast ? (frame.rawData[i] - min) * 255f / Math.Max(1, max - min) : (frame.rawData[i] >> 8) * contrast;
                    frame.frameData[i] = (byte)Math.Min(255f, Math.Max(0f, value));
                }
                frameDelegate?.Invoke(frame);
                Thread.Sleep(100);
            }
        }

        public int SetContrast(float multiplier)
        {
            if (!isConnected) return answer(false);
            contrast = multiplier;
            return answer(true);
        }

        public int SetAutoContrast(bool flag)
        {
            if (!isConnected) return answer(false);
            isAutoContrast = flag;
            return answer(true);
        }

        public float GetContrast() { return contrast; }

        // Sends the image in chunks over about 3 seconds, telling the share sent after each.
        public int SoftwareUpdate(byte[] data, int length)
        {
            if (!isConnected || data == null || length <= 0) return answer(false);
            isUpdateCanceled = false;
            int chunk = (length + UPDATE_CHUNKS - 1) / UPDATE_CHUNKS;
            for (int sent = 0; sent < length; )
            {
                Thread.Sleep(3000 / UPDATE_CHUNKS);
                if (isUpdateCanceled) return (int)BSResult.Unknown;
                sent = Math.Min(length, sent + chunk);
                eventDelegate?.Invoke(BSNetworkEvent.BSNetworkEventStatus, (float)sent / length);
            }
            fwVersion = "1.0.11";
            return answer(true);
        }

        public int SoftwareUpdateCancel()
        {
            if (!isConnected) return answer(false);
            isUpdateCanceled = true;
            return answer(true);
        }

        public int FactoryReset()
        {
            if (!isConnected) return answer(false);
            mode = BSMode.BSModeDefault;
            contrast = 1.0f;
            return answer(true);
        }
    }
}
