using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using CameraControl.Devices;

/// <summary>
/// Directo SDK Canon para LiveView.
/// Lee directamente el frame JPEG desde la memoria del EDSDK.
/// </summary>
internal static class LvCanonDirecto
{
    // DLL del SDK.
    private const string D = "EDSDK.dll";

    // Propiedad EDSDK: activar stream de LiveView.
    // kEdsPropID_Evf_OutputDevice = 0x00000500
    private const uint PROP_EVF_OUTPUT = 0x00000500u;

    // ---------------- Estado ----------------
    private static IntPtr _cam    = IntPtr.Zero;   // EdsCameraRef
    private static IntPtr _stream = IntPtr.Zero;   // EdsStreamRef (memoria)
    private static IntPtr _evf    = IntPtr.Zero;   // EdsEvfImageRef

    /// <summary>True si el LiveView ya ha sido iniciado.</summary>
    public static bool Activo { get { return _cam != IntPtr.Zero; } }

    // ============================================================
    // Firmas EDSDK (usan IntPtr para las refs — deben coincidir en x64)
    // ============================================================
    [DllImport(D)] static extern uint EdsSetPropertyData(IntPtr r, uint id, int p, int sz, ref uint d);
    [DllImport(D)] static extern uint EdsGetPropertyData(IntPtr r, uint id, int p, int sz, out uint d);
    [DllImport(D)] static extern uint EdsCreateMemoryStream(ulong sz, out IntPtr s);
    [DllImport(D)] static extern uint EdsCreateEvfImageRef(IntPtr s, out IntPtr e);
    [DllImport(D)] static extern uint EdsDownloadEvfImage(IntPtr c, IntPtr e);
    [DllImport(D)] static extern uint EdsGetPointer(IntPtr s, out IntPtr p);
    [DllImport(D)] static extern uint EdsGetLength(IntPtr s, out ulong l);
    [DllImport(D)] static extern uint EdsRelease(IntPtr r);

    /// <summary>
    /// Extrae el puntero nativo EdsCameraRef de cam.Camera.Handle
    /// mediante reflexión (evita tener que referenciar tipos SDK de CameraManager).
    /// </summary>
    private static IntPtr ManejadorCanon(ICameraDevice cam)
    {
        try
        {
            // GetField without binding flags finds only public instance fields.
            FieldInfo fi = cam.GetType().GetField("Camera");
            if (fi == null) return IntPtr.Zero;
            object canocam = fi.GetValue(cam);
            if (canocam == null) return IntPtr.Zero;
            PropertyInfo pi = canocam.GetType().GetProperty("Handle");
            if (pi == null) return IntPtr.Zero;
            return (IntPtr)pi.GetValue(canocam, null);
        }
        catch { return IntPtr.Zero; }
    }

    /// <summary>
    /// Activa el stream de LiveView y crea los buffers de imagen.
    /// </summary>
    public static bool Iniciar(ICameraDevice cam)
    {
        try
        {
            // A repeat call returns true without touching the camera.
            if (Activo) return true;
            if (!cam.GetType().Name.StartsWith("CanonSDK")) return false;
            IntPtr h = ManejadorCanon(cam);
            if (h == IntPtr.Zero) return false;

            // 2 = EdsEvfOutputDevice.PC — envía el stream a la memoria del host
            uint flag = 2u;
            uint r0 = EdsSetPropertyData(h, PROP_EVF_OUTPUT, 0, 4, ref flag);
            if (r0 != 0u) return false;

            IntPtr s; uint r1 = EdsCreateMemoryStream(0UL, out s);
            if (r1 != 0u) return false;
            IntPtr e; uint r2 = EdsCreateEvfImageRef(s, out e);
            // Nothing is stored yet, so the stream would leak unless released here.
            if (r2 != 0u) { EdsRelease(s); return false; }

            // All three handles are stored together only after every step has succeeded, so Activo
            // never turns true after a partial start.
            _stream = s; _evf = e; _cam = h;
            return true;
        }
        catch { Liberar(); return false; }
    }

    /// <summary>
    /// Descarga el siguiente frame JPEG desde el EDSDK.
    /// Devuelve byte[] o null si no hay frame o hubo error.
    /// Reintenta cada 8 ms durante un máximo de 600 ms.
    /// </summary>
    public static byte[] Fotograma()
    {
        try
        {
            // Retries come about 8 ms apart, so at most about 600 / 8 = 75 attempts fit in the
            // window. The int subtraction on TickCount stays right across its wraparound.
            int t0 = Environment.TickCount;
            uint rc;
            // Reintentar hasta 600 ms
            do { rc = EdsDownloadEvfImage(_cam, _evf); if (rc == 0) break; Thread.Sleep(8); }
            while (Environment.TickCount - t0 < 600);

            // rc holds the result of the last attempt, so a nonzero value means the whole window
            // ran out.
            if (rc != 0u) return null;

            IntPtr p; ulong len;
            uint rp = EdsGetPointer(_stream, out p);
            uint rl = EdsGetLength(_stream, out len);
            if (rp != 0u || rl != 0u || len == 0UL) return null;

            // A length above int.MaxValue makes the cast negative, the allocation throws, and the
            // catch returns null.
            byte[] jpg = new byte[(int)len];
            Marshal.Copy(p, jpg, 0, (int)len);
            return jpg;
        }
        catch { return null; }
    }

    /// <summary>Desactiva el LiveView y libera los recursos EDSDK.</summary>
    public static void Parar()
    {
        // A failure to switch output off is ignored so that Liberar always runs.
        try { if (_cam != IntPtr.Zero) { uint o = 0u; EdsSetPropertyData(_cam, PROP_EVF_OUTPUT, 0, 4, ref o); } }
        catch { }
        Liberar();
    }

    /// <summary>Libera imagen y stream sin tocar la propiedad de salida.</summary>
    private static void Liberar()
    {
        try { if (_evf    != IntPtr.Zero) EdsRelease(_evf);    } catch { }
        try { if (_stream != IntPtr.Zero) EdsRelease(_stream); } catch { }
        // The camera ref is only forgotten, never released here, and clearing it makes Activo
        // false.
        _evf = IntPtr.Zero; _stream = IntPtr.Zero; _cam = IntPtr.Zero;
    }
}
