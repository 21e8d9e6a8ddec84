/*
 * Main window of a viewer for a networked sensor camera. It connects through a native API
 * singleton, shows the live frames, saves snapshots and videos, and runs device operations such as
 * mode changes, calibration, firmware update and factory reset. A one-second connect timer
 * repeatedly starts task_connect on a worker task until the camera answers. Once connected,
 * onConnect enables the controls and a ping watchdog that tears the link down through
 * closeConnection when the camera stops answering. Frames come in through FrameDelegate, which
 * turns each one into an 8-bit Mat kept in the shared field mat; capture, recording and display
 * all read that field. Long device calls run on Task objects started through runTask and reach the
 * UI through Dispatcher.Invoke, coordinated by the flags isConnected, isStarted, isUpdating and
 * isCalibratingDynamicRange.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Threading;

using MahApps.Metro.Controls;
using Ookii.Dialogs.Wpf;

using BeyonSenseAPICLR;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Accord.Video.FFMPEG;

using NLog;
using NLog.Config;
using NLog.Layouts;

using System.Windows.Media.TextFormatting;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace BeyonSenseViewer
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Path of the current or most recent recording; set when recording starts and reused in
        /// the completion log line when it stops.
        /// </summary>
        private string videoFilePath = "";
        /// <summary>
        /// Output size for snapshots and video frames, read by getResizedMat; saveImage and
        /// startRecording recompute it from the resolution multiplier before each use, so it must
        /// be set before any resize.
        /// </summary>
        OpenCvSharp.Size size;
        /// <summary>
        /// Open only while a recording is running; startRecording(false) closes it and sets it back
        /// to null.
        /// </summary>
        VideoFileWriter videoWriter;
        DispatcherTimer videoTimer;
        bool isRecording;
        /// <summary>
        /// Frames per second handed to the video writer; it matches the 100 ms videoTimer interval,
        /// so one frame per tick plays back at recording speed.
        /// </summary>
        const int frameRate = 10;

        /// <summary>
        /// Read once from settings when the type is initialised; task_connect and both ping helpers
        /// use this same address.
        /// </summary>
        static string IPAddress = Properties.Settings.Default.ipAddress;
        int port = 2000;

        /// <summary>
        /// isConnected changes only through onConnect; isTryingConnecting stops connectTimer_Tick
        /// from queueing new attempts while a connect result is being handled; isStarted reflects
        /// streaming and is set in onStart.
        /// </summary>
        bool isConnected;
        bool isTryingConnecting;
        bool isStarted;

        /// <summary>
        /// connectTimer retries the connection every second, connectingTimer animates the
        /// "connecting" text, pingTimer is the link watchdog created by startPing, and toastTimer
        /// hides the toast and is created on first use.
        /// </summary>
        private DispatcherTimer connectTimer;
        private DispatcherTimer connectingTimer;
        private DispatcherTimer pingTimer;
        private DispatcherTimer toastTimer;

        /// <summary>
        /// Refreshed by each frame and by most API replies; the ping watchdog only sends pings
        /// after more than timeout seconds pass without a refresh, and pingFailCount counts
        /// consecutive failed pings.
        /// </summary>
        private DateTime lastPacketArrivedTime = DateTime.Now;
        private double timeout = 3.0; // in seconds
        int pingFailCount = 0;

        /// <summary>
        /// Sensor grid shape used to build each frame's Mat; the initial 8x11 values are
        /// overwritten by setCameraInfo once the device reports its resolution.
        /// </summary>
        bool isPre = false;
        private int WIDTH = 8;
        private int HEIGHT = 11;

        /// <summary>
        /// Raw 16-bit values of the latest frame widened to int, in display order (mirrored per row
        /// in ROIC mode); cleared on disconnect.
        /// </summary>
        int[] curr_values;

        /// <summary>
        /// True between the start and stop calls of simple or advanced calibration; while set, the
        /// window refuses to close and the other calibration controls stay disabled.
        /// </summary>
        private bool isCalibratingDynamicRange = false;
        /// <summary>
        /// Last known device preset, set from camera info, successful mode changes and
        /// setPresetMode; the calibration tasks switch to custom mode first unless it already holds
        /// that value.
        /// </summary>
        private BSMode preset_mode = BSMode.BSModeUnknown;
        private BeyonSenseCLR_Internal api;

        /// <summary>
        /// Device identifier shown in the UI, written into disconnect log lines and used as the
        /// folder name for calibration dumps; onConnect(false) resets it to "-".
        /// </summary>
        private string device_udid = "000000000000";

        /// <summary>
        /// When set, glyph masks are stamped onto every full-size frame before display.
        /// </summary>
        private bool isLogoMasking = true;

        /// <summary>
        /// Firmware image, reloaded from disk on every update attempt; isUpdating guards against a
        /// second update and blocks closing; isUpdateAvailable decides whether the update button is
        /// re-enabled after calibration.
        /// </summary>
        byte[] OTABinData;
        private bool isUpdating = false;
        private bool isUpdateAvailable = false;

        /// <summary>
        /// When true, the constructor skips its initial disconnected-state reset and FrameDelegate
        /// shows the current contrast on every even frame.
        /// </summary>
        bool isDebug = false;

        /// <summary>
        /// One Task per device operation, created unstarted in the constructor; runTask starts them
        /// and replaces finished ones, so each operation has at most one run at a time.
        /// </summary>
        private Task connectTask;
        private Task disconnectTask;
        private Task startTask;
        private Task OTATask;
        private Task OTACancelTask;
        private Task factoryTask;
        private Task changeModeDefaultTask;
        private Task changeModeCustomTask;
        private Task requestCalibrationTask;
        private Task ForceUpdateTask;
        private Task simpleDynamicTask;
        private Task advancedDynamicTask;

        /// <summary>
        /// Looked up under the Resources folder next to the executable by updateFirmware.
        /// </summary>
        static string firmwareFileName = "beyonsense_vb10011.bin";
        /// <summary>
        /// Named mutex taken by isNewProcess; the field keeps a reference to it for the window's
        /// lifetime so the single-instance lock stays held.
        /// </summary>
        Mutex mutex;

        /// <summary>
        /// Brushes typed as object so they can be passed straight to AppendLog's color argument,
        /// which applies them as the text foreground.
        /// </summary>
        public static object TAG_SUCCESS = Brushes.Green;
        public static object TAG_FAILED = Brushes.Red;

        /// <summary>
        /// When set, FrameDelegate always displays the high byte of the raw values instead of the
        /// device's 8-bit frame data.
        /// </summary>
        public static bool isShowHighBits = false;
        /// <summary>
        /// Minimum firmware version; isForceUpdateNeeded compares the connected device's version
        /// against it with System.Version ordering.
        /// </summary>
        public static string force_update_ver = "1.0.11";

        /// <summary>
        /// Connection modes held in connectOption: only DEFAULT requests calibration on connect,
        /// and only ROIC mirrors each frame row before display.
        /// </summary>
        private static int OPTION_CONNECTION_DEFAULT = 0;
        private static int OPTION_CONNECTION_NO_CAL = 1;
        private static int OPTION_CONNECTION_ROIC = 2;


        private static Logger log = LogManager.GetCurrentClassLogger();
        private static int connectOption = OPTION_CONNECTION_DEFAULT;

        public static string systemLang = "";

        /// <summary>
        /// Start of the current one-second FPS window and the frame number at that start, kept by
        /// printFramePerSec.
        /// </summary>
        DateTime startTime;
        DateTime endTime;
        uint framebefore;

        /// <summary>
        /// Calibration data cached after a successful calibration request on connect or after a
        /// calibration run ends; isCalfileExist reports whether both are present.
        /// </summary>
        CalibrationInfo defaultCalibrationInfo;
        CalibrationInfo customCalibrationInfo;

        /// <summary>
        /// Each of these 7-row by 5-column masks is stamped onto the frame by drawLogo; true cells
        /// become saturated pixels and false cells keep the sensor value.
        /// </summary>
        bool[,] Blogo = new bool[,]
        {
          { true,  true,  true,  true, false },
          { true, false, false, false,  true},
          { true, false, false, false,  true},
          { true,  true,  true,  true, false},
          { true, false, false, false,  true},
          { true, false, false, false,  true},
          { true,  true,  true,  true, false}
        };

        bool[,] Elogo = new bool[,]
        {
          { true, true, true, true,true },
          { true, false,false,false,false},
          { true, false,false,false,false},
          { true, true,true,false,false},
          { true, false,false,false,false},
          { true, false,false,false,false},
          { true, true,true,true,true},
        };

        bool[,] Ylogo = new bool[,]
        {
          { true, false, false, false, true },
          { false, true,false,true,false},
          { false,true,false,true,false},
          {false, false,true,false,false},
          { false, false,true,false,false},
          { false,false,true,false,false},
          { false,false,true,false,false},
        };

        bool[,] Ologo = new bool[,]
        {
          { false, true, true, true, false },
          { true, false,false,false,true},
          { true, false,false,false,true},
          { true, false,false,false,true},
          { true, false,false,false,true},
          { true, false,false,false,true},
          { false, true, true, true, false},
        };

        bool[,] Nlogo = new bool[,]
        {
          { true, false, false, false, true },
          { true, true,false,false,true},
          { true,false,true,false,true},
          {true, false,true,false,true},
          { true, false,true,false,true},
          {true,false,false,true,true},
          {true,false,false,false,true},
        };

        bool[,] Slogo = new bool[,]
        {
          { false, true, true, true, false },
          { true, false,false,false,true},
          { true, false,false,false,false},
          { false,true, true, true,false},
          { false, false,false,false,true},
          { true, false,false,false,true},
          { false,true, true, true, false},
        };

        /// <summary>
        /// Bilinear resize to the current size field into a new Mat, leaving the input Mat
        /// untouched; callers set size first.
        /// </summary>
        Mat getResizedMat(Mat mat)
        {
            Mat resized = new Mat();
            Cv2.Resize(mat, resized, size, 0, 0, OpenCvSharp.InterpolationFlags.Linear);
            return resized;
        }

        /// <summary>
        /// The folder is created first so that the shell is never asked to open a path that does
        /// not exist.
        /// </summary>
        private void OpenGallery(object sender, RoutedEventArgs e)
        {
            checkDirectory(Properties.Settings.Default.galleryPath);
            Process.Start(Properties.Settings.Default.galleryPath);
        }

        /// <summary>
        /// Saves the given frame, scaled, into the gallery folder. The width is 128 times the
        /// multiplier, and the height is 176 times it for the 8x11 sensor or 128 times it
        /// otherwise; multiplier 4 gives 512x704 or 512x512.
        /// </summary>
        private void saveImage(Mat mat)
        {
            if (isPre)
            {
                size = new OpenCvSharp.Size(128 * Properties.Settings.Default.resolutionMultiplier, 176 * Properties.Settings.Default.resolutionMultiplier);
            } else
            {
                size = new OpenCvSharp.Size(128 * Properties.Settings.Default.resolutionMultiplier, 128 * Properties.Settings.Default.resolutionMultiplier);
            }
            OpenCvSharp.Mat resized = this.getResizedMat(mat);

            checkDirectory(Properties.Settings.Default.galleryPath);

            // Names have one-second resolution, so two captures in the same second get the same
            // name; the extension setting also picks the encoder Cv2.ImWrite uses.
            string fileName = String.Format("{0}.{1}",
                DateTime.Now.ToString("yyyyMMdd_HHmmss"), Properties.Settings.Default.extension);

            string imageFilePath = Path.Combine(Properties.Settings.Default.galleryPath, fileName);

            if (Cv2.ImWrite(imageFilePath, resized))
            {
                AppendLog(String.Format("The image has been saved to {0}", imageFilePath));
            }
            else
            {
                AppendLog(String.Format("Failed to save image to {0}", imageFilePath));
            }

            // The toast is shown whether or not the write succeeded; only the log line tells the
            // two cases apart.
            showToast("string_photo");
        }

        /// <summary>
        /// mat holds the last frame built by FrameDelegate, so a capture saves whatever is
        /// currently on screen.
        /// </summary>
        private void btnCapture_Click(object sender, RoutedEventArgs e)
        {
            if (isStarted) saveImage(mat);
        }

        /// <summary>
        /// Starts (flag true) or stops (flag false) video recording. The outer check lets a stop go
        /// through after streaming has ended, as long as a recording is still running. onStart sets
        /// isStarted false before calling this with false, so that call only does something when a
        /// recording is actually in progress.
        /// </summary>
        private void startRecording(bool flag)
        {
            if (isStarted || isRecording)
            {
                if (flag)
                { // start recording
                    checkDirectory(Properties.Settings.Default.galleryPath);

                    string fileName = String.Format("{0}.mp4",
                        DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                    videoFilePath = Path.Combine(Properties.Settings.Default.galleryPath, fileName);

                    if (isPre)
                    {
                        size = new OpenCvSharp.Size(128 * Properties.Settings.Default.resolutionMultiplier, 176 * Properties.Settings.Default.resolutionMultiplier);
                    }
                    else
                    {
                        size = new OpenCvSharp.Size(128 * Properties.Settings.Default.resolutionMultiplier, 128 * Properties.Settings.Default.resolutionMultiplier);
                    }

                    videoWriter = new VideoFileWriter();
                    try
                    {
                        // Accord's FFmpeg writer gets MPEG-4 at 10 fps and a bitrate of 1,000,000;
                        // if Open throws, the method returns before the timer starts or
                        // isRecording is set, so the state stays "not recording".
                        videoWriter.Open(videoFilePath, size.Width, size.Height, frameRate, VideoCodec.MPEG4, 1000000);
                    }
                    catch (Exception)
                    {
                        AppendLog("Failed to start video recording.", TAG_FAILED);
                        return;
                    }

                    // Every 100 ms tick writes the newest frame, so the video samples the live
                    // view at the timer rate, not once per frame the device sends.
                    videoTimer = new DispatcherTimer();
                    videoTimer.Tick += new EventHandler(videoTimer_Tick);
                    videoTimer.Interval = TimeSpan.FromMilliseconds(100);
                    videoTimer.Start();

                    image_record.Source = new BitmapImage(new Uri("pack://siteoforigin:,,,/Resources/btn_capture_stop.png"));
                    isRecording = true;

                    AppendLog("Video recording started.");
                    showToast("string_recording_started");
                }
                else
                { // stop recording.
                    // Stopping restores the record icon, stops the tick first so no frame is
                    // written into a closed writer, then closes the writer, which finishes the
                    // file.
                    image_record.Source = new BitmapImage(new Uri("pack://siteoforigin:,,,/Resources/btn_capture_video.png"));
                    isRecording = false;
                    if (videoTimer != null && videoTimer.IsEnabled) videoTimer.Stop();
                    if (videoWriter != null)
                    {
                        videoWriter.Close();
                        videoWriter = null;
                    }
                    AppendLog(String.Format("Video recording completed. The video has been saved to {0}", videoFilePath));
                    showToast("string_recording_finished");
                }
            }
        }

        /// <summary>
        /// Recording toggles only while streaming; when streaming stops, any running recording is
        /// ended by onStart.
        /// </summary>
        private void BtnRecord_Click(object sender, RoutedEventArgs e)
        {
            if (isStarted)
            {
                if (isRecording) startRecording(false);
                else startRecording(true);
            }
        }

        /// <summary>
        /// Runs on the UI thread every 100 ms. It resizes the shared mat and converts it to a
        /// System.Drawing.Bitmap for the Accord writer. Any exception stops the tick, but
        /// isRecording and the open writer remain until a stop is requested.
        /// </summary>
        private void videoTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (!mat.Empty())
                {
                    OpenCvSharp.Mat resized = this.getResizedMat(mat);

                    System.Drawing.Bitmap frame = resized.ToBitmap();
                    videoWriter.WriteVideoFrame(frame);
                }
                else
                {
                    AppendLog("mat is empty", Brushes.Red);
                }
            } catch (Exception e2)
            {
                AppendLog("exception " + e2, Brushes.Red);
                videoTimer.Stop();
            }
        }

        /// <summary>
        /// Builds the window only in the first running instance; a second instance shuts the
        /// application down without showing UI.
        /// </summary>
        public MainWindow()
        {
            if (isNewProcess())
            {
                InitializeComponent();

                if (string.IsNullOrEmpty(Properties.Settings.Default.galleryPath))
                {
                    // With no gallery path configured, it defaults to a subfolder of the user's
                    // Pictures folder and is saved at once, so later code can rely on the setting
                    // being non-empty.
                    Properties.Settings.Default.galleryPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures), "BeyonSense");
                    Properties.Settings.Default.Save();
                }

                // A UI culture of "ko" merges the Korean string dictionary and every other culture
                // gets English; showToast reads its texts from these merged resources.
                systemLang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                if (systemLang != null && systemLang.Equals("ko"))
                {
                    Resources.MergedDictionaries.Add(setLanguageDictionary("ko"));
                }
                else
                {
                    Resources.MergedDictionaries.Add(setLanguageDictionary("en"));
                }

                // Registers this window's handlers as the API's frame and network-event callbacks
                // before any connection is attempted.
                api = BeyonSenseCLR_Internal.SharedInstance;
                api.frameDelegate = FrameDelegate;
                api.eventDelegate = EventDelegate;


                // Puts the UI into its disconnected state (flags cleared, controls disabled, ping
                // watchdog off) before the first connection attempt.
                if (!isDebug) onConnect(false);
                this.DataContext = this;

                connectTask = new Task(task_connect);
                disconnectTask = new Task(task_disconnect);
                startTask = new Task(task_start);
                OTATask = new Task(task_ota);
                OTACancelTask = new Task(task_ota_cancel);
                factoryTask = new Task(task_factory);
                changeModeDefaultTask = new Task(task_change_mode_default);
                changeModeCustomTask = new Task(task_change_mode_custom);
                simpleDynamicTask = new Task(task_simple_dynamic);
                advancedDynamicTask = new Task(task_advanced_dynamic);
                requestCalibrationTask = new Task(task_request_calibration);
                ForceUpdateTask = new Task(task_force_update);

                // Overriding the default for every DependencyObject keeps tooltips open for
                // Int32.MaxValue milliseconds, effectively until the pointer leaves.
                ToolTipService.ShowDurationProperty.OverrideMetadata(typeof(DependencyObject),
                    new FrameworkPropertyMetadata(Int32.MaxValue));

                // Restores the saved panel state, gallery path, resolution and file type; checking
                // the radio buttons here also fires their Checked handlers.
                updateSettings();
                tb_program_version.Text = Properties.Settings.Default.programVersion;

                connectTimer = new DispatcherTimer();
                connectTimer.Tick += new EventHandler(connectTimer_Tick);
                connectTimer.Interval = new TimeSpan(0, 0, 1);

                connectingTimer = new DispatcherTimer();
                connectingTimer.Tick += new EventHandler(connectingTimer_Tick);
                connectingTimer.Interval = new TimeSpan(0, 0, 1);

                // Must come after both timers are created because it starts them; the first
                // connection attempt happens on the first one-second tick.
                setUIConnecting(true);
            }
            else Application.Current.Shutdown();
        }

        /// <summary>
        /// Starts or stops the reconnect cycle and shows or hides the "connecting" label. The label
        /// change goes through Dispatcher.Invoke because closeConnection and task_connect call this
        /// from worker tasks.
        /// </summary>
        private void setUIConnecting(bool flag)
        {
            if (flag)
            {
                connectTimer.Start();
                connectingTimer.Start();

                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                   delegate ()
                   {
                       tb_connecting.Visibility = Visibility.Visible;
                   }
                ));
            }
            else
            {
                connectTimer.Stop();
                connectingTimer.Stop();
                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                   delegate ()
                   {
                       tb_connecting.Visibility = Visibility.Collapsed;
                   }
                ));
            }
        }

        /// <summary>
        /// Builds a string dictionary from an absolute file URI under the executable's Resources
        /// folder, so the xaml files must be deployed there; any language other than "ko" falls
        /// back to English.
        /// </summary>
        private ResourceDictionary setLanguageDictionary(string lang)
        {
            ResourceDictionary dict = new ResourceDictionary();

            switch (lang)
            {
                case "ko":
                    dict.Source = new Uri(AppDomain.CurrentDomain.BaseDirectory + @"Resources\StringResources_ko.xaml", UriKind.Absolute);
                    break;
                case "en":
                default:
                    dict.Source = new Uri(AppDomain.CurrentDomain.BaseDirectory + @"Resources\StringResources_en.xaml", UriKind.Absolute);
                    break;
            }
            return dict;
        }

        /// <summary>
        /// Asks to own the named mutex; createdNew comes back false when another process already
        /// holds it, which marks this process as a duplicate.
        /// </summary>
        private bool isNewProcess()
        {
            bool ret;
            mutex = new Mutex(true, "BeyonSenseViewer", out ret);
            return ret;
        }

        /// <summary>
        /// Starts a device operation without overlapping runs. A task that has never started is
        /// started. A queued or running task is left alone, so the click is dropped rather than
        /// queued. A finished, faulted or canceled task is replaced through ref with a fresh Task
        /// for action, which is then started. For example, pressing START twice quickly runs
        /// task_start once.
        /// </summary>
        private void runTask(ref Task task, Action action)
        {
            switch (task.Status)
            {
                case TaskStatus.Created:
                case TaskStatus.WaitingForActivation:
                    task.Start();
                    break;
                case TaskStatus.WaitingToRun:
                case TaskStatus.Running:
                case TaskStatus.WaitingForChildrenToComplete:
                    break;
                case TaskStatus.RanToCompletion:
                case TaskStatus.Canceled:
                case TaskStatus.Faulted:
                default:
                    task = new Task(action);
                    task.Start();
                    break;
            }
        }

        /// <summary>
        /// Connection sequence, run on a worker task: ping the camera, connect, read camera info,
        /// optionally load calibration, then mark the window connected. A failed ping returns
        /// quietly and lets the next timer tick try again.
        /// </summary>
        private void task_connect()
        {
            if (!isConnected)
            {
                updateLastPacketArrivedTime();

                if (isWIFIConnectedToBeyonSense())
                {
                    AppendLog("Connecting to BeyonSense ...");

                    // Blocking call on the worker thread; the reconnect timers are stopped once it
                    // returns, and the failure branches restart them.
                    int result = api.Connect(IPAddress, port);
                    isTryingConnecting = true;

                    setUIConnecting(false);

                    switch (result)
                    {
                        case (int)BSResult.Succeeded:
                            updateLastPacketArrivedTime();
                            AppendLog("Successfully connected.", TAG_SUCCESS);
                            var cameraInfo_result = api.RequestCameraInfo();
                            switch (cameraInfo_result)
                            {
                            case (int)BSResult.Succeeded:
                                updateLastPacketArrivedTime();
                                AppendLog("Successfully received camera info.", TAG_SUCCESS);
                                // setCameraInfo runs before the calibration request because it
                                // sets preset_mode and the grid size that ChangeCalibration and
                                // FrameDelegate depend on.
                                cameraInfo = api.GetCameraInfo();
                                    if (cameraInfo != null)
                                    {
                                        updateLastPacketArrivedTime();
                                        setCameraInfo(cameraInfo);

                                        // Calibration is fetched only in the DEFAULT connect
                                        // option; after success the current preset's calibration
                                        // is applied and both modes' data are cached for later
                                        // checks.
                                        if (isRequestCal())
                                        {
                                            var calibration_result = api.RequestCalibration();
                                            switch (calibration_result)
                                            {
                                                case (int)BSResult.Succeeded:
                                                    updateLastPacketArrivedTime();
                                                    AppendLog("Successfully received calibration data.", TAG_SUCCESS);
                                                    api.ChangeCalibration(preset_mode);
                                                    defaultCalibrationInfo = api.GetCalibrationInfo(BSMode.BSModeDefault);
                                                    customCalibrationInfo = api.GetCalibrationInfo(BSMode.BSModeCustom);
                                                    break;
                                                case (int)BSResult.Timedout:
                                                    AppendLog(String.Format("Failed to retrieve calibration data. [{0}]", (int)BSResult.Timedout), TAG_FAILED);
                                                    AppendLog("Please go through the calibration process again. If the problem persists, please try factory reset.");
                                                    break;
                                                default:
                                                    updateLastPacketArrivedTime();
                                                    AppendLog(String.Format("Failed to retrieve calibration data. [{0}]", (int)BSResult.Failed), TAG_FAILED);
                                                    AppendLog("Please go through the calibration process again. If the problem persists, please try factory reset.");
                                                    break;
                                            }
                                        }
                                        // The window is marked connected even if calibration
                                        // failed, and the firmware floor check runs only after
                                        // that, so a forced update starts from a connected state.
                                        onConnect(true);
                                        if (isForceUpdateNeeded(cameraInfo.FWVersion)) showForceUpdateDialog(cameraInfo.FWVersion);
                                    }
                                    else
                                    {
                                        AppendLog("CameraInfo is null", TAG_FAILED);
                                    }
                                    break;
                                case (int)BSResult.Timedout:
                                    AppendLog(String.Format("Failed to retrieve camera info. [{0}]", (int)BSResult.Timedout), TAG_FAILED);
                                    break;
                                default:
                                    updateLastPacketArrivedTime();
                                    AppendLog(String.Format("Failed to retrieve camera info. [{0}]", (int)BSResult.Failed), TAG_FAILED);
                                    break;
                            }
                            break;
                        case (int)BSResult.Failed:
                        default:
                            updateLastPacketArrivedTime();
                            // An outright failure also resets the UI to disconnected; a timeout
                            // only restarts the retry cycle.
                            AppendLog(String.Format("Failed to connect. Try to reconnect in {0} seconds. [{1}] ", 3, (int)BSResult.Failed), TAG_FAILED);
                            onConnect(false);
                            setUIConnecting(true);
                            break;
                        case (int)BSResult.Timedout:
                            AppendLog(String.Format("Failed to connect. Try to reconnect in {0} seconds. [{1}] ", 3, (int)BSResult.Timedout), TAG_FAILED);
                            setUIConnecting(true);
                            break;
                    }

                    // Cleared after every handled result so connectTimer_Tick may start the next
                    // attempt.
                    isTryingConnecting = false;
                }
            }
        }

        /// <summary>
        /// Refreshes the watchdog time first so the ping timer does not start a second teardown
        /// while this one runs.
        /// </summary>
        private void task_disconnect()
        {
            updateLastPacketArrivedTime();
            closeConnection();
        }

        /// <summary>
        /// Toggles streaming based on isStarted; only a successful stop or start changes the UI
        /// through onStart, and failures only log.
        /// </summary>
        private void task_start()
        {
            if (isStarted)
            {
                AppendLog("Stopping BeyonSense video streaming.");
                int ret = api.Stop();
                switch (ret)
                {
                    case (int)BSResult.Succeeded:
                        updateLastPacketArrivedTime();
                        onStart(false);
                        break;
                    case (int)BSResult.Failed:
                    default:
                        updateLastPacketArrivedTime();
                        AppendLog(String.Format("Failed to stop streaming. [{0}] ", (int)BSResult.Failed), TAG_FAILED);
                        break;
                    case (int)BSResult.Timedout:
                        AppendLog(String.Format("Failed to stop streaming. [{0}] ", (int)BSResult.Timedout), TAG_FAILED);
                        break;
                }
            }
            else
            {
                AppendLog("Starting BeyonSense video streaming.");
                int ret = api.Start();
                switch (ret)
                {
                    case (int)BSResult.Succeeded:
                        updateLastPacketArrivedTime();
                        onStart(true);
                        break;
                    case (int)BSResult.Failed:
                    default:
                        updateLastPacketArrivedTime();
                        AppendLog(String.Format("Failed to start streaming. [{0}] ", (int)BSResult.Failed), TAG_FAILED);
                        break;
                    case (int)BSResult.Timedout:
                        AppendLog(String.Format("Failed to start streaming. [{0}] ", (int)BSResult.Timedout), TAG_FAILED);
                        break;
                }
            }
        }

        /// <summary>
        /// The OTA button path asks the user before updating; the forced path uses
        /// task_force_update instead.
        /// </summary>
        private void task_ota()
        {
            updateFirmware(true);
        }

        /// <summary>
        /// Flashes the bundled firmware image onto the connected camera, asking for confirmation
        /// when isAsking is true. Streaming is stopped first. SoftwareUpdate blocks this worker
        /// while progress arrives through EventDelegate status events.
        /// </summary>
        private void updateFirmware(bool isAsking)
        {
            if (api != null && isConnected)
            {
                string resourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", firmwareFileName);

                // A missing file leaves OTABinData null, and the method reports it instead of
                // starting an update.
                OTABinData = File.Exists(resourcePath) ? File.ReadAllBytes(resourcePath) : null;
                if (OTABinData != null)
                {
                    if (!isUpdating)
                    {
                        if (!isAsking || showMessage("Firmware update reboots BeyonSense, and the Wi-Fi connection will be lost. Do you want to update the firmware?", "Firmware Update", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            isUpdating = true;

                            // The dialog opens with its cancel button disabled; EventDelegate
                            // enables it when the first progress event arrives.
                            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                               delegate ()
                               {
                                    dialog_ota.Width = 994;
                                    dialog_ota_inner.Width = 808;
                                    dialog_ota.Visibility = Visibility.Visible;
                                    btn_ota_cancel.Visibility = Visibility.Visible;
                                    btn_ota_cancel.IsEnabled = false;
                               }
                            ));

                            if (isStarted)
                            {
                                if (api.Stop() == (int)BSResult.Succeeded)
                                {
                                    onStart(false);
                                } 
                            }

                            AppendLog("Starting firmware update.");
                            // The whole image and its length go out in one call; the result code
                            // picks the branch below, with Unknown treated as a cancellation made
                            // through task_ota_cancel.
                            int ret = api.SoftwareUpdate(OTABinData, OTABinData.Length);
                            switch (ret)
                            {
                                case (int)BSResult.Succeeded:
                                    updateLastPacketArrivedTime();

                                    // The "old" version comes from the camera info read at connect
                                    // time and the "new" one from the latestFWVersion setting, not
                                    // from the device after the update.
                                    AppendLog(String.Format("Device firmware has been updated successfully. {{old version {0}}} -> {{new version {1}}}", cameraInfo.FWVersion, Properties.Settings.Default.latestFWVersion), TAG_SUCCESS);
                                    isUpdating = false;
                                    // The camera reboots after a successful update, so the link is
                                    // closed here and the reconnect cycle started by
                                    // closeConnection takes over.
                                    closeConnection();
                                    showMessage("Firmware has been updated successfully. BeyonSense is now restarting. Please reconnect to camera.");
                                    break;
                                case (int)BSResult.Failed:
                                default:
                                    updateLastPacketArrivedTime();
                                    AppendLog(String.Format("Failed to update firmware. [{0}]", (int)BSResult.Failed), TAG_FAILED);
                                    // On failure or timeout, the flag and the dialog are reset on
                                    // the UI thread so the user can try again.
                                    Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                                        delegate ()
                                        {
                                            isUpdating = false;
                                            dialog_ota.Visibility = Visibility.Collapsed;
                                            pb_ota_update.Value = 0;
                                            tb_ota_update.Text = "";
                                        }
                                    ));
                                    showMessage("Failed to update firmware of the BeyonSense camera.\nPlease check your connection and try again.");
                                    break;
                                case (int)BSResult.Timedout:
                                    AppendLog(String.Format("Failed to update firmware. [{0}]", (int)BSResult.Timedout), TAG_FAILED);
                                    Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                                        delegate ()
                                        {
                                            isUpdating = false;
                                            dialog_ota.Visibility = Visibility.Collapsed;
                                            pb_ota_update.Value = 0;
                                            tb_ota_update.Text = "";
                                        }
                                    ));
                                    showMessage("Failed to update firmware of the BeyonSense camera.\nPlease check your connection and try again.");
                                    break;
                                case (int)BSResult.Unknown:
                                    showMessage("Firmware update is canceled.");
                                    break;
                            }
                        }
                    } else
                    {
                        AppendLog("Firmware update is already in progress.");
                        showMessage("Firmware update is already in progress.");
                    }
                }
                else
                {
                    AppendLog("Failed to locate the firmware file.", TAG_FAILED);
                    showMessage("Failed to locate the firmware file. Please reinstall the BeyonSense Viewer. If the problem persists, please contact support@camera-vendor.example.");
                }
            }
            else
            {
                AppendLog("BeyonSense is not connected.", TAG_FAILED);
                showMessage("BeyonSense is not connected. Please connect BeyonSense.");
            }
        }

        /// <summary>
        /// Same update path without the confirmation prompt, since the force-update dialog has
        /// already asked.
        /// </summary>
        private void task_force_update()
        {
            updateFirmware(false);
        }

        /// <summary>
        /// cameraInfo is the info from the latest successful connect; mat is the latest frame,
        /// written by FrameDelegate and read by capture and recording; isHoldRow is cleared on
        /// disconnect.
        /// </summary>
        CameraInfo cameraInfo;
        Mat mat;
        public bool isHoldRow;

        /// <summary>
        /// Asks for confirmation and then tells the API to abort the update. The dialog is closed
        /// here, and the blocked SoftwareUpdate call reports its own result in updateFirmware.
        /// </summary>
        private void task_ota_cancel()
        {
            if (api != null && isConnected)
            {
                if (isUpdating)
                {
                    if (showMessage("Do you really want to cancel the firmware update?", "Firmware Update", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        api.SoftwareUpdateCancel();
                        isUpdating = false;
                        Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                            delegate ()
                            {
                                dialog_ota.Visibility = Visibility.Collapsed;
                                pb_ota_update.Value = 0;
                                tb_ota_update.Text = "";
                            }
                        ));
                        AppendLog("Firmware Update canceled.", TAG_SUCCESS);
                    }
                } else
                {
                    AppendLog("Firmware update is not in progress.", TAG_FAILED);
                }
            }
            else
            {
                AppendLog("BeyonSense not connected", TAG_FAILED);
                showMessage("BeyonSense not connected");
            }
        }

        /// <summary>
        /// Confirms, stops streaming if needed, then asks the camera to reset. On success the link
        /// is closed because the camera restarts, and the reconnect cycle begins.
        /// </summary>
        private void task_factory()
         {
            if (api != null && isConnected)
            {
                if (showMessage("Factory reset removes all the custom settings. Do you really want to reset BeyonSense to its factory setting?", "Factory Reset", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    if (isStarted)
                    {
                        if (api.Stop() == (int)BSResult.Succeeded)
                        {
                            onStart(false);
                        }
                    }
                    AppendLog("Starting factory reset.");
                    switch (api.FactoryReset())
                    {
                        case (int)BSResult.Succeeded:
                            updateLastPacketArrivedTime();
                            
                            AppendLog("Factory reset has been successful.", TAG_SUCCESS);
                            closeConnection();
                            showMessage("Factory reset has been successful. BeyonSense is now restarting.\nPlease reconnect BeyonSense Wi-Fi again.");
                            break;
                        case (int)BSResult.Failed:
                        default:
                            updateLastPacketArrivedTime();
                            AppendLog(String.Format("Failed to reset BeyonSense. [{0}]", BSResult.Failed), TAG_FAILED);
                            showMessage("Failed to reset the BeyonSense camera to its factory setting.\nPlease check your connection and try again.");
                            break;
                        case (int)BSResult.Timedout:
                            AppendLog(String.Format("Failed to reset BeyonSense. [{0}]", BSResult.Timedout), TAG_FAILED);
                            showMessage("Failed to reset the BeyonSense camera to its factory setting.\nPlease check your connection and try again.");
                            break;
                    }
                }
            }
            else
            {
                AppendLog("BeyonSense not connected", TAG_FAILED);
                showMessage("BeyonSense not connected");
            }
        }

        /// <summary>
        /// Asks the camera to switch to the default preset; the mode buttons are restyled only on
        /// success, so on failure they keep showing the previous mode.
        /// </summary>
        private void task_change_mode_default()
        {
            switch (api.ChangeMode(BSMode.BSModeDefault))
            {
                case (int)BSResult.Succeeded:
                    updateLastPacketArrivedTime();
                    
                    AppendLog("Changed to DEFAULT mode.", TAG_SUCCESS);
                    setPresetMode(BSMode.BSModeDefault);
                    break;
                case (int)BSResult.Failed:
                default:
                    updateLastPacketArrivedTime();
                    AppendLog(String.Format("Failed to change mode to DEFAULT mode. [{0}]", (int)BSResult.Failed), TAG_FAILED);
                    break;
                case (int)BSResult.Timedout:
                    AppendLog(String.Format("Failed to change mode to DEFAULT mode. [{0}]", (int)BSResult.Timedout), TAG_FAILED);
                    break;
            }
        }

        /// <summary>
        /// Custom-mode counterpart of task_change_mode_default, with the same
        /// update-only-on-success rule.
        /// </summary>
        private void task_change_mode_custom()
        {
            switch (api.ChangeMode(BSMode.BSModeCustom))
            {
                case (int)BSResult.Succeeded:
                    updateLastPacketArrivedTime();
                    
                    AppendLog("Changed to CUSTOM mode.", TAG_SUCCESS);
                    setPresetMode(BSMode.BSModeCustom);
                    break;
                case (int)BSResult.Failed:
                default:
                    updateLastPacketArrivedTime();
                    AppendLog(String.Format("Failed to change mode to CUSTOM mode. [{0}]", (int)BSResult.Failed), TAG_FAILED);
                    break;
                case (int)BSResult.Timedout:
                    AppendLog(String.Format("Failed to change mode to CUSTOM mode. [{0}]", (int)BSResult.Timedout), TAG_FAILED);
                    break;
            }
        }

        /// <summary>
        /// Network events from the API. Unknown is treated as the link closing and tears the
        /// connection down. Status carries firmware-update progress as a fraction, e.g. 0.4567 is
        /// shown as "45.67%", while the raw fraction goes to the progress bar.
        /// </summary>
        public void EventDelegate(BSNetworkEvent type, float value)
        {
            switch (type)
            {
                case BSNetworkEvent.BSNetworkEventUnknown:
                    AppendLog("Network connection has been closed.");
                    updateLastPacketArrivedTime();
                    closeConnection();
                    break;
                case BSNetworkEvent.BSNetworkEventStatus:
                    updateLastPacketArrivedTime();
                    Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                       delegate ()
                       {
                           btn_ota_cancel.IsEnabled = true;
                           pb_ota_update.Value = value;
                           tb_ota_update.Text = String.Format("{0:F2}%", value * 100);
                       }));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Frame callback. All work is marshalled to the UI thread with Invoke, which blocks the
        /// calling thread until the frame is processed. Each frame updates the FPS and watchdog
        /// time, optionally stamps the glyphs, reorders the raw values, picks 8-bit display bytes,
        /// and replaces mat.
        /// </summary>
        public void FrameDelegate(BeyonSenseAPICLR.Frame frame)
        {

            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
               delegate ()
               {
                   printFramePerSec(frame);

                   updateLastPacketArrivedTime();
                   int width = frame.width;
                   int frameNo = (int)frame.frameNo;
                   bool saveFlag = false;

                   // Stamping runs before the buffers are read below. It is skipped for the 8x11
                   // grid, which is far smaller than these offsets; on a 128-wide frame the glyphs
                   // start at column 68 and sit 6 columns apart, each filling rows 120–126.
                   if (isLogoMasking && !isPre)
                   {
                       drawLogo(frame, Blogo, 68, 120);
                       drawLogo(frame, Elogo, 74, 120);
                       drawLogo(frame, Ylogo, 80, 120);
                       drawLogo(frame, Ologo, 86, 120);
                       drawLogo(frame, Nlogo, 92, 120);
                       drawLogo(frame, Slogo, 98, 120);
                       drawLogo(frame, Elogo, 104, 120);
                       drawLogo(frame, Nlogo, 110, 120);
                       drawLogo(frame, Slogo, 116, 120);
                       drawLogo(frame, Elogo, 122, 120);
                   }

                   ushort[] values = frame.rawData;

                   curr_values = new int[values.Length];

                   if (isROICMode())
                   {
                       for (int i = 0; i < curr_values.Length; i++)
                       {
                           // ROIC mode mirrors each row left to right: for width 8, i=0 (row 0,
                           // col 0) reads index 7, and i=9 (row 1, col 1) reads 8*2-2 = 14.
                           int index = width * (i / width + 1) - (i % width + 1);
                           curr_values[i] = values[index];
                       }
                   }
                   else
                   {
                       for (int i = 0; i < curr_values.Length; i++)
                       {
                           curr_values[i] = values[i];
                       }
                   }

                   byte[] frameData = new byte[curr_values.Length];
                   // The high byte of each 16-bit value is shown when high bits are requested, in
                   // ROIC mode, or when no calibration was requested (e.g. raw 0x1234 shows as
                   // 0x12); otherwise the device's own 8-bit frame data is used as is.
                   if (isShowHighBits || isROICMode() || !isRequestCal())
                   {
                       for (int i = 0; i < frameData.Length; i++)
                       {
                           frameData[i] = (byte)((curr_values[i] >> 8) & 0xff);
                       }
                   } else
                   {
                       frameData = frame.frameData;
                   }

                   // Mat rows are HEIGHT and columns WIDTH, so the data must hold at least
                   // WIDTH*HEIGHT bytes for the resolution set by setCameraInfo.
                   mat = Mat.FromPixelData(HEIGHT, WIDTH, MatType.CV_8UC1, frameData);
          

                   // The image is only drawn while streaming: the Mat is PNG-encoded and decoded
                   // into a frozen BitmapImage. saveFlag is local and false, so snapshots come
                   // only from the capture button.
                   if (isStarted)
                   {
                       BitmapImage bitmap = LoadImage(mat.ToBytes(".png"));
                       image.Source = bitmap;

                       if (saveFlag) saveImage(mat);
                   }

                   if (isDebug && frameNo % 2 == 0)
                   {
                       tb_multiplier.Text = api.GetContrast() + "";
                   }
               }));
        }

        /// <summary>
        /// Counts frames over windows of just over one second. A frame numbered 0 restarts the
        /// window; otherwise, once more than 1000 ms pass, it shows the difference, e.g. frame 100
        /// at the start and frame 112 after 1.05 s gives "FPS : 12".
        /// </summary>
        void printFramePerSec(BeyonSenseAPICLR.Frame frame)
        {
            if (frame.frameNo == 0)
            {
                startTime = System.DateTime.Now;
                framebefore = frame.frameNo;
            }
            endTime = System.DateTime.Now;
            if((endTime - startTime).TotalMilliseconds > 1000)
            {
                string fps = "FPS : " + (frame.frameNo - framebefore);
                tb_frame.Text = fps;
                startTime = System.DateTime.Now;
                framebefore = frame.frameNo;
            }
        }

        private void Btn_setting_Click(object sender, RoutedEventArgs e)
        {
            if (panel_setting.Visibility == Visibility.Visible)
            {
                toggleSettingPanel(false);
            } else
            {
                toggleSettingPanel(true);
            }
        }

        /// <summary>
        /// Shows or hides the settings panel and saves the choice so updateSettings can restore it
        /// at the next launch.
        /// </summary>
        private void toggleSettingPanel(bool flag)
        {
            if (flag)
            {
                panel_setting.Visibility = Visibility.Visible;
                Properties.Settings.Default.isSettingsExpanded = true;
                Properties.Settings.Default.Save();
            }
            else
            {
                panel_setting.Visibility = Visibility.Collapsed;
                Properties.Settings.Default.isSettingsExpanded = false;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// The button and mode-change handlers only schedule work through runTask, so device calls
        /// never block the UI thread.
        /// </summary>
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            runTask(ref startTask, task_start);
        }

        private void btn_mode_normal_Checked(object sender, RoutedEventArgs e)
        {
            runTask(ref changeModeDefaultTask, task_change_mode_default);
        }

        private void btn_mode_custom_Checked(object sender, RoutedEventArgs e)
        {
            runTask(ref changeModeCustomTask, task_change_mode_custom);
        }

        /// <summary>
        /// Styles a mode button as selected or not through its colors only; the button stays
        /// clickable either way.
        /// </summary>
        private void enableToggleButton(Button button, bool enable)
        {
            BrushConverter converter = new BrushConverter();

            if (enable)
            {
                button.Foreground = (Brush)converter.ConvertFrom("#079EC0");
                button.Background = (Brush)converter.ConvertFrom("#FFFFFF");
            }
            else
            {
                button.Foreground = (Brush)converter.ConvertFrom("#bbbbbb");
                button.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// Records the preset and restyles the two mode buttons on the UI thread. Unknown logs a
        /// failure and falls back to the default styling through a nested call, which runs inline
        /// because it is already on the dispatcher thread; any unlisted mode is treated as default.
        /// </summary>
        private void setPresetMode(BSMode mode)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
               delegate ()
               {
                   switch (mode)
                   {
                       case BSMode.BSModeUnknown:
                           AppendLog("Failed to change preset mode", TAG_FAILED);
                           setPresetMode(BSMode.BSModeDefault);
                           break;
                       case BSMode.BSModeDefault:
                       default:
                           preset_mode = BSMode.BSModeDefault;
                           enableToggleButton(btn_basic_mode_normal, true);
                           enableToggleButton(btn_basic_mode_custom, false);
                           break;
                       case BSMode.BSModeCustom:
                           preset_mode = BSMode.BSModeCustom;
                           enableToggleButton(btn_basic_mode_normal, false);
                           enableToggleButton(btn_basic_mode_custom, true);
                           break;
                   }
               }));
        }

        /// <summary>
        /// Reads connectOption on the dispatcher and returns whether it is the ROIC option; Invoke
        /// runs inline when called from the UI thread, as in FrameDelegate.
        /// </summary>
        private bool isROICMode()
        {
            bool isChecked = false;
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
               delegate ()
               {
                   if (connectOption == OPTION_CONNECTION_ROIC)
                   {
                       isChecked = true;
                   } else
                   {
                       isChecked = false;
                   }
               }));
            return isChecked;
        }

        /// <summary>
        /// Copies camera info into the UI and state on the UI thread. A 128x128 sensor sets the
        /// full-size grid; any other resolution falls back to the 8x11 grid with isPre set. It also
        /// decides through checkUpdate whether the update button is enabled.
        /// </summary>
        private void setCameraInfo(CameraInfo cameraInfo)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
               delegate ()
               {
                   preset_mode = cameraInfo.Mode;
                   setPresetMode(preset_mode);
                   tb_current_fwver.Text = cameraInfo.FWVersion;
                   tb_hwver.Text = cameraInfo.HWVersion;
                   device_udid = cameraInfo.UDID;
                   tb_udid.Text = device_udid;

                   checkUpdate(cameraInfo.FWVersion);

                   switch (cameraInfo.Resolution)
                   {
                       case BSResolution.BSResolution128x128:
                           isPre = false;
                           WIDTH = 128;
                           HEIGHT = 128;
                           tb_connected_device_type.Text = "BeyonSense 1";
                           break;
                       case BSResolution.BSResolution8x11:
                       default:
                           isPre = true;
                           WIDTH = 8;
                           HEIGHT = 11;
                           tb_connected_device_type.Text = "BeyonSense Pre";
                           break;
                   }
               }));
        }

        /// <summary>
        /// Appends a timestamped line in the given color to the console RichTextBox and writes the
        /// same text to the NLog class logger; it can be called from any thread because the work is
        /// marshalled.
        /// </summary>
        public void AppendLog(String message) { AppendLog(message, Brushes.Black); }
        public void AppendLog(String message, Object color)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
               delegate ()
               {
                   String time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                   string fullMessage = String.Format("[{0}] {1}", time, message);

                   TextRange textRange = new TextRange(console.Document.ContentEnd, console.Document.ContentEnd) { Text = fullMessage + Environment.NewLine };
                   textRange.ApplyPropertyValue(TextElement.ForegroundProperty, color);

                   log.Info(fullMessage);

                   // Scrolling home and then to the end leaves the newest line in view.
                   console.ScrollToHome();
                   console.ScrollToEnd();
               }));
        }

        /// <summary>
        /// Writes both presets' bright, dark and defective calibration arrays to files. Nothing is
        /// written unless all six arrays are non-empty; otherwise every empty one is listed in the
        /// log and a message box.
        /// </summary>
        private void task_request_calibration()
        {
            CalibrationInfo defaultCaliInfo = api.GetCalibrationInfo(BSMode.BSModeDefault);
            int[] normal_bright = defaultCaliInfo.maxData;
            int[] normal_dark = defaultCaliInfo.minData;
            int[] normal_defective = defaultCaliInfo.defectData;

            CalibrationInfo customCaliInfo = api.GetCalibrationInfo(BSMode.BSModeCustom);
            int[] custom_bright = customCaliInfo.maxData;
            int[] custom_dark = customCaliInfo.minData;
            int[] custom_defective = customCaliInfo.defectData;

            string log = "";
            if (normal_bright.Length == 0)
                log += "normal_bright is null\n";
            if (normal_dark.Length == 0)
                log += "normal_dark is null\n";
            if (normal_defective.Length == 0)
                log += "normal_defective is null\n";
            if (custom_bright.Length == 0)
                log += "custom_bright is null\n";
            if (custom_dark.Length == 0)
                log += "custom_dark is null\n";
            if (custom_defective.Length == 0)
                log += "custom_defective is null\n";

            if (log.Equals(""))
            {
                saveCalibrationFile(normal_bright, "normal_bright.bin");
                saveCalibrationFile(normal_dark, "normal_dark.bin");
                saveCalibrationFile(normal_defective, "normal_defective.bin");

                saveCalibrationFile(custom_bright, "custom_bright.bin");
                saveCalibrationFile(custom_dark, "custom_dark.bin");
                saveCalibrationFile(custom_defective, "custom_defective.bin");

                AppendLog("save calibration finished", TAG_SUCCESS);
            }
            else
            {
                AppendLog(log);
                showMessage(log);
            }
        }

        private void Btn_ota_cancel_Click(object sender, RoutedEventArgs e)
        {
            runTask(ref OTACancelTask, task_ota_cancel);
        }

        /// <summary>
        /// Closing is confirmed while an update runs, in which case the update is canceled, and
        /// blocked while calibration is active. A recording still running when the window really
        /// closes is stopped so its file is finished.
        /// </summary>
        private void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            if (isUpdating)
            {
                if (showMessage("Firmware update is in progress. Do you really want to close? Firmware update will be canceled.", "close", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    api.SoftwareUpdateCancel();
                    e.Cancel = false;
                }
                else
                {
                    e.Cancel = true;
                }
            } else
            {
                if (isCalibratingDynamicRange)
                {
                    showToast("string_close_while_calibrating");
                    e.Cancel = true;
                } else
                {
                    e.Cancel = false;
                }
            }
            if (!e.Cancel && isRecording) startRecording(false);
        }

        /// <summary>
        /// Custom close button: it applies the same checks as the Closing handler and then calls
        /// Close, which runs that handler as well.
        /// </summary>
        private void closeWindow(object sender, RoutedEventArgs e)
        {
            if (isUpdating)
            {
                if (showMessage("Firmware update is in progress. Do you really want to close? Firmware update will be canceled.", "close", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    api.SoftwareUpdateCancel();
                    this.Close();
                }
            } else
            {
                if (isCalibratingDynamicRange)
                {
                    showToast("string_close_while_calibrating");
                } else
                {
                    this.Close();
                } 
            }
        }

        private void Btn_factory_reset_Click(object sender, RoutedEventArgs e)
        {
            runTask(ref factoryTask, task_factory);
        }

        private void Btn_start_ota_Click(object sender, RoutedEventArgs e)
        {
            runTask(ref OTATask, task_ota);
        }

        /// <summary>
        /// Reads connectOption on the dispatcher; true only for the DEFAULT option, which is the
        /// one that loads calibration on connect and shows the device's 8-bit frames.
        /// </summary>
        private bool isRequestCal()
        {
            bool isChecked = false;
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
               delegate ()
               {
                   if (connectOption == OPTION_CONNECTION_DEFAULT)
                   {
                       isChecked = true;
                   }
                   else
                   {
                       isChecked = false;
                   }
               }));
            return isChecked;
        }

        /// <summary>
        /// True only when both presets' calibration data have been cached.
        /// </summary>
        private bool isCalfileExist()
        {
            if (defaultCalibrationInfo != null && customCalibrationInfo != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Dumps an int array under DeviceLog/&lt;device_udid&gt; next to the executable, replacing
        /// any earlier file. BinaryWriter stores each int as 4 little-endian bytes, so 16,384
        /// values give a 65,536-byte file.
        /// </summary>
        private void saveCalibrationFile(int[] array, string fileName)
        {
            if (array == null)
            {
                AppendLog("saveCalibrationFile : " + fileName + " array is null");
                return;
            }
            String directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceLog", device_udid);
            checkDirectory(directory);

            FileStream fs = new FileStream(Path.Combine(directory, fileName), FileMode.Create);
            BinaryWriter bw = new BinaryWriter(fs);
            for (int i = 0; i < array.Length; i++)
            {
                bw.Write(array[i]);
            }

            if (fs != null)
            {
                fs.Dispose();
                fs.Close();
                fs = null;
            }
            if (bw != null)
            {
                bw.Dispose();
                bw.Close();
                bw = null;
            }
            AppendLog("saveCalibrationFile : saved " + fileName + " / length = " + array.Length);
        }

        /// <summary>
        /// Lets the borderless window be dragged by its background.
        /// </summary>
        private void MetroWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void minimizeWindow(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }
        
        /// <summary>
        /// This function loads the image data (raw data) into a WPF image
        /// </summary>
        /// <param name="imageData">Raw image data.</param>
        /// <returns>Returns BitmapSource representing the image.</returns>
        private static BitmapImage LoadImage(byte[] imageData)
        {
            // Empty input gives null, which clears the Image control it is assigned to.
            if (imageData == null || imageData.Length == 0) return null;

            var image = new BitmapImage();
            using (var mem = new MemoryStream(imageData))
            {
                mem.Position = 0;
                image.BeginInit();
                image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                // OnLoad decodes the whole stream during EndInit, so the MemoryStream can be
                // disposed right after; Freeze then makes the bitmap read-only and usable from
                // other threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = null;
                image.StreamSource = mem;
                image.EndInit();
            }
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Applies the streaming state on the UI thread: capture, record, contrast and calibration
        /// controls follow flag, and calibration tooltips are shown only while stopped. isStarted
        /// is set before startRecording(false) runs, so that call only stops a recording actually
        /// in progress. The image is cleared in both directions.
        /// </summary>
        private void onStart(bool flag)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
               delegate ()
               {
                   isStarted = flag;
                   btnCapture.IsEnabled = flag;
                   btnRecord.IsEnabled = flag;
                   panel_auto_contrast.IsEnabled = flag;

                   ts_simple_calibration.IsEnabled = flag;
                   ToolTipService.SetIsEnabled(ts_simple_calibration, flag==false);

                   ts_advanced_calibration.IsEnabled = flag;
                   ToolTipService.SetIsEnabled(ts_advanced_calibration, flag == false);

                   if (flag)
                   {
                       btnStart.Content = "STOP";
                   }
                   else
                   {
                       btnStart.Content = "START";
                       startRecording(false);
                       this.tb_frame.Text = "";
                   }
                   image.Source = null;
               }));
        }

        /// <summary>
        /// Applies the connection state on the UI thread. Connecting enables the device controls
        /// and resets streaming to stopped. Disconnecting clears all session flags, identity fields
        /// and update progress, resets isPre, and turns both calibration toggles off. Both paths
        /// then turn the ping watchdog on or off.
        /// </summary>
        private void onConnect(bool flag)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
               delegate ()
               {
                   isConnected = flag;
                   btnStart.IsEnabled = flag;
                   btn_factory_reset.IsEnabled = flag;

                   if (flag)
                   {
                       showToast("string_device_connected");

                       panel_basic_controls.IsEnabled = true;

                       onStart(false);
                   }
                   else
                   {
                       isShowHighBits = false;

                       isConnected = false;
                       isStarted = false;
                       isPre = true;
                       isCalibratingDynamicRange = false;
                       isShowHighBits = false;
                       isUpdating = false;
                       isHoldRow = false;
                       curr_values = null;

                       tb_current_fwver.Text = "-";
                       tb_hwver.Text = "-";
                       device_udid = "-";
                       tb_udid.Text = device_udid;

                       this.tb_frame.Text = "";

                       pb_ota_update.Value = 0;
                       tb_ota_update.Text = "";
                       dialog_ota.Visibility = Visibility.Collapsed;

                       tb_connected_device_type.Text = "";
                       btn_setting.IsEnabled = true;
                       grid_basic.IsEnabled = true;

                       ts_simple_calibration.IsEnabled = false;
                       ts_advanced_calibration.IsEnabled = false;
                       btn_start_ota.IsEnabled = false;

                       ts_simple_calibration.IsOn = false;
                       ts_advanced_calibration.IsOn = false;

                       onStart(false);
                   }

                   startPing(flag);
               }));
        }

        /// <summary>
        /// The watchdog is created only when none exists, so repeated connects never stack timers;
        /// stopping discards it so the next connect builds a new one.
        /// </summary>
        private void startPing(bool flag)
        {
            if (flag)
            {
                if (pingTimer == null)
                {
                    pingTimer = new DispatcherTimer();
                    pingTimer.Tick += new EventHandler(pingToBeyonSense);
                    pingTimer.Interval = new TimeSpan(0, 0, 1);
                    pingTimer.Start();
                }
            }
            else
            {
                if (pingTimer != null)
                {
                    pingTimer.Stop();
                    pingTimer = null;
                }
            }
        }

        /// <summary>
        /// Tears the link down: it stops streaming if needed, then closes. Every Close result ends
        /// in the disconnected UI state and toast, but only a clean close shows a message box. The
        /// final setUIConnecting(true) restarts the one-second reconnect cycle, so the app keeps
        /// looking for the camera after any disconnect.
        /// </summary>
        private void closeConnection()
        {
            if (isStarted)
            {
                switch (api.Stop())
                {
                    case (int)BSResult.Succeeded:
                        updateLastPacketArrivedTime();
                        AppendLog("Successfully stopped.", TAG_SUCCESS);
                        onStart(false);
                        break;
                    case (int)BSResult.Failed:
                    default:
                        updateLastPacketArrivedTime();
                        AppendLog("Failed to stop.", TAG_SUCCESS);
                        break;
                    case (int)BSResult.Timedout:
                        AppendLog("Timeout has been occurred while stopping.", TAG_SUCCESS);
                        break;
                }
            }
            switch (api.Close())
            {
                case (int)BSResult.Succeeded:
                    updateLastPacketArrivedTime();
                    AppendLog(String.Format("Successfully disconnected from {0}.", device_udid), TAG_SUCCESS);
                    onConnect(false);
                    showToast("string_device_disconnected");
                    showMessage("Successfully disconnected.");
                    break;
                case (int)BSResult.Failed:
                default:
                    updateLastPacketArrivedTime();
                    AppendLog(String.Format("Successfully disconnected from {0}. errorcode : [{1}]", device_udid, (int)BSResult.Failed), TAG_FAILED);
                    onConnect(false);
                    showToast("string_device_disconnected");
                    break;
                case (int)BSResult.Timedout:
                    AppendLog(String.Format("Successfully disconnected from {0}. errorcode : [{1}]", device_udid, (int)BSResult.Timedout), TAG_FAILED);
                    onConnect(false);
                    showToast("string_device_disconnected");
                    break;
            }
            setUIConnecting(true);
        }

        /// <summary>
        /// Modal box shown on the UI thread; Invoke blocks the calling worker until the user
        /// answers, and No is returned if the box never sets a result.
        /// </summary>
        private MessageBoxResult showMessage(string message, string title, MessageBoxButton button)
        {
            MessageBoxResult result = MessageBoxResult.No;
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
               delegate ()
               {
                   result=MessageBox.Show(message, title, button);
               }));
            return result;
        }

        /// <summary>
        /// Same marshalling, with this window as owner so the box stays in front of it.
        /// </summary>
        private void showMessage(string message)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
               delegate ()
               {
                   MessageBox.Show(this, message);
               }));
        }

        /// <summary>
        /// The folder is created before the picker opens, and the new path is saved only if the
        /// user confirms a folder.
        /// </summary>
        private void btn_gallery_path_Click(object sender, RoutedEventArgs e)
        {
            checkDirectory(Properties.Settings.Default.galleryPath);

            VistaFolderBrowserDialog dialog = new VistaFolderBrowserDialog();
            if (dialog.ShowDialog() == true)
            {
                tb_gallery_path.Text = dialog.SelectedPath;
                Properties.Settings.Default.galleryPath = dialog.SelectedPath;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Simple calibration toggle. The first call switches to custom mode if needed, aborting on
        /// failure, starts calibration and locks the conflicting controls. The next call stops
        /// calibration, refreshes the cached calibration data, and unlocks the controls. The flag
        /// and the controls are reset even if the stop call fails.
        /// </summary>
        private void task_simple_dynamic()
        {
            if (isConnected)
            {
                if (!isCalibratingDynamicRange)
                {
                    if (preset_mode != BSMode.BSModeCustom)
                    {
                        switch (api.ChangeMode(BSMode.BSModeCustom))
                        {
                            case (int)BSResult.Succeeded:
                                updateLastPacketArrivedTime();

                                AppendLog("Changed to CUSTOM mode.", TAG_SUCCESS);
                                setPresetMode(BSMode.BSModeCustom);
                                break;
                            case (int)BSResult.Failed:
                            default:
                                updateLastPacketArrivedTime();
                                AppendLog(String.Format("Failed to change mode to CUSTOM mode. [{0}]", (int)BSResult.Failed), TAG_FAILED);
                                return;
                            case (int)BSResult.Timedout:
                                AppendLog(String.Format("Failed to change mode to CUSTOM mode. [{0}]", (int)BSResult.Timedout), TAG_FAILED);
                                return;
                        }
                    }

                    switch (api.SimpleCalibrationOn())
                    {
                        case (int)BSResult.Succeeded:
                            updateLastPacketArrivedTime();
                            AppendLog("Simple calibration in progress...", TAG_SUCCESS);
                            isCalibratingDynamicRange = true;
                            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                               delegate ()
                               {
                                   panel_basic_controls.IsEnabled = false;
                                   ts_advanced_calibration.IsEnabled = false;
                                   btn_factory_reset.IsEnabled = false;
                                   btn_start_ota.IsEnabled = false;
                               }));
                            break;
                        case (int)BSResult.Failed:
                        default:
                            updateLastPacketArrivedTime();
                            AppendLog(String.Format("Failed to start simple calibration. [{0}]", BSResult.Failed), TAG_FAILED);
                            break;
                        case (int)BSResult.Timedout:
                            AppendLog(String.Format("Failed to start simple calibration. [{0}]", BSResult.Timedout), TAG_FAILED);
                            break;
                    }
                }
                else
                {
                    Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                       delegate ()
                       {
                           panel_setting.IsEnabled = false;
                           pr_calibration_simple.Visibility = Visibility.Visible;
                       }));
                    AppendLog("Please wait for a few seconds until the new calibration is applied.");
                    switch (api.SimpleCalibrationOff())
                    {
                        case (int)BSResult.Succeeded:
                            updateLastPacketArrivedTime();
                            AppendLog("Simple calibration is completed.", TAG_SUCCESS);
                            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                               delegate ()
                               {
                                   defaultCalibrationInfo = api.GetCalibrationInfo(BSMode.BSModeDefault);
                                   customCalibrationInfo = api.GetCalibrationInfo(BSMode.BSModeCustom);
                               }));
                            break;
                        case (int)BSResult.Failed:
                        default:
                            updateLastPacketArrivedTime();
                            AppendLog(String.Format("Failed to stop simple calibration. [{0}]", BSResult.Failed), TAG_FAILED);
                            break;
                        case (int)BSResult.Timedout:
                            AppendLog(String.Format("Failed to stop simple calibration. [{0}]", BSResult.Timedout), TAG_FAILED);
                            break;
                    }
                    isCalibratingDynamicRange = false;
                    Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                       delegate ()
                       {
                           panel_setting.IsEnabled = true;
                           panel_basic_controls.IsEnabled = true;
                           ts_advanced_calibration.IsEnabled = true;
                           btn_factory_reset.IsEnabled = true;
                           pr_calibration_simple.Visibility = Visibility.Hidden;

                           // The update button comes back only if checkUpdate found newer
                           // firmware, since calibration disabled it whatever its earlier state.
                           if (isUpdateAvailable) btn_start_ota.IsEnabled = true;
                       }));
                }
            }
        }

        /// <summary>
        /// Same two-phase toggle as task_simple_dynamic using the advanced calibration calls; each
        /// mode disables the other's toggle while running.
        /// </summary>
        private void task_advanced_dynamic()
        {
            if (isConnected)
            {
                if (!isCalibratingDynamicRange)
                {
                    if (preset_mode != BSMode.BSModeCustom)
                    {
                        switch (api.ChangeMode(BSMode.BSModeCustom))
                        {
                            case (int)BSResult.Succeeded:
                                updateLastPacketArrivedTime();

                                AppendLog("Changed to CUSTOM mode.", TAG_SUCCESS);
                                setPresetMode(BSMode.BSModeCustom);
                                break;
                            case (int)BSResult.Failed:
                            default:
                                updateLastPacketArrivedTime();
                                AppendLog(String.Format("Failed to change mode to CUSTOM mode. [{0}]", (int)BSResult.Failed), TAG_FAILED);
                                return;
                            case (int)BSResult.Timedout:
                                AppendLog(String.Format("Failed to change mode to CUSTOM mode. [{0}]", (int)BSResult.Timedout), TAG_FAILED);
                                return;
                        }
                    }

                    switch (api.AdvancedCalibrationOn())
                    {
                        case (int)BSResult.Succeeded:
                            updateLastPacketArrivedTime();
                            AppendLog("Advanced calibration in progress...", TAG_SUCCESS);
                            isCalibratingDynamicRange = true;
                            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                               delegate ()
                               {
                                   panel_basic_controls.IsEnabled = false;
                                   ts_simple_calibration.IsEnabled = false;
                                   btn_factory_reset.IsEnabled = false;
                                   btn_start_ota.IsEnabled = false;
                               }));
                            break;
                        case (int)BSResult.Failed:
                        default:
                            updateLastPacketArrivedTime();
                            AppendLog(String.Format("Failed to start advanced calibration. [{0}]", BSResult.Failed), TAG_FAILED);
                            break;
                        case (int)BSResult.Timedout:
                            AppendLog(String.Format("Failed to start advanced calibration. [{0}]", BSResult.Timedout), TAG_FAILED);
                            break;
                    }
                    
                }
                else
                {
                    Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                       delegate ()
                       {
                           panel_setting.IsEnabled = false;
                           pr_calibration_advanced.Visibility = Visibility.Visible;
                       }));
                    AppendLog("Please wait for a few seconds until the new calibration is applied.");
                    switch (api.AdvancedCalibrationOff())
                    {
                        case (int)BSResult.Succeeded:
                            updateLastPacketArrivedTime();
                            AppendLog("Advanced calibration is completed.", TAG_SUCCESS);
                            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                               delegate ()
                               {
                                   defaultCalibrationInfo = api.GetCalibrationInfo(BSMode.BSModeDefault);
                                   customCalibrationInfo = api.GetCalibrationInfo(BSMode.BSModeCustom);
                               }));
                            break;
                        case (int)BSResult.Failed:
                        default:
                            updateLastPacketArrivedTime();
                            AppendLog(String.Format("Failed to stop advanced calibration. [{0}]", BSResult.Failed), TAG_FAILED);
                            break;
                        case (int)BSResult.Timedout:
                            AppendLog(String.Format("Failed to stop advanced calibration. [{0}]", BSResult.Timedout), TAG_FAILED);
                            break;
                    }
                    isCalibratingDynamicRange = false;
                    Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                       delegate ()
                       {
                           panel_setting.IsEnabled = true;
                           panel_basic_controls.IsEnabled = true;
                           ts_simple_calibration.IsEnabled = true;
                           btn_factory_reset.IsEnabled = true;
                           pr_calibration_advanced.Visibility = Visibility.Hidden;

                           if (isUpdateAvailable) btn_start_ota.IsEnabled = true;
                       }));
                }
            }
        }

        /// <summary>
        /// Watchdog tick on the UI thread, once a second. It pings only after more than timeout
        /// seconds without traffic, and each ping can block the UI for up to 1000 ms. Three
        /// consecutive failed pings close the connection. For example, if frames stop at t=0, pings
        /// at about t=4, 5 and 6 that all fail close it on the third.
        /// </summary>
        private void pingToBeyonSense(object sender, EventArgs eventArgs)
        {
            if (DateTime.Now.Subtract(lastPacketArrivedTime).TotalSeconds > timeout)
            {
                try
                {
                    Ping pingSender = new Ping();
                    PingReply reply = pingSender.Send(IPAddress, 1000);

                    if (reply != null)
                    {
                        if (reply.Status == IPStatus.Success)
                        {
                            if (pingFailCount > 0) pingFailCount = 0;
                        }
                        else
                        {
                            pingFailCount++;
                            AppendLog(String.Format("ping failed {0} times", pingFailCount), TAG_FAILED);

                            if (pingFailCount >= 3)
                            {
                                pingFailCount = 0;
                                // isStarted is cleared first so closeConnection goes straight to
                                // Close without sending a stop request to the unreachable camera.
                                isStarted = false;
                                closeConnection();
                            }
                        }
                    }
                    else
                    {
                        AppendLog("ping reply is null");
                    }
                }
                catch (Exception)
                {
                    // Any exception from the ping (for example an unresolvable address) closes the
                    // connection at once, without counting failures.
                    closeConnection();
                }
            }
        }

        /// <summary>
        /// Pre-connect check: true only for a successful ping within 1000 ms; any exception counts
        /// as unreachable.
        /// </summary>
        private static bool isWIFIConnectedToBeyonSense()
        {
            try
            {
                Ping pingSender = new Ping();
                PingReply reply = pingSender.Send(IPAddress, 1000);
                if (reply.Status == IPStatus.Success)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        private void updateLastPacketArrivedTime()
        {
            lastPacketArrivedTime = DateTime.Now;
        }

        /// <summary>
        /// CreateDirectory also creates any missing parent folders.
        /// </summary>
        private void checkDirectory(string directory)
        {
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Compares dotted versions numerically, e.g. "1.0.9" is below "1.0.11" because 9 &lt; 11,
        /// which means an update is needed. Equal or higher versions only log. A string that is not
        /// 2 to 4 numeric parts makes the Version constructor throw.
        /// </summary>
        private bool isForceUpdateNeeded(string fwver)
        {
            Version curr = new Version(fwver);
            Version force = new Version(force_update_ver);
            int result = curr.CompareTo(force);
            if (result > 0)
            {
                AppendLog("firmware version is higher than latest version");
                return false;
            }
            else if (result < 0)
            {
                AppendLog("force firmware update needed", Brushes.Red);
                return true;
            }
            else
            {
                AppendLog("firmware is up-to-date");
                return false;
            }
        }

        /// <summary>
        /// Reset sets the contrast to 1.0 and disables its own button unless auto contrast is on;
        /// turning auto contrast on re-enables it.
        /// </summary>
        bool isAutoContrast = false;
        private void reset_contrast_Click(object sender, RoutedEventArgs e)
        {
            if (api != null)
            {
                api.SetContrast(1.0f);

                if (!isAutoContrast)
                    btn_contrast_reset.IsEnabled = false;
            }
        }

        private void ts_auto_contrast_Toggled(object sender, RoutedEventArgs e)
        {
            if (api != null)
            {
                if (ts_auto_contrast.IsOn)
                {
                    api.SetAutoContrast(true);
                    isAutoContrast = true;
                    btn_contrast_reset.IsEnabled = true;
                }
                else
                {
                    api.SetAutoContrast(false);
                    isAutoContrast = false;
                }
            }
        }

        private void ts_simple_calibration_Toggled(object sender, RoutedEventArgs e)
        {
            runTask(ref simpleDynamicTask, task_simple_dynamic);
        }

        private void ts_advanced_calibration_Toggled(object sender, RoutedEventArgs e)
        {
            runTask(ref advancedDynamicTask, task_advanced_dynamic);
        }

        /// <summary>
        /// Shows the force-update dialog modally on the UI thread; if it returns true, the update
        /// starts without the usual confirmation.
        /// </summary>
        private void showForceUpdateDialog(string fwver)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
               delegate ()
               {
                   DialogOK dialog = new DialogOK(fwver);
                   bool? result = dialog.ShowDialog();
                   if (result.Value)
                   {
                       runTask(ref ForceUpdateTask, task_force_update);
                   }
               }));
        }

        /// <summary>
        /// Compares only the second and third version parts: "1.0.9" becomes 0.9 and a latest of
        /// "1.0.11" becomes 0.11, so an update is offered. The first part is ignored, and fewer
        /// than three parts throws. It runs inside setCameraInfo's dispatcher call, so it can touch
        /// the button directly.
        /// </summary>
        private bool checkUpdate(string fwver)
        {
            string[] curr_fwver = fwver.Split('.');
            Version curr = new Version(String.Format("{0}.{1}", curr_fwver[1], curr_fwver[2]));
            string[] latest_fwver = Properties.Settings.Default.latestFWVersion.Split('.');
            Version latest = new Version(String.Format("{0}.{1}", latest_fwver[1], latest_fwver[2]));
            int result = curr.CompareTo(latest);
            if(result > 0)
            {
                btn_start_ota.IsEnabled = false;
                isUpdateAvailable = false;
                return false;
            }
            else if (result < 0)
            {
                btn_start_ota.IsEnabled = true;
                isUpdateAvailable = true;
                AppendLog(String.Format("A new BeyonSense device firmware is now available.\n(Current version {0}->New version {1})\n\nYou can update the BeyonSense device firmware in the \"Settings\"-> \"DEVICE\"-> \"FW Update\".",
                fwver, Properties.Settings.Default.latestFWVersion));
                return true;
            }
            else
            {
                btn_start_ota.IsEnabled = false;
                isUpdateAvailable = false;
                return false;
            }
        }

        /// <summary>
        /// Returns 0 for empty or unparseable text; parsing follows the current culture's number
        /// format.
        /// </summary>
        private double getTextBoxValue(TextBox textBox)
        {
            double ret = 0;
            if (textBox.Text != null && !textBox.Text.Equals(""))
            {
                try
                {
                    ret = Double.Parse(textBox.Text);
                }
                catch (Exception)
                {
                    // pass
                }
            }
            return ret;
        }

        /// <summary>
        /// Looks the text up by resource key in the window's resources, merged language
        /// dictionaries included, and restarts the 2-second timer so each new toast gets its full
        /// time.
        /// </summary>
        private void showToast(string resourceID)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
               delegate ()
               {
                   toast_content.Text = Resources[resourceID] as string;
                   toast.Visibility = Visibility.Visible;

                   if (toastTimer == null)
                   {
                       toastTimer = new DispatcherTimer();
                       toastTimer.Tick += new EventHandler(toastTimer_Tick);
                       toastTimer.Interval = new TimeSpan(0, 0, 2);
                   }
                   toastTimer.Stop();
                   toastTimer.Start();
               }));
        }

        private void toastTimer_Tick(object sender, EventArgs e)
        {
            toastTimer.Stop();
            toast.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Stamps a mask at column x, row y of the row-major frame, setting hit cells to full
        /// 16-bit and 8-bit values. For width 128, x=68, y=120, the base is 15,428 and cell (6,4)
        /// lands at 15,428 + 772 = 16,200. Indexes are not range-checked, so the caller must keep
        /// the glyph inside the frame.
        /// </summary>
        private void drawLogo(BeyonSenseAPICLR.Frame frame, bool[,] logo, int x, int y)
        {
            int baseIndex = frame.width * y + x;

            int width = frame.width;

            for (int i = 0; i < logo.GetLength(0); i++)
            {
                for (int j = 0; j < logo.GetLength(1); j++)
                {
                    if (logo[i, j])
                    {
                        int index = baseIndex + (i * width + j);
                        frame.rawData[index] = 0xffff;
                        frame.frameData[index] = 0xff;
                    }
                }
            }
        }

        /// <summary>
        /// A new attempt is scheduled only when no connect result is being handled; runTask also
        /// ignores ticks while the previous attempt's task is still running.
        /// </summary>
        private void connectTimer_Tick(object sender, EventArgs e)
        {
            if(!isTryingConnecting) runTask(ref connectTask, task_connect);
        }

        private void connectingTimer_Tick(object sender, EventArgs e)
        {
           // Connecting..
           // Connecting...
           // Connecting....

            if (tb_connecting.Text.Contains("..."))
            {
                // Replace removes every dot in the label, so the label text must contain no dots
                // other than the animated ones.
                tb_connecting.Text = tb_connecting.Text.Replace(".", "");
            } else
            {
                tb_connecting.Text += ".";
            }
        }

        /// <summary>
        /// The null checks skip Checked events raised while InitializeComponent is still creating
        /// later elements. The multipliers 1, 2 and 4 give output widths of 128, 256 and 512.
        /// </summary>
        private void rb_resolution_128_Checked(object sender, RoutedEventArgs e)
        {
            if (border_resolution_128 != null && border_resolution_256 != null && border_resolution_512 != null)
            {
                BrushConverter converter = new BrushConverter();

                border_resolution_128.Background = (Brush)converter.ConvertFrom("#00BEEB");
                border_resolution_256.Background = (Brush)converter.ConvertFrom("#CFCFCF");
                border_resolution_512.Background = (Brush)converter.ConvertFrom("#CFCFCF");

                Properties.Settings.Default.resolutionMultiplier = 1;
                Properties.Settings.Default.Save();
            }
        }

        private void rb_resolution_256_Checked(object sender, RoutedEventArgs e)
        {
            if (border_resolution_128 != null && border_resolution_256 != null && border_resolution_512 != null)
            {
                BrushConverter converter = new BrushConverter();

                border_resolution_128.Background = (Brush)converter.ConvertFrom("#CFCFCF");
                border_resolution_256.Background = (Brush)converter.ConvertFrom("#00BEEB");
                border_resolution_512.Background = (Brush)converter.ConvertFrom("#CFCFCF");

                Properties.Settings.Default.resolutionMultiplier = 2;
                Properties.Settings.Default.Save();
            }
        }

        private void rb_resolution_512_Checked(object sender, RoutedEventArgs e)
        {
            if (border_resolution_128 != null && border_resolution_256 != null && border_resolution_512 != null)
            {
                BrushConverter converter = new BrushConverter();

                border_resolution_128.Background = (Brush)converter.ConvertFrom("#CFCFCF");
                border_resolution_256.Background = (Brush)converter.ConvertFrom("#CFCFCF");
                border_resolution_512.Background = (Brush)converter.ConvertFrom("#00BEEB");

                Properties.Settings.Default.resolutionMultiplier = 4;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Stores the snapshot extension, which also selects the encoder Cv2.ImWrite uses in
        /// saveImage.
        /// </summary>
        private void rb_type_jpg_Checked(object sender, RoutedEventArgs e)
        {
            if (rb_type_jpg != null && rb_type_png != null)
            {
                BrushConverter converter = new BrushConverter();

                border_type_jpg.Background = (Brush)converter.ConvertFrom("#00BEEB");
                border_type_png.Background = (Brush)converter.ConvertFrom("#CFCFCF");

                Properties.Settings.Default.extension = "jpg";
                Properties.Settings.Default.Save();
            }
        }

        private void rb_type_png_Checked(object sender, RoutedEventArgs e)
        {
            if (rb_type_jpg != null && rb_type_png != null)
            {
                BrushConverter converter = new BrushConverter();

                border_type_jpg.Background = (Brush)converter.ConvertFrom("#CFCFCF");
                border_type_png.Background = (Brush)converter.ConvertFrom("#00BEEB");

                Properties.Settings.Default.extension = "png";
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Restores the UI from saved settings. Checking a radio button runs its handler, which
        /// saves the setting again, so a stored multiplier of 3 or any other unlisted value is
        /// rewritten as 1, and an unknown extension becomes "jpg".
        /// </summary>
        private void updateSettings()
        {
            if (Properties.Settings.Default.isSettingsExpanded)
            {
                toggleSettingPanel(true);
                btn_setting.IsChecked = true;
            } else
            {
                toggleSettingPanel(false);
                btn_setting.IsChecked = false;
            }

            tb_latest_fwver.Text = Properties.Settings.Default.latestFWVersion;
            tb_gallery_path.Text = Properties.Settings.Default.galleryPath;

            switch (Properties.Settings.Default.resolutionMultiplier)
            {
                case 1:
                case 3:
                default:
                    rb_resolution_128.IsChecked = true;
                    break;
                case 2:
                    rb_resolution_256.IsChecked = true;
                    break;
                case 4:
                    rb_resolution_512.IsChecked = true;
                    break;
            }

            switch (Properties.Settings.Default.extension)
            {
                case "jpg":
                default:
                    rb_type_jpg.IsChecked = true;
                    break;
                case "png":
                    rb_type_png.IsChecked = true;
                    break;
            }
        }
    }
    
}
