/*
 * Runs a console proxy for a camera, taking line commands from stdin and answering with prefixed
 * lines on stdout. A background thread only reads lines and queues them. The STA main thread
 * dequeues them, pumps Windows messages so camera COM events can fire, and runs the commands:
 * exit, ping, connect, list and capture. The static manager, the current camera, the captured flag
 * and the last file path are shared between the command methods and the PhotoCaptured handler,
 * which runs during message pumping. DoCapture sets the flag and path up to be filled by that
 * handler, and it connects first if no camera is connected.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using CameraControl.Devices;
using System.Windows.Forms;

namespace ProxyCam
{
    class Program
    {
        /// <summary>
        /// Created on first use by DoList or DoConnect, and kept for the life of the process.
        /// </summary>
        private static CameraDeviceManager _manager;
        /// <summary>
        /// Set by DoConnect to the first connected device, or by the CameraConnected handler, and
        /// read by the capture and keep-alive code.
        /// </summary>
        private static ICameraDevice _camera;
        private static ConcurrentQueue<string> _commandQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Cleared by the exit command or a reader exception, which ends the main loop.
        /// </summary>
        private static bool _running = true;
        /// <summary>
        /// Set by the PhotoCaptured handler and polled by DoCapture, which clears it before each
        /// capture.
        /// </summary>
        private static bool _captured = false;

        [STAThread]
        static void Main(string[] args)
        {
            // Start the input reader thread
            Thread inputThread = new Thread(ReadInputLoop);
            // As a background thread, a reader blocked on ReadLine does not keep the process alive
            // once Main returns.
            inputThread.IsBackground = true;
            inputThread.Start();

            Console.WriteLine("PROXY_STARTED");

            // Main STA Loop
            while (_running)
            {
                // Commands run on this thread one at a time, so a long command such as capture
                // also holds back the queue until it returns.
                Application.DoEvents(); // Process Windows messages (COM events!)

                // Process commands from queue
                if (_commandQueue.TryDequeue(out string cmdLine))
                {
                    // Each command resets the inactivity timer, so the keep-alive poll below runs
                    // only after 5 seconds with no command.
                    _lastActivity = DateTime.Now;
                    ProcessCommand(cmdLine);
                }

                // Keep-alive: poll the camera state after a period of inactivity
                if (_camera != null && (DateTime.Now - _lastActivity).TotalSeconds > 5)
                {
                    try
                    {
                        // Reading IsConnected only touches the camera session; any exception from
                        // it is ignored, and the timer is not reset then.
                        bool alive = _camera.IsConnected;
                        _lastActivity = DateTime.Now;
                    }
                    catch { }
                }

                // Sleeping 10 ms keeps the loop from spinning a core while idle.
                Thread.Sleep(10);
            }
        }

        private static void ReadInputLoop()
        {
            try
            {
                string line;
                // _running is checked only between reads, so a ReadLine that is blocking returns
                // before the loop can see it change.
                while (_running && (line = Console.ReadLine()) != null)
                {
                    _commandQueue.Enqueue(line);
                }
                // ReadLine returns null when stdin reaches its end.
                Console.WriteLine("DEBUG: ReadInputLoop exited - stdin closed or null received");
                // End of input stops the main loop once the commands already queued have run.
                _commandQueue.Enqueue("exit");
            }
            catch (Exception ex) 
            { 
                Console.WriteLine("DEBUG: ReadInputLoop exception: " + ex.Message);
                _running = false; // Input stream closed
            }
        }

        private static DateTime _lastActivity = DateTime.Now;

        private static void ProcessCommand(string cmdLine)
        {
            try
            {
                // Split always yields at least one element, so an empty line gives an empty
                // command and the reply UNKNOWN_COMMAND.
                var parts = cmdLine.Split(' ');
                string cmd = parts[0].ToLower();

                // Only the first word is lowercased; arguments keep their case.
                if (cmd == "exit")
                {
                    _running = false;
                    return;
                }
                else if (cmd == "ping")
                {
                    Console.WriteLine("PONG");
                    return;
                }
                else if (cmd == "connect")
                {
                    DoConnect();
                }
                else if (cmd == "list")
                {
                    DoList();
                }
                else if (cmd == "capture")
                {
                    string targetPath = "";
                    // The path is cut from the raw line after the eight characters of "capture ",
                    // so spaces inside it survive: "capture C:\out\my shot.jpg" gives "C:\out\my
                    // shot.jpg", while a bare "capture" gives an empty path.
                    if (cmdLine.Length > 8) 
                    {
                        targetPath = cmdLine.Substring(8).Trim();
                    }
                    DoCapture(targetPath);
                }
                else
                {
                    Console.WriteLine("UNKNOWN_COMMAND");
                }
            }
            catch (Exception ex)
            {
                // Any exception from a command becomes one ERROR line, so the main loop keeps
                // running.
                Console.WriteLine("ERROR:" + ex.Message);
            }
        }

        private static void DoList()
        {
             if (_manager == null) _manager = new CameraDeviceManager(null);
             
             // Try connect explicitly if not already
             if (_manager.ConnectedDevices.Count == 0)
             {
                 // A failure here is ignored; whatever devices are connected after the wait are
                 // listed.
                 try { _manager.ConnectToCamera(); } catch {}
             }

             int retry = 0;
             // The wait always runs the full 60 times 50 ms, about 3 seconds, pumping messages so
             // that connection events can add devices before the list is read.
             while (retry < 60) // Try for 3 seconds
             {
                 Application.DoEvents(); 
                 Thread.Sleep(50);
                 retry++;
             }
             
             foreach (var cam in _manager.ConnectedDevices)
             {
                 // Each device is one line, CAMERA:name|serial, and LIST_DONE marks the end of the
                 // list.
                 Console.WriteLine("CAMERA:" + cam.DeviceName + "|" + cam.SerialNumber);
             }
             Console.WriteLine("LIST_DONE");
        }

        /// <summary>
        /// With silent set, as when DoCapture reconnects, nothing is written, so the caller's own
        /// replies stay the only output.
        /// </summary>
        private static void DoConnect(bool silent = false)
        {
            if (_manager == null)
            {
                _manager = new CameraDeviceManager(null);
                // The handler is added only when the manager is created here, so it is attached
                // once.
                _manager.CameraConnected += _manager_CameraConnected;
            }
            
            if (!silent) Console.WriteLine("CONNECTING...");
            try 
            { 
                _manager.ConnectToCamera(); 
            }
            catch (Exception ex) 
            {
                if (!silent) Console.WriteLine("DEBUG: ConnectToCamera Error: " + ex.Message);
            }

            // Stabilization loop
            int retry = 0;
            // Waits up to 100 times 50 ms, about 5 seconds, pumping messages, and stops early as
            // soon as one device appears.
            while (_manager.ConnectedDevices.Count == 0 && retry < 100)
            {
                Application.DoEvents();
                Thread.Sleep(50);
                retry++;
            }

            if (_manager.ConnectedDevices.Count > 0)
            {
                // With several devices, the first in the list is used.
                _camera = _manager.ConnectedDevices[0];
                // Removing before adding keeps one subscription, after CameraConnected or an
                // earlier connect.
                _camera.PhotoCaptured -= _camera_PhotoCaptured;
                _camera.PhotoCaptured += _camera_PhotoCaptured;
                // Wait a bit more for session to properly open
                try { Thread.Sleep(500); } catch {}
                
                // Replies CONNECTED with the device name, or CONNECT_FAILED below when the wait
                // ends with no device.
                if (!silent) Console.WriteLine("CONNECTED:" + _camera.DeviceName);
            }
            else
            {
                if (!silent) Console.WriteLine("CONNECT_FAILED: No camera found");
            }
        }

        /// <summary>
        /// Raised by the manager while messages are pumped; it makes the newly connected device the
        /// current camera.
        /// </summary>
        private static void _manager_CameraConnected(ICameraDevice cameraDevice)
        {
            _camera = cameraDevice;
            _camera.PhotoCaptured -= _camera_PhotoCaptured;
            _camera.PhotoCaptured += _camera_PhotoCaptured;
        }

        /// <summary>
        /// Reset to an empty string before each capture; the PhotoCaptured handler fills in the
        /// path DoCapture will check.
        /// </summary>
        private static string _lastCapturedFile = "";

        private static void _camera_PhotoCaptured(object sender, CameraControl.Devices.Classes.PhotoCapturedEventArgs eventArgs)
        {
            Console.WriteLine("DEBUG: PhotoCaptured event received");
            
            if (eventArgs != null)
            {
                try 
                {
                    string fileName = eventArgs.FileName;
                    // When the camera gives no name, a name from the current tick count is used,
                    // for example capture_638000000000000000.jpg.
                    if (string.IsNullOrEmpty(fileName)) fileName = "capture_" + DateTime.Now.Ticks + ".jpg";
                    
                    // The file is put in the user's temp folder; DoCapture moves it to the
                    // requested target later.
                    string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), fileName);

                    if (eventArgs.Handle != null)
                    {
                         Console.WriteLine("DEBUG: Transferring file with handle...");
                         // TransferFile writes the image from the camera to tempPath, and the
                         // handle is then released.
                         eventArgs.CameraDevice.TransferFile(eventArgs.Handle, tempPath);
                         _lastCapturedFile = tempPath;
                         Console.WriteLine("DEBUG: Transfer complete to " + tempPath);
                         
                         try
                         {
                             eventArgs.CameraDevice.ReleaseResurce(eventArgs.Handle);
                             Console.WriteLine("DEBUG: Handle released");
                         }
                         catch(Exception ex2)
                         {
                             Console.WriteLine("DEBUG: Handle release error (non-fatal): " + ex2.Message);
                         }
                    }
                    else
                    {
                        Console.WriteLine("DEBUG: No handle, using filename directly");
                        // With no handle, the camera's file name is treated as the file's path.
                        _lastCapturedFile = eventArgs.FileName;
                    }
                }
                catch(Exception ex)
                {
                    Console.WriteLine("DEBUG: Transfer Error: " + ex.Message);
                    // After a failed transfer the camera's file name is recorded anyway;
                    // DoCapture's existence check then reports CAPTURE_ERROR if no such file
                    // exists.
                    _lastCapturedFile = eventArgs.FileName; 
                }

                // The flag is set whether or not the transfer worked, so DoCapture stops waiting
                // and checks the file itself.
                _captured = true;
            }
        }

        /// <summary>
        /// Each capture writes CAPTURING... and then exactly one outcome line: SUCCESS,
        /// CAPTURE_ERROR or TIMEOUT; the only exception is the early ERROR line when no camera is
        /// found.
        /// </summary>
        private static void DoCapture(string targetPath)
        {
            // Auto-Reconnect if needed
            if (_camera == null || !_camera.IsConnected)
            {
                Console.WriteLine("DEBUG: Auto-reconnecting...");
                DoConnect(true); // Silent connect
            }
            
            if (_camera == null)
            {
                Console.WriteLine("ERROR: Camera is null after reconnect attempt");
                return;
            }
            
            if (!_camera.IsConnected)
            {
                 // Warning but continue, as it seems to work for capture
                 Console.WriteLine("DEBUG: Warning - Camera state is Disconnected. Attempting capture anyway...");
            }

            Console.WriteLine("CAPTURING...");
            // Clearing both values before triggering keeps an earlier capture's result from ending
            // the wait.
            _captured = false;
            _lastCapturedFile = "";

            try
            {
                _camera.CapturePhoto();
                
                // Wait for capture event (max 20s)
                var start = DateTime.Now;
                bool captured = false;
                
                // Polls every 20 ms for up to 20 seconds, pumping messages so the PhotoCaptured
                // handler can run on this thread.
                while ((DateTime.Now - start).TotalSeconds < 20)
                {
                    Application.DoEvents();
                    if (_captured) 
                    { 
                        captured = true; 
                        break; 
                    }
                    Thread.Sleep(20); // Faster polling (every 20ms)
                }

                if (captured)
                {
                    string sourcePath = _lastCapturedFile;
                    
                    // Force absolute path for source
                    try
                    {
                         // A relative path, as from the no-handle branch, is resolved against the
                         // current directory.
                         if(!System.IO.Path.IsPathRooted(sourcePath))
                         {
                             sourcePath = System.IO.Path.GetFullPath(sourcePath);
                         }
                    }
                    catch {}
                    
                    // A missing source (a failed transfer or no path) is an error. With no target,
                    // the source path is reported as SUCCESS.
                    if (!System.IO.File.Exists(sourcePath))
                    {
                        Console.WriteLine("CAPTURE_ERROR:File not found " + sourcePath);
                    }
                    else if (!string.IsNullOrEmpty(targetPath))
                    {
                        // Move first; fall back to Copy then Delete
                        bool moved = false;
                        // Each pass deletes an existing target and tries Move; if Move throws, it
                        // copies with overwrite and deletes the source. There are at most 20
                        // passes with a 100 ms pause after each failure, about 2 seconds in all.
                        for(int i=0; i<20; i++) // Retries: 20 * 100ms = 2s
                        {
                            try
                            {
                                // Ensure destination doesn't exist (belt and suspenders)
                                if (System.IO.File.Exists(targetPath))
                                    System.IO.File.Delete(targetPath);
                                
                                System.IO.File.Move(sourcePath, targetPath);
                                moved = true;
                                break;
                            }
                            catch(Exception moveEx)
                            {
                                try
                                {
                                    System.IO.File.Copy(sourcePath, targetPath, true);
                                    // Give OS a moment to release file handle before delete attempt
                                    Thread.Sleep(50); 
                                    if (System.IO.File.Exists(targetPath))
                                    {
                                        // Try strict delete
                                        System.IO.File.Delete(sourcePath);
                                        // The move counts as done once the copy exists and the
                                        // source delete has not thrown.
                                        moved = true;
                                        break;
                                    }
                                }
                                catch {}
                                
                                Thread.Sleep(100);
                                // Log error every 5 retries to see what's happening
                                if((i + 1) % 5 == 0) Console.WriteLine("DEBUG: Move retry " + (i + 1) + " Error: " + moveEx.Message);
                            }
                        }
                        
                        if(moved)
                        {
                            Console.WriteLine("SUCCESS:" + targetPath);
                        }
                        else
                        {
                            // IF FAILED: SUCCESS with Random Name (Temp)
                            Console.WriteLine("DEBUG: Failed to move " + sourcePath + " to " + targetPath);
                            // When every pass fails, the reply is still SUCCESS but names the temp
                            // file, so callers must read the path from the reply, not assume the
                            // target.
                            Console.WriteLine("SUCCESS:" + sourcePath);
                        }
                    }
                    else
                    {
                        // If no target: SUCCESS with Random Name
                        Console.WriteLine("SUCCESS:" + sourcePath);
                    }
                }
                else
                {
                    // No PhotoCaptured event arrived within 20 seconds.
                    Console.WriteLine("TIMEOUT: Event not received");
                }
            }
            catch (Exception ex)
            {
                // Covers exceptions from CapturePhoto and from the file handling after it; errors
                // inside the retry loop are caught there.
                Console.WriteLine("CAPTURE_ERROR:" + ex.Message);
            }
        }
    }
}
