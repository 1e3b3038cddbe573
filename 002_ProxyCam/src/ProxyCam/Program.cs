using System;
using System.IO;
using System.Threading;
using System.Linq;
using CameraControl.Devices;
using CameraControl.Devices.Classes;
using System.Collections.Concurrent;
using PortableDeviceApiLib;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ProxyCam
{
	internal class Program
	{
		private static CameraDeviceManager _manager;
		private static ICameraDevice _camera;

		private static ConcurrentQueue<string> _commandQueue = new ConcurrentQueue<string>();
		private static bool _running = true;
		private static AutoResetEvent _hayOrden = new AutoResetEvent(false);

		private static bool _captured = false;
		private static string _lastCapturedFile = "";
		private static bool _jpegOnlyMode = false;
		private static readonly object _transferLock = new object();
		private static bool _isFuji = false;
		private static bool _isSony = false;
		private static DateTime _lastActivity = DateTime.Now;
		private static DateTime _lastFocusOk = DateTime.MinValue; // autoenfoque reciente -> disparo sin reafocar
		private static bool _liveViewActive = false;

		/// <summary>
		/// All camera and WPD calls run on this STA thread. A long command blocks every queued one
		/// behind it.
		/// </summary>
		[STAThread]
		private static void Main(string[] args)
		{
			log4net.Config.XmlConfigurator.Configure();

			// The reader has its own thread so a blocking Console.ReadLine never stalls the
			// message pump. IsBackground lets the process exit while it is still blocked.
			new Thread(ReadInputLoop) { IsBackground = true }.Start();
			Console.WriteLine("PROXY_STARTED");

			while (_running)
			{
				System.Windows.Forms.Application.DoEvents();

				string cmd;
				if (_commandQueue.TryDequeue(out cmd))
				{
					_lastActivity = DateTime.Now;
					ProcessCommand(cmd);
				}

				// Keep connection alive logic
				if (_camera != null && (DateTime.Now - _lastActivity).TotalSeconds > 5)
				{
					// After 5 s without a command, IsConnected is read once and _lastActivity is
					// reset, so the probe runs at most every 5 s. Any exception is ignored.
					try { bool _ = _camera.IsConnected; _lastActivity = DateTime.Now; } catch { }
				}

				// Returns as soon as the reader signals a command, otherwise after 10 ms. DoEvents
				// and the keep-alive therefore run at least every 10 ms while idle.
				_hayOrden.WaitOne(10);
			}
		}

		private static void ReadInputLoop()
		{
			try
			{
				string line;
				// Every other line, empty ones included, is queued in arrival order and handled
				// one at a time by Main. An empty line yields UNKNOWN_COMMAND.
				while (_running && (line = Console.ReadLine()) != null)
				{
					// Aborto por fuera del hilo ocupado: afecta al enfoque que
					// esté ejecutándose ahora mismo.
					if (line.Trim() == "liveview_af_abort") LvCanonDirecto.Abortar = true;
					else { _commandQueue.Enqueue(line); _hayOrden.Set(); }
				}
				Console.WriteLine("DEBUG: ReadInputLoop exited - stdin closed or null received");
				// End of input stops Main once the commands already queued have run.
				_commandQueue.Enqueue("exit"); _hayOrden.Set();
			}
			catch (Exception ex)
			{
				Console.WriteLine($"DEBUG: ReadInputLoop exception: {ex.Message}");
				// A read exception stops Main at once.
				_running = false;
			}
		}

		private static void ProcessCommand(string cmdLine)
		{
			try
			{
				// Arguments are split on single spaces. Only the keyword is lowercased; arguments
				// keep their case.
				string[] parts = cmdLine.Split(' ');
				string cmd = parts[0].ToLower();

				if (cmd == "exit")
				{
					_running = false;
					return;
				}

				if (cmd == "ping")
				{
					Console.WriteLine("PONG");
				}
				else if (cmd == "connect")
				{
					// Syntax: connect [model/brand]
					string target = null;
					// "connect " is 8 characters, so "connect Nikon D750" gives the target "Nikon
					// D750". A bare "connect" leaves it null.
					if (cmdLine.Length > 8)
						target = cmdLine.Substring(8).Trim();

					DoConnect(false, target);
				}
				else if (cmd == "list")
				{
					DoList();
				}
				else if (cmd == "capture")
				{
					string path = "";
					// Same offset for "capture "; spaces inside the path are kept.
					if (cmdLine.Length > 8)
					{
						path = cmdLine.Substring(8).Trim();
					}
					DoCapture(path);
				}
				else if (cmd == "focus")
				{
					DoPreFocus();
				}
				else if (cmd == "jpegonly")
				{
					// Stays on for the rest of the process; no command clears it.
					_jpegOnlyMode = true;
					Console.WriteLine("JPEGONLY_SET");
				}
				else if (cmd == "reset")
				{
					DoReset();
				}
				else if (cmd == "pollfiles")
				{
					DoPollFiles();
				}
				else if (cmd == "set")
				{
					// set <prop> <val>
					if (parts.Length >= 3)
					{
						// The value is everything after "set <prop> ". For "set shutter 1/125" the
						// offset is 3 + 7 + 2 = 12, giving "1/125".
						string prop = parts[1];
						// The val might have spaces in it (unlikely for values but possible for SS)
						string val = cmdLine.Substring(parts[0].Length + parts[1].Length + 2).Trim();
						DoSet(prop, val);
					}
				}
				else if (cmd == "list_options")
				{
					DoListOptions();
				}
				else if (cmd == "liveview_start")
				{
					DoLiveViewStart();
				}
				else if (cmd == "liveview_stop")
				{
					DoLiveViewStop();
				}
				else if (cmd == "liveview_af")
				{
					int tiempoAF = 4500;
					// A first argument that is not a number keeps the default.
					if (parts.Length >= 2 && int.TryParse(parts[1], out int t)) tiempoAF = t;
					LvCanonDirecto.PonerZona(parts, 2);
					// The finally call to PonerZona runs even when autofocus throws.
					try { Console.WriteLine(LvCanonDirecto.AutoEnfoque(tiempoAF)); }
					finally { LvCanonDirecto.PonerZona(parts, 99); }
				}
				else if (cmd == "liveview_af_rapido")
				{
					int tiempoAF = 1800;
					if (parts.Length >= 2 && int.TryParse(parts[1], out int t)) tiempoAF = t;
					LvCanonDirecto.PonerZona(parts, 2);
					try { Console.WriteLine(LvCanonDirecto.AutoEnfoqueRapido(tiempoAF)); }
					finally { LvCanonDirecto.PonerZona(parts, 99); }
				}
				else if (cmd == "liveview_cmd")
				{
					uint dirP = 0; int dataP = 0;  // dirección en HEX
					// The address is hex and the data decimal, so "liveview_cmd 1A 5" passes 0x1A
					// and 5. A bad hex address throws and becomes an ERROR: reply. With fewer than
					// two arguments, 0 and 0 are passed.
					if (parts.Length >= 3) { dirP = Convert.ToUInt32(parts[1], 16); int.TryParse(parts[2], out dataP); }
					Console.WriteLine(LvCanonDirecto.Bruto(_camera, dirP, dataP));
				}
				else if (cmd == "liveview_prop")
				{
					uint dirP = 0; int valor = 0;
					if (parts.Length >= 2) dirP = Convert.ToUInt32(parts[1], 16);
					// A numeric third argument sets pedirSet; otherwise only the address is
					// passed, with pedirSet false.
					bool pedirSet = parts.Length >= 3 && int.TryParse(parts[2], out valor);
					Console.WriteLine(LvCanonDirecto.PropBruta(_camera, dirP, valor, pedirSet));
				}
				else if (cmd == "liveview_lens")
				{
					int pasos = 0;
					if (parts.Length >= 2) int.TryParse(parts[1], out pasos);
					Console.WriteLine(LvCanonDirecto.MoverEnfoque(pasos));
				}
				else if (cmd == "liveview_af_off")
				{
					LvCanonDirecto.FinEnfoque();
					Console.WriteLine("LV_AF_OFF");
				}
				else if (cmd == "liveview_frame")
				{
					DoLiveViewFrame();
				}
				else
				{
					Console.WriteLine("UNKNOWN_COMMAND");
				}
			}
			catch (Exception ex)
			{
				// Any exception becomes one ERROR: line, so a bad command never stops the loop.
				Console.WriteLine("ERROR:" + ex.Message);
			}
		}

		private static void DoSet(string prop, string val)
		{
			if (_camera == null) { Console.WriteLine("ERROR: No camera connected"); return; }
			try
			{
				prop = prop.ToLower();
				bool success = false;
				if (prop == "iso")
				{
					if (_camera.IsoNumber != null)
					{
						_camera.IsoNumber.SetValue(val, true);
						success = true;
					}
				}
				else if (prop == "shutter" || prop == "shutterspeed")
				{
					if (_camera.ShutterSpeed != null)
					{
						_camera.ShutterSpeed.SetValue(val, true);
						success = true;
					}
				}
				else if (prop == "aperture" || prop == "fnumber")
				{
					if (_camera.FNumber != null)
					{
						_camera.FNumber.SetValue(val, true);
						success = true;
					}
				}
				else if (prop == "wb" || prop == "whitebalance")
				{
					if (_camera.WhiteBalance != null)
					{
						_camera.WhiteBalance.SetValue(val, true);
						success = true;
					}
				}
				else if (prop == "exposurecomp")
				{
					if (_camera.ExposureCompensation != null)
					{
						_camera.ExposureCompensation.SetValue(val, true);
						success = true;
					}
				}
				else if (prop == "compression" || prop == "quality" || prop == "imagesize")
				{
					if (_camera.CompressionSetting != null)
					{
						_camera.CompressionSetting.SetValue(val, true);
						success = true;
					}
				}

				// Unknown property names also end here, as an ERROR line.
				if (success) Console.WriteLine("SUCCESS: set " + prop + " " + val);
				else Console.WriteLine("ERROR: set " + prop + " failed (property null or invalid)");
			}
			catch (Exception ex)
			{
				Console.WriteLine("ERROR: set failed " + ex.Message);
			}
		}

		private static void DoListOptions()
		{
			if (_camera == null) { Console.WriteLine("ERROR: No camera connected"); return; }
			try
			{
				// Each section is one line with a trailing comma, e.g. "ISO:100,200,400,".
				// Sections whose property or value list is null are left out, and exposure
				// compensation is never listed.
				Console.WriteLine("OPTIONS_START");
				if (_camera.IsoNumber != null && _camera.IsoNumber.Values != null)
				{
					Console.Write("ISO:");
					foreach (var v in _camera.IsoNumber.Values) { Console.Write(v + ","); }
					Console.WriteLine();
				}
				if (_camera.ShutterSpeed != null && _camera.ShutterSpeed.Values != null)
				{
					Console.Write("SHUTTER:");
					foreach (var v in _camera.ShutterSpeed.Values) { Console.Write(v + ","); }
					Console.WriteLine();
				}
				if (_camera.FNumber != null && _camera.FNumber.Values != null)
				{
					Console.Write("APERTURE:");
					foreach (var v in _camera.FNumber.Values) { Console.Write(v + ","); }
					Console.WriteLine();
				}
				if (_camera.WhiteBalance != null && _camera.WhiteBalance.Values != null)
				{
					Console.Write("WB:");
					foreach (var v in _camera.WhiteBalance.Values) { Console.Write(v + ","); }
					Console.WriteLine();
				}
				if (_camera.CompressionSetting != null && _camera.CompressionSetting.Values != null)
				{
					Console.Write("COMPRESSION:");
					foreach (var v in _camera.CompressionSetting.Values) { Console.Write(v + ","); }
					Console.WriteLine();
				}
				Console.WriteLine("OPTIONS_END");
			}
			catch (Exception ex)
			{
				Console.WriteLine("ERROR: ListOptions failed " + ex.Message);
			}
		}

		/// <summary>
		/// Crea el gestor de dispositivos sin detección de webcams.
		/// </summary>
		private static CameraDeviceManager NuevoGestor()
		{
			return new CameraDeviceManager(null) { DetectWebcams = false };
		}

		private static void DoList()
		{
			if (_manager == null)
			{
				_manager = NuevoGestor();
				// Whichever of DoList or DoConnect creates _manager first decides which
				// CameraConnected handler it carries. After a list, DoConnect reuses this manager
				// and _manager_CameraConnected is not attached.
				_manager.CameraConnected += (cam) => { }; // just to attach
			}
			if (_manager.ConnectedDevices.Count == 0)
			{
				// Llamada en su propio intento, sin hilo extra.
				try { _manager.ConnectToCamera(); }
				catch (Exception ex) { Console.WriteLine($"DEBUG: ConnectToCamera CRASH: {ex.Message}"); }
			}

			int tries = 0;
			// At most 100 passes of 50 ms, about 5 s, before reporting what was found.
			while (_manager.ConnectedDevices.Count == 0 && tries < 100)
			{
				// DoEvents: sin bombear mensajes los eventos de la cámara no llegan.
				System.Windows.Forms.Application.DoEvents();
				Thread.Sleep(50);
				tries++;
			}

			// Dar tiempo a que los dispositivos respondan antes de leer sus datos,
			// sólo si algo se conectó.
			if (_manager.ConnectedDevices.Count > 0) { Thread.Sleep(300); System.Windows.Forms.Application.DoEvents(); }

			bool nativoNikonCanon = false;
			foreach (var cam0 in _manager.ConnectedDevices)
			{
				Console.WriteLine($"CAMERA:{cam0.DeviceName}|{cam0.SerialNumber}");
				string dn0 = (cam0.DeviceName ?? "").ToLower();
				if (dn0.Contains("nikon") || dn0.Contains("canon")) nativoNikonCanon = true;
			}

			// Si DigiCamControl ya ve una Nikon o Canon no se busca por WPD.
			// Por WPD se buscan:
			//   - Nikon -> vendor 04B0
			//   - Canon -> vendor 04A9
			//   - Sony  -> vendor 054C
			if (!nativoNikonCanon)
			{
				try
				{
					PortableDeviceApiLib.PortableDeviceManagerClass wpd =
						new PortableDeviceApiLib.PortableDeviceManagerClass();
					uint wcount = 0;
					// The first call, with a null array, only returns the count; the second fills
					// the array.
					wpd.GetDevices(null, ref wcount);
					if (wcount > 0)
					{
						string[] wids = new string[wcount];
						wpd.GetDevices(wids, ref wcount);
						for (int wi = 0; wi < wcount; wi++)
						{
							string did = wids[wi] ?? "";
							string lower = did.ToLower();

							bool isNikonD = lower.Contains("vid_04b0");
							bool isCanonD = lower.Contains("vid_04a9");
							bool isSony   = lower.Contains("vid_054c");

							if (!isNikonD && !isCanonD && !isSony) continue;

							string prettyName = isNikonD ? GetNikonModelName(did)
							                  : isSony   ? "Sony Camera"
							                             : "Canon Camera";
							Console.WriteLine($"DEBUG: WPD found DSLR: {prettyName} id={did}");
							Console.WriteLine($"CAMERA:{prettyName}|{did}");
						}
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("DEBUG: WPD list fallback error: " + ex.Message);
				}
			}
			// Printed even after a failed WPD search, so LIST_DONE always closes the reply.
			Console.WriteLine("LIST_DONE");
		}

		private static void DoConnect(bool silent = false, string targetName = null)
		{
			if (_manager == null)
			{
				_manager = NuevoGestor();
				_manager.CameraConnected += _manager_CameraConnected;
			}

			if (!silent) Console.WriteLine("CONNECTING...");

			// ConnectToCamera() inicia el descubrimiento/conexión en este mismo hilo STA.
			try { _manager.ConnectToCamera(); }
			catch (Exception ex)
			{
				if (!silent) Console.WriteLine("DEBUG: ConnectToCamera Error: " + ex.Message);
			}

			// Wait for camera to be detected
			int tries = 0;
			// At most 100 passes of 50 ms, about 5 s.
			while (_manager.ConnectedDevices.Count == 0 && tries < 100)
			{
				// DoEvents: sin bombear mensajes los eventos de la cámara no llegan.
				System.Windows.Forms.Application.DoEvents();
				Thread.Sleep(50);
				tries++;
			}

			if (_manager.ConnectedDevices.Count > 0)
			{
				ICameraDevice chosenCamera = null;

				// 1. If a target name was provided, try to find it
				if (!string.IsNullOrEmpty(targetName))
				{
					foreach (var cam in _manager.ConnectedDevices)
					{
						// Case-insensitive substring match, so "D750" selects "Nikon D750".
						if (cam.DeviceName != null && cam.DeviceName.IndexOf(targetName, StringComparison.OrdinalIgnoreCase) >= 0)
						{
							chosenCamera = cam;
							if (!silent) Console.WriteLine("DEBUG: Found requested camera: " + cam.DeviceName);
							break;
						}
					}
				}

				// 2. Fallback: first physical (non-virtual) camera.
				if (chosenCamera == null)
				{
					foreach (var cam in _manager.ConnectedDevices)
					{
						string dn = (cam.DeviceName ?? "").ToLower();
						if (string.IsNullOrEmpty(dn)) continue;
						// Names with these substrings are skipped, and a device with an empty name
						// is never picked in this pass.
						bool isFake = dn.Contains("virtual") || dn.Contains("webcam") || dn.Contains("obs") || dn.Contains("droidcam");
						if (isFake) continue;
						chosenCamera = cam;
						if (!silent && !string.IsNullOrEmpty(targetName))
							Console.WriteLine("DEBUG: Requested '" + targetName + "' not found. Falling back to physical camera: " + cam.DeviceName);
						break;
					}
				}

				// 3. Last fallback: just take the first one
				if (chosenCamera == null)
				{
					chosenCamera = _manager.ConnectedDevices[0];
					if (!silent) Console.WriteLine("DEBUG: No better match found. Using first device: " + chosenCamera.DeviceName);
				}

				_camera = chosenCamera;

				// PhotoCaptured se engancha aquí también, no sólo en _manager_CameraConnected
				_camera.PhotoCaptured -= _camera_PhotoCaptured;
				// Removing before adding keeps exactly one subscription when both this method and
				// _manager_CameraConnected attach the handler.
				_camera.PhotoCaptured += _camera_PhotoCaptured;

				string cameraName = (_camera.DeviceName ?? "").ToLower();
				// _isFuji and _isSony are set only here, because _manager_CameraConnected uses
				// locals. DoCapture's brand checks therefore reflect the last DoConnect.
				_isFuji  = cameraName.Contains("fuji") || cameraName.Contains("x-h") || cameraName.Contains("x-t") || cameraName.Contains("x-s");
				_isSony  = cameraName.Contains("sony") || cameraName.Contains("ilce") || cameraName.Contains("a7") ||
				           cameraName.Contains("alpha");
				bool isOldCanon = cameraName.Contains("500d") || cameraName.Contains("1000d") || cameraName.Contains("rebel");
				bool isOldNikon = IsOldNikon(cameraName);

				// Fuji y Sony: la foto va a la tarjeta SD; si no llega el evento se descarga por WPD.
				if (_isFuji || _isSony)
				{
					try { _camera.CaptureInSdRam = false; Console.WriteLine("DEBUG: CaptureInSdRam = false (" + (_isSony ? "Sony" : "Fuji") + " SD-card mode)"); }
					catch (Exception ex) { Console.WriteLine("DEBUG: Failed to set CaptureInSdRam: " + ex.Message); }
				}
				else if (isOldNikon || isOldCanon)
				{
					// Cuerpos antiguos: no tocar.
					Console.WriteLine("DEBUG: CaptureInSdRam = default (Old body: " + (_camera.DeviceName ?? "") + ")");
				}
				else
				{
					// Cámaras modernas: probar SD-Ram capture; si no se admite queda en default.
					try { _camera.CaptureInSdRam = true; Console.WriteLine("DEBUG: CaptureInSdRam = true (Modern camera)"); }
					catch { Console.WriteLine("DEBUG: CaptureInSdRam not supported — leaving default"); }
				}

				// Dejar que la conexión de DigiCamControl termine de asentarse.
				Thread.Sleep(500);
				if (!silent) Console.WriteLine("CONNECTED:" + _camera.DeviceName);
			}
			else
			{
				if (!silent) Console.WriteLine("CONNECT_FAILED: No camera found");
			}
		}

		private static void _manager_CameraConnected(ICameraDevice cameraDevice)
		{
			// Any device reported as connected becomes _camera, replacing one that DoConnect
			// chose.
			_camera = cameraDevice;
			_camera.PhotoCaptured -= _camera_PhotoCaptured;
			_camera.PhotoCaptured += _camera_PhotoCaptured;

			string cameraName = (_camera.DeviceName ?? "").ToLower();
			bool isFuji = cameraName.Contains("fuji") || cameraName.Contains("x-h") || cameraName.Contains("x-t") || cameraName.Contains("x-s");
			bool isSony = cameraName.Contains("sony") || cameraName.Contains("ilce") || cameraName.Contains("a7") ||
			               cameraName.Contains("alpha");
			bool isOldCanon = cameraName.Contains("500d") || cameraName.Contains("1000d") || cameraName.Contains("rebel");
			bool isOldNikon = IsOldNikon(cameraName);

			if (isFuji || isSony)
			{
				// Fuji/Sony: guardar en la tarjeta SD.
				try { _camera.CaptureInSdRam = false; } catch { }
				return;
			}
			if (isOldNikon || isOldCanon)
			{
				return;
			}
			// Default: intentar CaptureInSdRam=true para cuerpos modernos
			try { _camera.CaptureInSdRam = true; } catch { }
		}

		private static void _camera_PhotoCaptured(object sender, PhotoCapturedEventArgs eventArgs)
		{
			// _transferLock evita que dos eventos transfieran a la vez el mismo archivo.
			lock (_transferLock)
			{
				Console.WriteLine("DEBUG: PhotoCaptured event received");
				if (eventArgs == null) return;
				// Only the first usable event of each capture is transferred. Later events have
				// their handles released without a transfer until DoCapture or DoReset clears
				// _captured.
				if (_captured)
				{
					Console.WriteLine("DEBUG: Already captured, releasing extra event handle");
					try { if (eventArgs.Handle != null) eventArgs.CameraDevice.ReleaseResurce(eventArgs.Handle); } catch { }
					return;
				}

				try
				{
					string fn = eventArgs.FileName;
					if (string.IsNullOrEmpty(fn)) fn = $"capture_{DateTime.Now.Ticks}.jpg";

					// JPEG-only mode for RAW+JPEG cameras: skip RAW file events
					if (_jpegOnlyMode && !string.IsNullOrEmpty(fn))
					{
						var ext = Path.GetExtension(fn).ToLower();
						if (ext == ".raf" || ext == ".nef" || ext == ".cr2" || ext == ".cr3" ||
						    ext == ".arw" || ext == ".orf" || ext == ".rw2")
						{
							Console.WriteLine($"DEBUG: JPEG-only mode - skipping RAW file: {fn}");
							try { if (eventArgs.Handle != null) eventArgs.CameraDevice.ReleaseResurce(eventArgs.Handle); } catch { }
							return; // Don't set _captured=true, wait for JPEG event
						}
					}

					string localPath = Path.Combine(Path.GetTempPath(), fn);
					if (eventArgs.Handle != null)
					{
						Console.WriteLine("DEBUG: Transferring file with handle...");
						eventArgs.CameraDevice.TransferFile(eventArgs.Handle, localPath);
						_lastCapturedFile = localPath;
						Console.WriteLine("DEBUG: Transfer complete to " + localPath);
						// Release handle AFTER transfer.
						try
						{
							eventArgs.CameraDevice.ReleaseResurce(eventArgs.Handle);
							Console.WriteLine("DEBUG: Handle released");
						}
						catch (Exception ex) { Console.WriteLine("DEBUG: Handle release error (non-fatal): " + ex.Message); }
					}
					else
					{
						Console.WriteLine("DEBUG: No handle, using filename directly");
						_lastCapturedFile = eventArgs.FileName;
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("DEBUG: Transfer Error: " + ex.Message);
					// A failed transfer still sets _captured below, so DoCapture stops waiting.
					// _lastCapturedFile then holds the camera's own file name rather than a temp
					// path, and DoCapture reports an error unless that file exists.
					_lastCapturedFile = eventArgs.FileName;
				}

				_captured = true;
				System.Windows.Forms.Application.DoEvents();
			} // fin lock
		}

		// ── WPD-based photo download (Fuji/Sony fallback) ─────────────────────
		// When no PhotoCaptured event arrives, the camera is accessed directly via WPD
		// and the latest JPEG is downloaded. DigiCamControl must be closed first so
		// both do not compete for the device.

		/// <summary>
		/// Download the latest JPEG from a Fuji/Sony camera via WPD.
		/// Returns the full path of the downloaded file, or null on failure.
		/// Call this AFTER closing the DigiCamControl session.
		/// </summary>
		private static string WpdDownloadLatest(string targetDir)
		{
			Console.WriteLine("DEBUG: WPD - Starting direct device access...");

			try
			{
				// 1. Find Fuji device (Fujifilm = vendor 04CB; Sony = vendor 054C)
				PortableDeviceManagerClass manager = new PortableDeviceManagerClass();
				uint devCount = 0;
				manager.GetDevices(null, ref devCount);
				if (devCount == 0) { Console.WriteLine("DEBUG: WPD - No portable devices found"); return null; }

				string[] devices = new string[devCount];
				manager.GetDevices(devices, ref devCount);

				string deviceId = null;
				// The first ID containing either vendor code wins. When none matches, a lone
				// device is used whatever its vendor; with several, the method gives up.
				for (int i = 0; i < devCount; i++)
				{
					string devId = devices[i];
					if (devId != null && (devId.IndexOf("04CB", StringComparison.OrdinalIgnoreCase) >= 0 ||
					    devId.IndexOf("054C", StringComparison.OrdinalIgnoreCase) >= 0)) // Fuji = 04CB, Sony = 054C
					{
						deviceId = devId;
						break;
					}
				}

				if (deviceId == null)
				{
					Console.WriteLine("DEBUG: WPD - No Fuji/Sony device found. Trying all devices...");
					for (int i = 0; i < devCount; i++)
						Console.WriteLine($"DEBUG: WPD -   [{i}] {devices[i]}");

					if (devCount == 1)
					{
						deviceId = devices[0];
						Console.WriteLine($"DEBUG: WPD - Using single available device: {deviceId}");
					}
					else
						return null;
				}

				Console.WriteLine($"DEBUG: WPD - Found Fujifilm device: {deviceId}");

				// 2. Open device with client information
				PortableDeviceClass device = new PortableDeviceClass();
				IPortableDeviceValues clientInfo = (IPortableDeviceValues)new PortableDeviceTypesLib.PortableDeviceValuesClass();
				_tagpropertykey pkName; pkName.fmtid = new Guid("204D9F0C-2292-4080-9F42-40664E70F859"); pkName.pid = 2;
				clientInfo.SetStringValue(ref pkName, "ProxyCam");
				_tagpropertykey pkTid; pkTid.fmtid = new Guid("204D9F0C-2292-4080-9F42-40664E70F859"); pkTid.pid = 3;
				clientInfo.SetUnsignedIntegerValue(ref pkTid, 1);
				_tagpropertykey pkPid; pkPid.fmtid = new Guid("204D9F0C-2292-4080-9F42-40664E70F859"); pkPid.pid = 8;
				clientInfo.SetUnsignedIntegerValue(ref pkPid, 2);
				device.Open(deviceId, clientInfo);
				Console.WriteLine("DEBUG: WPD - Device opened");

				// The finally closes the device on every return below, the early ones included.
				try
				{
				// 3. Navigate DCIM folder
				device.Content(out IPortableDeviceContent content);

				IPortableDeviceProperties properties;
				content.Properties(out properties);

				// Find DCIM folder (searching recursively if needed)
				string dcimId = WpdFindFolder(content, properties, "DEVICE", "DCIM", 5);
				var jpegs = new List<string[]>(); // [objectId, objectName]

				if (dcimId != null)
				{
					Console.WriteLine($"DEBUG: WPD - Found DCIM: {dcimId}");
					// Recursively walk all subfolders (no depth limit)
					WpdCollectJpegs(content, properties, dcimId, jpegs);
				}

				// Si DCIM no aporta JPGs, recorrer el dispositivo desde la raíz.
				if (jpegs.Count == 0)
				{
					Console.WriteLine("DEBUG: WPD - No DCIM/images found via tree. Trying PTP flat enumeration...");
					WpdCollectAllImages(content, properties, "DEVICE", jpegs, 4);
					Console.WriteLine($"DEBUG: WPD - PTP flat enumeration found {jpegs.Count} image(s)");
				}

				// Last resort: send a command directly to the device
				if (jpegs.Count == 0)
				{
					Console.WriteLine("DEBUG: WPD - Trying MTP GetObjectHandles via SendCommand...");
					string mtpResult = WpdMtpGetLatestImage(device, targetDir);
					if (mtpResult != null)
					{
						return mtpResult;
					}
					// The command's new picture is looked for as in the flat enumeration.
					WpdCollectAllImages(content, properties, "DEVICE", jpegs, 4);
				}

				if (jpegs.Count == 0)
				{
					Console.WriteLine("DEBUG: WPD - No images found by any method");
					return null;
				}

				// Sort by name descending to get the latest (camera usually names sequential)
				Console.WriteLine($"DEBUG: WPD - Found {jpegs.Count} JPEG(s)");
				// In descending name order "DSCF0123.JPG" comes before "DSCF0122.JPG", so the
				// first entry is taken as the latest.
				jpegs.Sort((a, b) => string.Compare(b[1], a[1], StringComparison.OrdinalIgnoreCase));
				string latestId = jpegs[0][0];
				string latestName = jpegs[0][1];
				Console.WriteLine($"DEBUG: WPD - Latest JPEG: {latestName}");

				// 4. Download it
				string localPath = Path.Combine(Path.GetTempPath(), latestName);
				bool ok = WpdDownloadFile(content, latestId, localPath);

				// WpdDownloadFile returns true for an empty stream, hence the length check.
				if (ok && File.Exists(localPath) && new FileInfo(localPath).Length > 0)
				{
					Console.WriteLine($"DEBUG: WPD - Download complete: {localPath} ({new FileInfo(localPath).Length} bytes)");
					return localPath;
				}
				else
				{
					Console.WriteLine("DEBUG: WPD - Download failed or empty file");
					return null;
				}
				}
				finally
				{
					try { device.Close(); } catch { }
					Console.WriteLine("DEBUG: WPD - Device closed");
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine($"DEBUG: WPD ERROR: {ex.Message}");
				Console.WriteLine($"DEBUG: WPD STACK: {ex.StackTrace}");
				return null;
			}
		}

		/// <summary>
		/// Find a folder by name under a parent, up to maxDepth levels deep.
		/// PortableDevice uses string IDs for all objects.
		/// </summary>
		private static string WpdFindFolder(IPortableDeviceContent content, IPortableDeviceProperties properties,
		                                     string parentId, string targetName, int maxDepth)
		{
			// With maxDepth 1 only parentId's direct children are examined; 5 reaches four levels
			// below them. The search is depth-first, the first match wins, and the match can be
			// any object with that name, not only a folder.
			if (maxDepth <= 0) return null;

			var children = WpdEnumChildren(content, parentId);
			Console.WriteLine($"DEBUG: WPD - Enumerating parent '{parentId}' -> {children.Count} children");
			foreach (string childId in children)
			{

				Guid folderType = new Guid("27E2E392-A111-48E0-AB0C-E17705A05F85"); // WPD_CONTENT_TYPE_FOLDER
				Guid functionalObjectType = new Guid("99ED0160-17FF-4C44-9D98-1D7A6F941921");
				Guid storageType = new Guid("23F05BBC-15DE-4C2A-A55B-A9AF5CE412EF");

				string name = WpdGetStringProp(properties, childId, new Guid("EF6B490D-5CD8-437A-AFFC-DA8B60EE4A3C"), 4);
				Guid childType = WpdGetGuidProp(properties, childId, new Guid("EF6B490D-5CD8-437A-AFFC-DA8B60EE4A3C"), 7);
				Console.WriteLine($"DEBUG: WPD -   child: '{name ?? "null"}' id={childId} type={childType}");

				if (name != null && name.Equals(targetName, StringComparison.OrdinalIgnoreCase))
				{
					return childId;
				}

				// Unknown type (Guid.Empty) is searched too
				bool isCollection = (childType == folderType || childType == functionalObjectType || childType == storageType ||
				                     childType == Guid.Empty);
				// WpdGetGuidProp returns Guid.Empty on any failure, so objects whose type cannot
				// be read are still searched.
				if (isCollection)
				{
					string found = WpdFindFolder(content, properties, childId, targetName, maxDepth - 1);
					if (found != null) return found;
				}
			}

			return null;
		}

		/// <summary>
		/// Recursively collect all JPEG image IDs from under a parent container,
		/// walking the PortableDevice hierarchy to any depth.
		/// </summary>
		private static void WpdCollectJpegs(IPortableDeviceContent content, IPortableDeviceProperties properties,
		                                    string parentId, List<string[]> results)
		{
			var children = WpdEnumChildren(content, parentId);
			foreach (string childId in children)
			{

				Guid folderType = new Guid("27E2E392-A111-48E0-AB0C-E17705A05F85"); // WPD_CONTENT_TYPE_FOLDER
				Guid childType = WpdGetGuidProp(properties, childId, new Guid("EF6B490D-5CD8-437A-AFFC-DA8B60EE4A3C"), 7);

				// Only the exact folder type is recursed into. Every other object, image type
				// included, is treated as a leaf and judged by its name.
				if (childType == folderType)
				{
					// Subfolder — recurse into it
					WpdCollectJpegs(content, properties, childId, results);
				}
				else
				{
					// Leaf item — check if it's a JPEG image
					string name = WpdGetStringProp(properties, childId, new Guid("EF6B490D-5CD8-437A-AFFC-DA8B60EE4A3C"), 12);
					// The second property is the one WpdFindFolder matches names on; it is read
					// only when the first is missing.
					if (name == null)
						name = WpdGetStringProp(properties, childId, new Guid("EF6B490D-5CD8-437A-AFFC-DA8B60EE4A3C"), 4);

					// Only .JPG and .JPEG names, in any case, are collected; RAW files never are.
					if (name != null && (name.EndsWith(".JPG", StringComparison.OrdinalIgnoreCase) ||
					    name.EndsWith(".JPEG", StringComparison.OrdinalIgnoreCase)))
					{
						results.Add(new string[] { childId, name });
					}
				}
			}
		}

		/// <summary>
		/// Iterate from a parent object and collect image objects, either by JPEG filename
		/// or by image content type. Used when the DCIM folder gives no results.
		/// </summary>
		private static void WpdCollectAllImages(IPortableDeviceContent content, IPortableDeviceProperties properties,
		                                        string parentId, List<string[]> results, int maxDepth)
		{
			if (maxDepth <= 0) return;

			var children = WpdEnumChildren(content, parentId);
			Guid imageType = new Guid("EF2107D5-A52A-4243-A26B-62D4176D7603"); // WPD_CONTENT_TYPE_IMAGE
			// The container types that WpdFindFolder searches.
			Guid folderType = new Guid("27E2E392-A111-48E0-AB0C-E17705A05F85"); // WPD_CONTENT_TYPE_FOLDER
			Guid functionalObjectType = new Guid("99ED0160-17FF-4C44-9D98-1D7A6F941921");
			Guid storageType = new Guid("23F05BBC-15DE-4C2A-A55B-A9AF5CE412EF");
			foreach (string childId in children)
			{

				Guid childType = WpdGetGuidProp(properties, childId, new Guid("EF6B490D-5CD8-437A-AFFC-DA8B60EE4A3C"), 7);

				string name = WpdGetStringProp(properties, childId, new Guid("EF6B490D-5CD8-437A-AFFC-DA8B60EE4A3C"), 12);
				if (name == null)
					name = WpdGetStringProp(properties, childId, new Guid("EF6B490D-5CD8-437A-AFFC-DA8B60EE4A3C"), 4);

				// Check if it's an image: filename looks like JPEG, or content type is IMAGE
				if (name != null && (name.EndsWith(".JPG", StringComparison.OrdinalIgnoreCase) ||
				                    name.EndsWith(".JPEG", StringComparison.OrdinalIgnoreCase)))
				{
					results.Add(new string[] { childId, name });
					Console.WriteLine($"DEBUG: WPD - Found image: {name} id={childId}");
				}
				else if (childType == imageType)
				{
					// Content type says image — use a generated name if none was found
					string fallbackName = name ?? $"image_{childId}.jpg";
					results.Add(new string[] { childId, fallbackName });
					Console.WriteLine($"DEBUG: WPD - Found image (by type): {fallbackName} id={childId}");
				}

				// Recurse into sub-folders (DCIM, 100PHOTOS, etc.): the child is a container, as in
				// WpdFindFolder, or of unknown type.
				if (childType == folderType || childType == functionalObjectType || childType == storageType || childType == Guid.Empty)
				{
					WpdCollectAllImages(content, properties, childId, results, maxDepth - 1);
				}
			}
		}

		/// <summary>
		/// Sends a still capture command to the device and logs the result.
		/// Always returns null; the caller enumerates the device for new files.
		/// </summary>
		private static string WpdMtpGetLatestImage(PortableDeviceClass device, string targetDir)
		{
			try
			{
				IPortableDeviceValues command = (IPortableDeviceValues)new PortableDeviceTypesLib.PortableDeviceValuesClass();

				_tagpropertykey pkCatId;
				pkCatId.fmtid = new Guid("F0422A9C-5DC8-4440-B5BD-5DF28835658A");
				pkCatId.pid = 1001;
				Guid cmdId = new Guid("4FCD6982-22A2-4B05-A48B-62D38BF27B32");
				command.SetGuidValue(ref pkCatId, ref cmdId);

				_tagpropertykey pkBufferSize;
				pkBufferSize.fmtid = new Guid("F0422A9C-5DC8-4440-B5BD-5DF28835658A");
				pkBufferSize.pid = 1002;
				command.SetUnsignedIntegerValue(ref pkBufferSize, 2);

				_tagpropertykey pkTransferType;
				pkTransferType.fmtid = new Guid("F0422A9C-5DC8-4440-B5BD-5DF28835658A");
				pkTransferType.pid = 1006;
				command.SetStringValue(ref pkTransferType, "StillCapture");

				Console.WriteLine("DEBUG: WPD - Sending StillImageCapture command...");
				device.SendCommand(0, command, out IPortableDeviceValues result);

				// Check HRESULT
				_tagpropertykey pkHr;
				pkHr.fmtid = new Guid("F0422A9C-5DC8-4440-B5BD-5DF28835658A");
				pkHr.pid = 1005;
				int hr = 0;
				// A failed read leaves hr at 0, so a logged 0x00000000 does not prove success.
				try { result.GetSignedIntegerValue(ref pkHr, out hr); }
				catch { }
				Console.WriteLine($"DEBUG: WPD - StillImageCapture HRESULT: 0x{hr:X8}");

				return null; // Caller will enumerate and find new files
			}
			catch (Exception ex)
			{
				Console.WriteLine($"DEBUG: WPD StillCapture error: {ex.Message}");
				return null;
			}
		}

		/// <summary>
		/// Enumerate all direct children of a WPD object using IEnumPortableDeviceObjectIDs.
		/// </summary>
		private static List<string> WpdEnumChildren(IPortableDeviceContent content, string parentId)
		{
			var result = new List<string>();
			content.EnumObjects(0, parentId, null, out IEnumPortableDeviceObjectIDs enumerator);

			uint fetched = 0;
			while (true)
			{
				string id = null;
				fetched = 0;
				// One ID is read per call. A COMException ends the enumeration and keeps what was
				// gathered; an exception from EnumObjects itself reaches the caller.
				try { enumerator.Next(1, out id, ref fetched); }
				catch (COMException) { break; }
				if (fetched == 0 || id == null) break;
				result.Add(id);
			}

			return result;
		}

		/// <summary>
		/// Get a string property value from a WPD object via IPortableDeviceProperties.
		/// </summary>
		private static string WpdGetStringProp(IPortableDeviceProperties properties, string objectId,
		                                       Guid fmtid, uint pid)
		{
			// Any failure, a missing property included, gives null, so callers cannot tell the two
			// apart.
			try
			{
				_tagpropertykey pk;
				pk.fmtid = fmtid;
				pk.pid = pid;
				IPortableDeviceKeyCollection keys = (IPortableDeviceKeyCollection)new PortableDeviceTypesLib.PortableDeviceKeyCollectionClass();
				keys.Add(ref pk);
				properties.GetValues(objectId, keys, out IPortableDeviceValues values);
				values.GetStringValue(ref pk, out string val);
				return val;
			}
			catch { return null; }
		}

		/// <summary>
		/// Get a GUID property value from a WPD object.
		/// </summary>
		private static Guid WpdGetGuidProp(IPortableDeviceProperties properties, string objectId,
		                                   Guid fmtid, uint pid)
		{
			// Any failure gives Guid.Empty, which the callers treat as an unknown type.
			try
			{
				_tagpropertykey pk;
				pk.fmtid = fmtid;
				pk.pid = pid;
				IPortableDeviceKeyCollection keys = (IPortableDeviceKeyCollection)new PortableDeviceTypesLib.PortableDeviceKeyCollectionClass();
				keys.Add(ref pk);
				properties.GetValues(objectId, keys, out IPortableDeviceValues values);
				values.GetGuidValue(ref pk, out Guid val);
				return val;
			}
			catch { return Guid.Empty; }
		}

		/// <summary>
		/// Download a file object from the device to a local path via IPortableDeviceResources.
		/// </summary>
		private static bool WpdDownloadFile(IPortableDeviceContent content, string objectId, string localPath)
		{
			try
			{
				content.Transfer(out IPortableDeviceResources resources);

				_tagpropertykey pkDefault;
				pkDefault.fmtid = new Guid("E81E79BE-34F0-41BF-B53F-F1A06AE87842"); // WPD_RESOURCE_DEFAULT
				pkDefault.pid = 0;

				uint bufferSize = 0;
				// bufferSize is passed by reference and comes back with the size the driver
				// suggests.
				resources.GetStream(objectId, ref pkDefault, 0, ref bufferSize, out IStream stream);

				System.Runtime.InteropServices.ComTypes.IStream comStream = (System.Runtime.InteropServices.ComTypes.IStream)stream;

				// 262144 bytes is 256 × 1024.
				if (bufferSize == 0) bufferSize = 262144; // 256KB fallback
				Console.WriteLine($"DEBUG: WPD - Downloading (buffer: {bufferSize} bytes)...");

				try
				{
					using (FileStream fs = new FileStream(localPath, FileMode.Create, FileAccess.Write))
					{
						byte[] buf = new byte[bufferSize];
						long totalRead = 0;
						while (true)
						{
							// The byte count comes back through unmanaged memory, allocated and
							// freed on each read. It is zeroed first so a Read that writes nothing
							// ends the loop.
							IntPtr pcbRead = Marshal.AllocCoTaskMem(4);
							try
							{
								Marshal.WriteInt32(pcbRead, 0);
								comStream.Read(buf, (int)bufferSize, pcbRead);
								int read = Marshal.ReadInt32(pcbRead);
								if (read == 0) break;
								fs.Write(buf, 0, read);
								totalRead += read;
							}
							finally
							{
								Marshal.FreeCoTaskMem(pcbRead);
							}
						}
						Console.WriteLine($"DEBUG: WPD - Downloaded {totalRead} bytes");
					}

					// Returns true for any completed stream, even one of zero bytes.
					return true;
				}
				finally
				{
					// Exceptions from releasing are caught below and turn the result into false.
					// Only COM objects are released: under Mono the device objects are managed ones.
					if (Marshal.IsComObject(comStream)) Marshal.ReleaseComObject(comStream);
					if (Marshal.IsComObject(resources)) Marshal.ReleaseComObject(resources);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine($"DEBUG: WPD download error: {ex.Message}");
				return false;
			}
		}

		private static void DoPreFocus()
		{
			try
			{
				// Saltar el enfoque si la cámara no está conectada.
				if (_camera == null || !_camera.IsConnected)
				{
					// Nothing is attempted, and _lastFocusOk keeps its value.
					Console.WriteLine("FOCUS_SKIP");
					return;
				}
				// El enfoque y el disparo comparten la misma conexión.
				_camera.AutoFocus();      // blocking — throws if focus not reached

				// Only mark _lastFocusOk if focus succeeded (no exception above).
				_lastFocusOk = DateTime.Now;
				Console.WriteLine("FOCUS_OK");
			}
			catch (Exception ex)
			{
				// Clearing the stamp makes the next capture focus again.
				_lastFocusOk = DateTime.MinValue;  // hard reset
				Console.WriteLine("FOCUS_ERR:" + ex.Message);
			}
		}

		private static void DoCapture(string targetPath)
		{
			if (_camera == null || !_camera.IsConnected)
			{
				Console.WriteLine("DEBUG: Auto-reconnecting...");
				// A silent reconnect prints none of DoConnect's CONNECTING, CONNECTED or
				// CONNECT_FAILED replies.
				DoConnect(true, null);
			}
			if (_camera == null)
			{
				Console.WriteLine("ERROR: Camera is null after reconnect attempt");
				return;
			}
			if (!_camera.IsConnected)
			{
				// The capture is still attempted when IsConnected reports false.
				Console.WriteLine("DEBUG: Warning - Camera state is Disconnected. Attempting capture anyway...");
			}

			Console.WriteLine("CAPTURING...");
			// Both are cleared before shooting so an event left over from an earlier shot cannot
			// end this wait. _camera_PhotoCaptured ignores events only while _captured is true.
			_captured = false;
			_lastCapturedFile = "";

			try
			{
				// Salta el autoenfoque si se acaba de enfocar (menos de 60 s), salvo en Sony y Fuji.
				try
				{
					// The focus stamp is cleared before shooting, so it is used only once. Focus
					// at time t, and a capture at t+30 s skips autofocus; a second capture at t+40
					// s focuses again. A capture that throws also uses up the stamp. Sony and Fuji
					// always take the full autofocus path.
					bool skipAf = (DateTime.Now - _lastFocusOk).TotalSeconds < 60 && !_isSony && !_isFuji;
					_lastFocusOk = DateTime.MinValue;   // consume: el siguiente disparo vuelve a enfocar
					if (skipAf)
					{
						Console.WriteLine("DEBUG: disparo sin autoenfoque (ya enfocado)");
						_camera.CapturePhotoNoAf();
					}
					else
					{
						_camera.CapturePhoto();
					}
				}
				catch (Exception ex)
				{
					// Sony: a failing CapturePhoto is tolerated; the WPD fallback follows.
					if (_isSony)
					{
						Console.WriteLine($"DEBUG: CapturePhoto failed for Sony (expected): {ex.Message}");
						Console.WriteLine("DEBUG: Will proceed to WPD fallback...");
					}
					else throw;  // Re-throw for non-Sony cameras
				}

				// Wait for the shot: 10 s para Fuji, 15 s para el resto.
				DateTime start = DateTime.Now;
				bool gotEvent = false;
				int eventTimeout = _isFuji ? 10 : 15;

				while ((DateTime.Now - start).TotalSeconds < eventTimeout)
				{
					// Pump the Windows message queue: camera events only arrive
					// while this STA thread processes its messages.
					System.Windows.Forms.Application.DoEvents();

					if (_captured) { gotEvent = true; break; }
					Thread.Sleep(5);
				}

				// Only Fuji and Sony get the WPD fallback; other brands end with TIMEOUT.
				if (!gotEvent && (_isFuji || _isSony))
				{
					string camName = _isSony ? "Sony" : "Fuji";
					Console.WriteLine($"DEBUG: PhotoCaptured event not received after {eventTimeout}s. ({camName})");
					Console.WriteLine($"DEBUG: Initiating WPD fallback for {camName}: disconnect -> WPD download -> reconnect");
					// Close DigiCamControl first, then WPD can access the device directly.
					try
					{
						// Run close on background thread so a blocking Close() cannot freeze main thread.
						Console.WriteLine("DEBUG: Closing DigiCamControl session (max 4s)...");
						// The handler is removed before closing so a late event cannot mark this
						// capture as done.
						_camera.PhotoCaptured -= _camera_PhotoCaptured;
						var cameraToClose = _camera;
						var closeThread = new System.Threading.Thread(() =>
						{
							try { cameraToClose.Close(); } catch (Exception ex2) { Console.WriteLine($"DEBUG: Close() inner exception: {ex2.Message}"); }
						});
						closeThread.IsBackground = true;
						closeThread.Start();
						// Join waits at most 4000 ms. On timeout the Close thread keeps running in
						// the background, and _camera is dropped anyway.
						bool closed = closeThread.Join(4000); // 4 second max
						if (closed)
							Console.WriteLine("DEBUG: DigiCamControl session closed cleanly");
						else
							Console.WriteLine("DEBUG: Close() timed out (4s) — forcing null to unblock camera");
					}
					catch (Exception ex) { Console.WriteLine($"DEBUG: Close error (continuing): {ex.Message}"); }
					_camera = null;

					// Give USB stack time to release handles
					GC.Collect();
					// Waiting for finalizers between the two collections lets objects that were
					// held only by finalizable wrappers be freed in the second pass.
					GC.WaitForPendingFinalizers();
					GC.Collect();

					Console.WriteLine("DEBUG: Waiting for USB release and WPD re-enumeration...");
					Thread.Sleep(2000);
					System.Windows.Forms.Application.DoEvents();

					// Refresh the WPD device list
					try
					{
						PortableDeviceApiLib.PortableDeviceManagerClass wpdManager = new PortableDeviceApiLib.PortableDeviceManagerClass();
						wpdManager.RefreshDeviceList();
						Console.WriteLine("DEBUG: WPD device list refreshed");
					}
					catch { }

					// Now try WPD download
					string tempDir = Path.GetTempPath();
					string wpdFile = WpdDownloadLatest(tempDir);
					if (wpdFile != null && File.Exists(wpdFile))
					{
						_lastCapturedFile = wpdFile;
						_captured = true;
						gotEvent = true;
						Console.WriteLine($"DEBUG: WPD fallback succeeded: {wpdFile}");
					}
					else
					{
						Console.WriteLine("DEBUG: WPD fallback failed");
					}

					// Reconnect DigiCamControl for next shot
					Console.WriteLine("DEBUG: Reconnecting DigiCamControl...");
					Thread.Sleep(500);
					// Reconnects whether or not the download worked, which also refreshes _isFuji
					// and _isSony. The file handled below comes from _lastCapturedFile, not from
					// the camera.
					DoConnect(true, null);
				}

				if (gotEvent)
				{
					string fullPath = _lastCapturedFile;
					// A relative name resolves against the current directory, so "DSC_0001.JPG"
					// becomes that file under the working folder.
					try { if (!Path.IsPathRooted(fullPath)) fullPath = Path.GetFullPath(fullPath); } catch { }

					// A missing captured file (a failed transfer or no path) is an error. With no
					// target path, the reply is SUCCESS with fullPath unchanged.
					if (!File.Exists(fullPath))
					{
						Console.WriteLine("CAPTURE_ERROR:File not found " + fullPath);
					}
					else if (!string.IsNullOrEmpty(targetPath))
					{
						bool moved = false;
						int retry = 0;
						// Up to 20 attempts with 100 ms pauses, plus 50 ms after a copy: roughly 2
						// to 3 s in all. Progress is logged every fifth attempt.
						while (retry < 20)
						{
							try
							{
								// File.Move on .NET Framework throws when the destination exists,
								// hence the delete first.
								if (File.Exists(targetPath)) File.Delete(targetPath);

								File.Move(fullPath, targetPath);
								moved = true;
								break;
							}
							catch (Exception ex)
							{
								try
								{
									// When Move fails, copy with overwrite and then delete the
									// source. A source that cannot be deleted throws here and
									// counts as a failed attempt.
									File.Copy(fullPath, targetPath, true);
									Thread.Sleep(50);
									if (File.Exists(targetPath))
									{
										File.Delete(fullPath);
										moved = true;
										break;
									}
								}
								catch { }

								Thread.Sleep(100);
								retry++;
								if (retry % 5 == 0)
								{
									Console.WriteLine($"DEBUG: Move retry {retry} Error: {ex.Message}");
								}
							}
						}

						if (moved)
							Console.WriteLine("SUCCESS:" + targetPath);
						else
						{
							Console.WriteLine($"DEBUG: Failed to move {fullPath} to {targetPath}");
							// If the file could not be moved, the reply still starts with SUCCESS
							// but carries the temp path. Callers must read the path from the reply
							// rather than assume targetPath.
							Console.WriteLine("SUCCESS:" + fullPath);
						}
					}
					else
					{
						Console.WriteLine("SUCCESS:" + fullPath);
					}
				}
				else
				{
					Console.WriteLine("TIMEOUT: Event not received");
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("CAPTURE_ERROR:" + ex.Message);
			}
		}

		private static void DoReset()
		{
			// With no camera there is nothing to clear, and the reply is still RESET_OK.
			if (_camera == null) { Console.WriteLine("RESET_OK"); return; }
			try
			{
				// Pump the message queue to clear any pending camera event.
				System.Windows.Forms.Application.DoEvents();
				// Events pumped here arrive while _captured still holds the last capture's value.
				// If it is true, they are released without a transfer. The flags are cleared only
				// afterwards.
				Thread.Sleep(100);
				System.Windows.Forms.Application.DoEvents();
				Thread.Sleep(100);
				System.Windows.Forms.Application.DoEvents();
				_captured = false;
				_lastCapturedFile = "";
				Console.WriteLine("RESET_OK");
			}
			catch (Exception ex)
			{
				Console.WriteLine("RESET_ERROR:" + ex.Message);
			}
		}

		/// <summary>
		/// Lista por WPD los JPEG de la carpeta DCIM de una Fuji/Sony sin descargarlos.
		/// Cierra la sesión de DigiCamControl y la vuelve a abrir al terminar.
		/// </summary>
		private static void DoPollFiles()
		{
			// The session is closed and reopened around the WPD listing, so a connected camera is
			// required.
			if (_camera == null) { Console.WriteLine("ERROR: No camera connected"); return; }

			Console.WriteLine("DEBUG: Listing files via WPD...");
			// Cerrar DigiCamControl para que WPD pueda abrir el dispositivo.
			try
			{
				_camera.PhotoCaptured -= _camera_PhotoCaptured;
				_camera.Close();
			}
			catch { }
			_camera = null;
			Thread.Sleep(2000);

			try
			{
				try
				{
					PortableDeviceManagerClass wpd = new PortableDeviceManagerClass();
					wpd.RefreshDeviceList();
					uint count = 0;
					wpd.GetDevices(null, ref count);
					if (count == 0)
					{
						Console.WriteLine("DEBUG: No WPD devices");
						Console.WriteLine("POLLFILES_DONE:0");
						return;
					}

					string[] ids = new string[count];
					wpd.GetDevices(ids, ref count);

					string deviceId = null;
					// Unlike WpdDownloadLatest, this has no single-device fallback.
					for (int i = 0; i < count; i++)
					{
						if (ids[i] != null && (ids[i].IndexOf("04CB", StringComparison.OrdinalIgnoreCase) >= 0 ||
						    ids[i].IndexOf("054C", StringComparison.OrdinalIgnoreCase) >= 0)) // Fuji = 04CB, Sony = 054C
						{
							deviceId = ids[i];
							break;
						}
					}

					if (deviceId == null)
					{
						Console.WriteLine("DEBUG: No Fuji/Sony device found via WPD");
						Console.WriteLine("POLLFILES_DONE:0");
						return;
					}

					PortableDeviceClass device = new PortableDeviceClass();
					IPortableDeviceValues clientInfo = (IPortableDeviceValues)new PortableDeviceTypesLib.PortableDeviceValuesClass();
					_tagpropertykey pkName; pkName.fmtid = new Guid("204D9F0C-2292-4080-9F42-40664E70F859"); pkName.pid = 2;
					clientInfo.SetStringValue(ref pkName, "ProxyCam");
					_tagpropertykey pkPid; pkPid.fmtid = new Guid("204D9F0C-2292-4080-9F42-40664E70F859"); pkPid.pid = 8;
					clientInfo.SetUnsignedIntegerValue(ref pkPid, 2);
					device.Open(deviceId, clientInfo);

					try
					{
						device.Content(out IPortableDeviceContent content);
						content.Properties(out IPortableDeviceProperties properties);

						// Searches three levels, fewer than the five WpdDownloadLatest uses.
						string dcimId = WpdFindFolder(content, properties, "DEVICE", "DCIM", 3);
						if (dcimId == null)
						{
							Console.WriteLine("DEBUG: DCIM not found");
							Console.WriteLine("POLLFILES_DONE:0");
							return;
						}

						var files = new List<string[]>(); // [objectId, objectName]
						WpdCollectJpegs(content, properties, dcimId, files);
						foreach (string[] file in files)
						{
							// One line per file, as "FILE:<name>|<object id>", then POLLFILES_DONE
							// with the count. -1 marks a WPD error, and 0 an empty or missing
							// folder.
							Console.WriteLine("FILE:" + file[1] + "|" + file[0]);
						}
						Console.WriteLine($"POLLFILES_DONE:{files.Count}");
					}
					finally
					{
						try { device.Close(); } catch { }
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("DEBUG: DoPollFiles WPD error: " + ex.Message);
					Console.WriteLine("POLLFILES_DONE:-1");
				}
			}
			finally
			{
				// Volver a conectar DigiCamControl
				Thread.Sleep(500);
				// Runs after every path above, the early returns included, so a reconnection is
				// always attempted.
				DoConnect(true, null);
			}
		}

		// --- HELPER: Convert Nikon PID to friendly model name ---
		private static string GetNikonModelName(string deviceId)
		{
			string dl = (deviceId ?? "").ToLower();
			int pidIdx = dl.IndexOf("pid_");
			// Needs "pid_" plus four characters. In "...vid_04b0&pid_0418..." the code is "0418",
			// which maps to "Nikon D90". The keys are lowercase because the ID was lowercased; IDs
			// without a full code give "Nikon Camera".
			if (pidIdx >= 0 && dl.Length >= pidIdx + 8)
			{
				string pid = dl.Substring(pidIdx + 4, 4);
				switch (pid)
				{
					case "0417": return "Nikon D40";
					case "041b": return "Nikon D40x";
					case "0415": return "Nikon D50";
					case "041c": return "Nikon D60";
					case "0412": return "Nikon D70";
					case "0411": return "Nikon D70s";
					case "0416": return "Nikon D80";
					case "0418": return "Nikon D90";
					case "041a": return "Nikon D3000";
					case "0421": return "Nikon D3100";
					case "0424": return "Nikon D3200";
					case "043a": return "Nikon D3300";
					case "0452": return "Nikon D3400";
					case "046d": return "Nikon D3500";
					case "0419": return "Nikon D5000";
					case "0427": return "Nikon D5100";
					case "042f": return "Nikon D5200";
					case "043b": return "Nikon D5300";
					case "043c": return "Nikon D5500";
					case "046c": return "Nikon D5600";
					case "0428": return "Nikon D7000";
					case "042c": return "Nikon D7100";
					case "0434": return "Nikon D7200";
					case "0451": return "Nikon D7500";
					case "0413": return "Nikon D300";
					case "0439": return "Nikon D300S";
					case "041e": return "Nikon D700";
					case "0420": return "Nikon D800";
					case "0423": return "Nikon D800E";
					case "0422": return "Nikon D810";
					case "042d": return "Nikon D810A";
					case "0435": return "Nikon D850";
					case "042a": return "Nikon D500";
					case "0426": return "Nikon D600";
					case "042e": return "Nikon D610";
					case "0441": return "Nikon D750";
					case "045a": return "Nikon D780";
					case "040c": return "Nikon D3";
					case "0414": return "Nikon D3X";
					case "041d": return "Nikon D3S";
					case "0432": return "Nikon D4";
					case "0444": return "Nikon D4S";
					case "044d": return "Nikon D6";
					case "044e": return "Nikon Z7";
					case "044f": return "Nikon Z6";
					case "0456": return "Nikon Z50";
					case "045b": return "Nikon Z6 II";
					case "045c": return "Nikon Z7 II";
					case "045d": return "Nikon Z fc";
					case "045e": return "Nikon Z9";
					case "045f": return "Nikon Z5";
					case "0462": return "Nikon Z30";
					case "0463": return "Nikon Z8";
					case "0464": return "Nikon Z6 III";
					case "0465": return "Nikon Z5 II";
					case "0466": return "Nikon Zf";
				}
			}
			return "Nikon Camera";
		}

		/// <summary>Older Nikon bodies whose capture settings are left at default.</summary>
		private static bool IsOldNikon(string cameraNameLower)
		{
			// Expects a lowercase name. The leading spaces require the model to follow a space, as
			// in "nikon d90". " d3 " also needs a trailing space, so a name ending in "d3" does
			// not match it.
			if (!cameraNameLower.Contains("nikon")) return false;
			return cameraNameLower.Contains(" d40")  || cameraNameLower.Contains(" d50") ||
			       cameraNameLower.Contains(" d60")  || cameraNameLower.Contains(" d70") ||
			       cameraNameLower.Contains(" d80")  || cameraNameLower.Contains(" d90") ||
			       cameraNameLower.Contains("d3000") || cameraNameLower.Contains("d3100") ||
			       cameraNameLower.Contains("d5000") || cameraNameLower.Contains("d5100") ||
			       cameraNameLower.Contains(" d300") || cameraNameLower.Contains(" d700") ||
			       cameraNameLower.Contains(" d3 ") || cameraNameLower.Contains(" d3s") ||
			       cameraNameLower.Contains(" d3x");
		}

		// ── Live View ─────────────────────────────────────────────────────────
		// Se pide un fotograma y se devuelve como JPEG en base64. Se reutiliza
		// la misma conexión de cámara que captura.

		private static void DoLiveViewStart()
		{
			if (_camera == null) { Console.WriteLine("LV_ERR:no_camera"); return; }
			try
			{
				// Iniciar is tried first; the library's live view starts only when it returns
				// false.
				if (LvCanonDirecto.Iniciar(_camera))
				{
					_liveViewActive = true;
					Console.WriteLine("LV_STARTED");
					return;
				}
				_camera.StartLiveView();
				_liveViewActive = true;
				Console.WriteLine("LV_STARTED");
			}
			catch (Exception ex)
			{
				// Line breaks in the message are replaced so each reply stays on one output line.
				Console.WriteLine("LV_ERR:" + ex.Message.Replace("\n", " ").Replace("\r", " "));
			}
		}

		private static void DoLiveViewStop()
		{
			if (_camera == null) { Console.WriteLine("LV_ERR:no_camera"); return; }
			try
			{
				// Stops whichever path is active.
				if (LvCanonDirecto.Activo) LvCanonDirecto.Parar();
				else _camera.StopLiveView();
				_liveViewActive = false;
				Console.WriteLine("LV_STOPPED");
			}
			catch (Exception ex)
			{
				Console.WriteLine("LV_ERR:" + ex.Message.Replace("\n", " ").Replace("\r", " "));
			}
		}

		private static void DoLiveViewFrame()
		{
			if (_camera == null) { Console.WriteLine("LV_ERR:no_camera"); return; }
			// LiveView directo de Canon si está activo.
			if (LvCanonDirecto.Activo)
			{
				byte[] jpDir = LvCanonDirecto.Fotograma();
				if (jpDir != null && jpDir.Length > 0)
					Console.WriteLine("LV:" + Convert.ToBase64String(jpDir));
				else
					Console.WriteLine("LV_ERR:empty");
				return;
			}
			if (!_liveViewActive)
			{
				// The library's live view is started on demand. A failure here is ignored, and the
				// frame read below reports the error.
				try { _camera.StartLiveView(); _liveViewActive = true; } catch { }
			}
			try
			{
				var lv = _camera.GetLiveViewImage();
				if (lv == null || lv.ImageData == null || lv.ImageData.Length == 0)
				{
					Console.WriteLine("LV_ERR:empty");
					return;
				}
				byte[] full = lv.ImageData;
				int jpegStart = lv.ImageDataPosition;
				// An out-of-range offset sends the whole buffer. With 1000 bytes and offset 24,
				// 976 bytes are encoded.
				if (jpegStart < 0 || jpegStart >= full.Length) jpegStart = 0;
				int jlen = full.Length - jpegStart;
				string b64 = Convert.ToBase64String(full, jpegStart, jlen);
				// Formato estable: siempre "LV:<base64 del JPEG>".
				Console.WriteLine("LV:" + b64);
			}
			catch (Exception ex)
			{
				Console.WriteLine("LV_ERR:" + ex.Message.Replace("\n", " ").Replace("\r", " "));
			}
		}
	}
}
