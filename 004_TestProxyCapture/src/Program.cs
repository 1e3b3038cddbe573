/*
 * Connects through CameraDeviceManager, picks the first connected device that does not look
 * virtual, and prints its properties. It then runs three capture attempts (CaptureInSdRam false,
 * CaptureInSdRam true, and CapturePhotoNoAf) and reports whether the PhotoCaptured event arrived
 * within a timeout. Main and OnPhotoCaptured share state only through the static _eventFired and
 * _eventFile fields: Main clears the flag before each capture and polls it, and the handler sets
 * it. Each wait loop calls DoEvents so queued Windows Forms messages are processed while Main
 * spins. When the event carries a handle, the handler copies the file to the temp folder and then
 * releases the handle.
 */
using System;
using System.IO;
using System.Threading;
using CameraControl.Devices;
using CameraControl.Devices.Classes;
using log4net.Config;

namespace TestProxyCapture
{
    class Program
    {
        private static CameraDeviceManager _manager;
        private static ICameraDevice _camera;
        /// <summary>
        /// Set to true by OnPhotoCaptured and reset to false by Main before each capture; every
        /// wait loop breaks as soon as it becomes true.
        /// </summary>
        private static bool _eventFired = false;
        /// <summary>
        /// Holds the FileName of the most recent event, or "unknown" when it was null; it keeps its
        /// old value between tests, but Main prints it only when the flag was set in the current
        /// test.
        /// </summary>
        private static string _eventFile = "";

        /// <summary>
        /// Main runs in a single-threaded apartment, which the Windows Forms message pumping
        /// through DoEvents below expects.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Loads log4net settings from the application config file, so the camera library's
            // logging is active during the run.
            XmlConfigurator.Configure();
            Console.WriteLine("=== TestProxyCapture - Fuji X-H2S Debug ===");

            _manager = new CameraDeviceManager(null);
            Console.WriteLine("Connecting...");
            // A connection failure is only printed; the device-count wait below decides whether
            // the run continues.
            try
            {
                _manager.ConnectToCamera();
            }
            catch (Exception ex)
            {
                Console.WriteLine("ConnectError: " + ex.Message);
            }

            // Waits up to 100 passes of 50 ms each, so about 5 seconds plus DoEvents time, for at
            // least one device to appear.
            int retry = 0;
            while (_manager.ConnectedDevices.Count == 0 && retry < 100)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(50);
                retry++;
            }

            if (_manager.ConnectedDevices.Count == 0)
            {
                Console.WriteLine("No camera found.");
                return;
            }

            Console.WriteLine("Found " + _manager.ConnectedDevices.Count + " device(s):");
            ICameraDevice realCamera = null;
            foreach (var d in _manager.ConnectedDevices)
            {
                // Null names and serials become empty strings, so Contains cannot throw, and
                // lowercasing makes the checks case-insensitive.
                string n = (d.DeviceName ?? "").ToLower();
                string sn = (d.SerialNumber ?? "").ToLower();
                // A device is treated as virtual when its name contains "virtual" or "webcam", or
                // its serial contains "device:sw:" or a "{". For example, a serial beginning with
                // "{" is listed as SKIP. Only the first non-virtual device is kept, though all
                // devices are listed.
                bool isV = n.Contains("virtual") || n.Contains("webcam") || sn.Contains("device:sw:") || sn.Contains("{");
                Console.WriteLine("  [" + (isV ? "SKIP" : "OK") + "] " + d.DeviceName + " (SN: " + d.SerialNumber + ")");
                if (!isV && realCamera == null)
                    realCamera = d;
            }

            if (realCamera == null)
            {
                Console.WriteLine("No physical camera found (only virtual devices).");
                return;
            }

            _camera = realCamera;
            Console.WriteLine("\nSelected: " + _camera.DeviceName);
            Console.WriteLine("IsConnected: " + _camera.IsConnected);
            Console.WriteLine("SerialNumber: " + _camera.SerialNumber);

            // The handler is subscribed before any capture, so it is already in place when the
            // first photo arrives.
            _camera.PhotoCaptured += OnPhotoCaptured;

            // Добавим диагностику
            Console.WriteLine("\n--- Camera Properties ---");
            // Each property read has its own try block, so one failing getter does not stop the
            // remaining diagnostics.
            try
            {
                Console.WriteLine("CaptureInSdRam: " + _camera.CaptureInSdRam);
            }
            catch (Exception ex) { Console.WriteLine("CaptureInSdRam: ERROR " + ex.Message); }

            try
            {
                if (_camera.AdvancedProperties != null)
                {
                    Console.WriteLine("AdvancedProperties count: " + _camera.AdvancedProperties.Count);
                    foreach (var p in _camera.AdvancedProperties)
                    {
                        Console.WriteLine("  Prop: " + p.Name + " = " + p.Value);
                    }
                }
            }
            catch (Exception ex) { Console.WriteLine("AdvancedProperties: " + ex.Message); }

            // Пробуем установить CaptureInSdRam = false перед съёмкой
            Console.WriteLine("\n--- Test 1: CaptureInSdRam = false ---");
            try
            {
                // A failure here is only logged, and the capture below is still attempted with
                // whatever setting the camera has.
                _camera.CaptureInSdRam = false;
                Console.WriteLine("Set CaptureInSdRam = false OK");
            }
            catch (Exception ex) { Console.WriteLine("CaptureInSdRam=false ERROR: " + ex.Message); }

            Console.WriteLine("Capturing (SdRam=false)...");
            // The flag is cleared right before the capture, so an event from an earlier step
            // cannot count for this test.
            _eventFired = false;
            try
            {
                _camera.CapturePhoto();
                Console.WriteLine("CapturePhoto() returned OK");
            }
            catch (Exception ex)
            {
                Console.WriteLine("CapturePhoto ERROR: " + ex.Message);
            }

            // Polls for up to 10 seconds at 50 ms steps. DoEvents runs on every pass so pending
            // events can be handled, and the loop exits on the first pass that sees the flag set.
            var start = DateTime.Now;
            while ((DateTime.Now - start).TotalSeconds < 10)
            {
                System.Windows.Forms.Application.DoEvents();
                if (_eventFired) break;
                Thread.Sleep(50);
            }
            Console.WriteLine("Event fired (SdRam=false): " + _eventFired);
            if (_eventFired) Console.WriteLine("File: " + _eventFile);

            // Тест 2: CaptureInSdRam = true
            Console.WriteLine("\n--- Test 2: CaptureInSdRam = true ---");
            try
            {
                _camera.CaptureInSdRam = true;
                Console.WriteLine("Set CaptureInSdRam = true OK");
            }
            catch (Exception ex) { Console.WriteLine("CaptureInSdRam=true ERROR: " + ex.Message); }

            // A one-second pause separates the previous capture from this one.
            Thread.Sleep(1000);
            Console.WriteLine("Capturing (SdRam=true)...");
            _eventFired = false;
            try
            {
                _camera.CapturePhoto();
                Console.WriteLine("CapturePhoto() returned OK");
            }
            catch (Exception ex)
            {
                Console.WriteLine("CapturePhoto ERROR: " + ex.Message);
            }

            start = DateTime.Now;
            // This wait allows 15 seconds, where Test 1 allowed 10.
            while ((DateTime.Now - start).TotalSeconds < 15)
            {
                System.Windows.Forms.Application.DoEvents();
                if (_eventFired) break;
                Thread.Sleep(50);
            }
            Console.WriteLine("Event fired (SdRam=true): " + _eventFired);
            if (_eventFired) Console.WriteLine("File: " + _eventFile);

            // Тест 3: съёмка без автофокуса (CapturePhotoNoAf)
            Console.WriteLine("\n--- Test 3: CapturePhotoNoAf ---");
            Thread.Sleep(1000);
            _eventFired = false;
            try
            {
                // The same reset-capture-poll sequence as above, this time without autofocus, with
                // a 15 second window.
                _camera.CapturePhotoNoAf();
                Console.WriteLine("CapturePhotoNoAf() returned OK");
            }
            catch (Exception ex)
            {
                Console.WriteLine("CapturePhotoNoAf ERROR: " + ex.Message);
            }

            start = DateTime.Now;
            while ((DateTime.Now - start).TotalSeconds < 15)
            {
                System.Windows.Forms.Application.DoEvents();
                if (_eventFired) break;
                Thread.Sleep(50);
            }
            Console.WriteLine("Event fired (NoAf): " + _eventFired);
            if (_eventFired) Console.WriteLine("File: " + _eventFile);

            Console.WriteLine("\n--- Test 4: Extra Diagnostics ---");

            Console.WriteLine("\n--- Test 5: Camera Capabilities ---");
            // The bare catches skip a failing getter silently, so its line simply does not appear.
            try { Console.WriteLine("DeviceName: " + _camera.DeviceName); } catch { }
            try { Console.WriteLine("Manufacturer: " + _camera.Manufacturer); } catch { }
            try
            {
                // A null Mode prints "null", and the list of available values is printed only when
                // both the property and its Values are non-null.
                var mode = _camera.Mode;
                Console.WriteLine("Mode: " + (mode != null ? mode.Value : "null"));
                if (mode != null && mode.Values != null)
                {
                    Console.Write("  Available modes: ");
                    foreach (var v in mode.Values)
                        Console.Write(v + ", ");
                    Console.WriteLine();
                }
            }
            catch (Exception ex) { Console.WriteLine("Mode: " + ex.Message); }
            try
            {
                var iso = _camera.IsoNumber;
                Console.WriteLine("ISO: " + (iso != null ? iso.Value : "null"));
            }
            catch (Exception ex) { Console.WriteLine("ISO: " + ex.Message); }
            try
            {
                var ss = _camera.ShutterSpeed;
                Console.WriteLine("ShutterSpeed: " + (ss != null ? ss.Value : "null"));
            }
            catch (Exception ex) { Console.WriteLine("ShutterSpeed: " + ex.Message); }

            Console.WriteLine("\nDone.");
        }

        static void OnPhotoCaptured(object sender, PhotoCapturedEventArgs eventArgs)
        {
            Console.WriteLine("*** PhotoCaptured EVENT! ***");
            Console.WriteLine("  FileName: " + eventArgs.FileName);
            Console.WriteLine("  Handle: " + (eventArgs.Handle != null ? "Yes" : "No"));
            // A null FileName is recorded as "unknown". The file name is stored before the flag is
            // set.
            _eventFile = eventArgs.FileName ?? "unknown";
            _eventFired = true;
            if (eventArgs.Handle != null)
            {
                // DateTime.Now.Ticks gives each capture its own temp file name. The ".jpg"
                // extension is used whatever the camera actually sent.
                string path = Path.Combine(Path.GetTempPath(), "fuji_test_" + DateTime.Now.Ticks + ".jpg");
                try
                {
                    // The handle is released only after a successful transfer; if TransferFile
                    // throws, the release is skipped and only the error is printed.
                    eventArgs.CameraDevice.TransferFile(eventArgs.Handle, path);
                    Console.WriteLine("  Transfer OK -> " + path);
                    eventArgs.CameraDevice.ReleaseResurce(eventArgs.Handle);
                    Console.WriteLine("  Handle released");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("  Transfer ERROR: " + ex.Message);
                }
            }
        }
    }
}
