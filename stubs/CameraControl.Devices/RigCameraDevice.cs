// Stand-in for the camera library (CameraControl.Devices.Others): a camera of the rig. Its shots
// are pictures drawn here; its memory card is the rig folder named after its serial.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CameraControl.Devices.Classes;
using CameraRig;

namespace CameraControl.Devices.Others
{
    public class RigCameraDevice : ICameraDevice
    {
        private readonly RigCamera _rig;
        private readonly bool _webcam;
        private bool _captureInSdRam = true;
        private bool _liveView;
        private int _number, _frame;
        // Keyed by the handle object itself, and weakly: a released handle is not kept alive.
        private readonly ConditionalWeakTable<object, object> _released = new ConditionalWeakTable<object, object>();

        internal RigCameraDevice(RigCamera rig)
        {
            _rig = rig;
            _webcam = rig.Has("webcam");
            IsConnected = true;
            if (_webcam) return;
            Mode = new PropertyValue("Mode", "M", "P", "A", "S", "M");
            IsoNumber = new PropertyValue("ISO", "100", "100", "200", "400", "800", "1600", "3200");
            ShutterSpeed = new PropertyValue("Shutter speed", "1/125", "1/30", "1/60", "1/125", "1/250", "1/500");
            FNumber = new PropertyValue("F number", "5.6", "2.8", "4.0", "5.6", "8.0", "11");
            WhiteBalance = new PropertyValue("White balance", "Auto", "Auto", "Daylight", "Cloudy", "Tungsten");
            ExposureCompensation = new PropertyValue("Exposure compensation", "0.0", "-1.0", "-0.3", "0.0", "+0.3", "+1.0");
            CompressionSetting = new PropertyValue("Compression", "JPEG Fine", "JPEG Basic", "JPEG Normal", "JPEG Fine", "RAW + JPEG");
            AdvancedProperties.Add(new PropertyValue("Focus mode", "AF-S", "AF-S", "AF-C", "MF"));
            AdvancedProperties.Add(new PropertyValue("Metering", "Matrix", "Matrix", "Center", "Spot"));
        }

        public string DeviceName { get { return _rig.Model; } }
        public string SerialNumber { get { return _rig.Serial; } }
        public string Manufacturer { get { return _rig.Model.Split(' ')[0]; } }
        public bool IsConnected { get; private set; }

        public bool CaptureInSdRam
        {
            get { return _captureInSdRam; }
            set
            {
                if (_webcam) throw new NotSupportedException("A webcam has no memory card");
                _captureInSdRam = value;
            }
        }

        public PropertyValue Mode { get; }
        public PropertyValue IsoNumber { get; }
        public PropertyValue ShutterSpeed { get; }
        public PropertyValue FNumber { get; }
        public PropertyValue WhiteBalance { get; }
        public PropertyValue ExposureCompensation { get; }
        public PropertyValue CompressionSetting { get; }
        public List<PropertyValue> AdvancedProperties { get; } = new List<PropertyValue>();

        public event PhotoCapturedEventHandler PhotoCaptured;

        public void CapturePhoto() { Shoot(); }

        /// <summary>
        /// This does the same as CapturePhoto; in the camera library, CapturePhotoNoAf shoots
        /// without focusing first.
        /// </summary>
        public void CapturePhotoNoAf() { Shoot(); }

        /// <summary>
        /// Takes a picture, with its RAW file first when the compression holds RAW, and raises
        /// PhotoCaptured for each file (unless the rig says noevent; shoterror then throws).
        /// </summary>
        private void Shoot()
        {
            CheckConnected();
            _number = Math.Max(_number, LastNumberOnCard()) + 1;
            string name = "DSC_" + _number.ToString("0000");
            var files = new List<KeyValuePair<string, byte[]>>();
            using (Bitmap picture = Draw(_number))
            {
                if (CompressionSetting != null && CompressionSetting.Value.Contains("RAW"))
                    files.Add(new KeyValuePair<string, byte[]>(name + RawExtension(), Pixels(picture)));
                files.Add(new KeyValuePair<string, byte[]>(name + ".JPG", Jpeg(picture)));
            }
            foreach (var file in files)
            {
                object handle = file.Value;
                if (!_captureInSdRam)
                {
                    string folder = Path.Combine(_rig.Card, "DCIM", "100CAMERA");
                    Directory.CreateDirectory(folder);
                    handle = Path.Combine(folder, file.Key);
                    File.WriteAllBytes((string)handle, file.Value);
                }
                if (!_rig.Has("noevent"))
                    PhotoCaptured?.Invoke(this, new PhotoCapturedEventArgs { CameraDevice = this, FileName = file.Key, Handle = handle });
            }
            if (_rig.Has("shoterror")) throw new InvalidOperationException("The camera reported an error after the shot");
        }

        private int LastNumberOnCard()
        {
            if (!Directory.Exists(_rig.Card)) return 0;
            return Directory.GetFiles(_rig.Card, "DSC_*", SearchOption.AllDirectories)
                .Select(f => Regex.Match(Path.GetFileName(f), @"^DSC_(\d+)\."))
                .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value))
                .DefaultIfEmpty(0).Max();
        }

        private string RawExtension()
        {
            switch (Manufacturer)
            {
                case "Nikon": return ".NEF";
                case "Canon": return ".CR2";
                case "Fujifilm": return ".RAF";
                case "Sony": return ".ARW";
                default: return ".RAW";
            }
        }

        /// <summary>
        /// This only checks the state and moves no lens, unlike the camera library, where AutoFocus
        /// makes the camera focus.
        /// </summary>
        public void AutoFocus()
        {
            CheckConnected();
            if (_webcam) throw new NotSupportedException("A webcam has no autofocus");
        }

        public void TransferFile(object handle, string path)
        {
            CheckConnected();
            if (_released.TryGetValue(handle, out _)) throw new InvalidOperationException("The handle was released");
            if (handle is byte[] data) File.WriteAllBytes(path, data);
            else File.Copy((string)handle, path, true);
        }

        /// <summary>Lets the handle go: it can no longer be transferred.</summary>
        public void ReleaseResurce(object handle) { _released.GetValue(handle, h => null); }

        public void StartLiveView() { CheckConnected(); _liveView = true; }

        public void StopLiveView() { CheckConnected(); _liveView = false; }

        public LiveViewData GetLiveViewImage()
        {
            CheckConnected();
            if (!_liveView) throw new InvalidOperationException("Live view is not running");
            using (Bitmap frame = Draw(++_frame))
                return new LiveViewData { ImageData = Jpeg(frame), ImageDataPosition = 0 };
        }

        public void Close() { IsConnected = false; _liveView = false; }

        private void CheckConnected()
        {
            if (!IsConnected) throw new InvalidOperationException("The camera is closed");
        }

        /// <summary>A 320×240 picture that changes with the number.</summary>
        private static Bitmap Draw(int number)
        {
            var picture = new Bitmap(320, 240, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(picture))
            {
                g.Clear(Color.FromArgb(40 + number * 37 % 180, 90, 140));
                g.FillEllipse(Brushes.Gold, 40 + number * 23 % 160, 60, 120, 120);
            }
            return picture;
        }

        private static byte[] Jpeg(Bitmap picture)
        {
            using (var ms = new MemoryStream())
            {
                picture.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        /// <summary>The RAW file: the picture's pixels, uncompressed.</summary>
        private static byte[] Pixels(Bitmap picture)
        {
            var rect = new Rectangle(0, 0, picture.Width, picture.Height);
            BitmapData data = picture.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            var bytes = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            picture.UnlockBits(data);
            return bytes;
        }
    }

    /// <summary>A Canon: a rig camera with its reference in the EDSDK stand-in.</summary>
    public class CanonSDKBase : RigCameraDevice
    {
        public EosCamera Camera;

        internal CanonSDKBase(RigCamera rig, int index) : base(rig)
        {
            Camera = new EosCamera(index);
        }
    }

    public class EosCamera
    {
        [DllImport("EDSDK.dll")] private static extern uint EdsGetCameraList(out IntPtr list);
        [DllImport("EDSDK.dll")] private static extern uint EdsGetChildAtIndex(IntPtr list, int index, out IntPtr child);
        [DllImport("EDSDK.dll")] private static extern uint EdsRelease(IntPtr reference);

        private readonly int _index;
        private IntPtr _handle;

        internal EosCamera(int index) { _index = index; }

        /// <summary>The camera's EDSDK reference, asked for on first use.</summary>
        public IntPtr Handle
        {
            get
            {
                if (_handle == IntPtr.Zero && EdsGetCameraList(out IntPtr list) == 0)
                {
                    EdsGetChildAtIndex(list, _index, out _handle);
                    EdsRelease(list);
                }
                return _handle;
            }
        }
    }
}
