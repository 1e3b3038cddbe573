using System;
using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using CameraControl.Devices;
using CameraControl.Devices.Others;

/// <summary>
/// Vista en vivo directa por el EDSDK: la cámara entrega el fotograma de la
/// vista previa en JPEG, del que se mide la nitidez para enfocar por contraste.
/// </summary>
internal static class LvCanonDirecto
{
    private const string D = "EDSDK.dll";
    private const uint PROP_EVF_OUTPUT = 0x500;
    private const uint PROP_EVF_AFMODE = 0x50E;
    private const uint CMD_DO_EVF_AF = 0x102;

    /// <summary>
    /// Coste estimado de cada paso del enfoque (ms), con el que se reparte el
    /// presupuesto del AF rápido.
    /// </summary>
    private const int COSTE_PASO_MS = 270;      // dar un paso
    private const int COSTE_VUELTA_MS = 135;    // deshacer un paso

    [DllImport(D)] private static extern uint EdsSetPropertyData(IntPtr r, uint id, int p, int sz, ref uint d);
    [DllImport(D)] private static extern uint EdsGetPropertyData(IntPtr r, uint id, int p, int sz, out uint d);
    [DllImport(D)] private static extern uint EdsCreateMemoryStream(ulong sz, out IntPtr s);
    [DllImport(D)] private static extern uint EdsCreateEvfImageRef(IntPtr s, out IntPtr e);
    [DllImport(D)] private static extern uint EdsDownloadEvfImage(IntPtr c, IntPtr e);
    [DllImport(D)] private static extern uint EdsGetPointer(IntPtr s, out IntPtr p);
    [DllImport(D)] private static extern uint EdsGetLength(IntPtr s, out ulong l);
    [DllImport(D)] private static extern uint EdsRelease(IntPtr r);
    [DllImport(D)] private static extern uint EdsSendCommand(IntPtr c, uint cmd, int p);

    /// <summary>
    /// Pone el modo de enfoque de la vista previa en 1 y lanza el ciclo de
    /// enfoque de la propia cámara.
    /// </summary>
    public static string Enfocar()
    {
        if (!Activo) return "LV_AF_ERR:no_lv";
        try
        {
            uint modo = 1;
            // The result of setting the mode is only reported. Failure is decided by the AF
            // command alone.
            uint rm = EdsSetPropertyData(_cam, PROP_EVF_AFMODE, 0, 4, ref modo);
            uint r = EdsSendCommand(_cam, CMD_DO_EVF_AF, 1);
            if (r != 0) return "LV_AF_ERR:0x" + r.ToString("X") + " modo=0x" + rm.ToString("X");
            return "LV_AF_OK modo=0x" + rm.ToString("X");
        }
        catch (Exception ex) { return "LV_AF_ERR:" + ex.Message; }
    }

    // Comando EDS cualquiera, para explorar desde la consola cómo responde la
    // cámara; devuelve el código de retorno y lo que tardó.
    public static string Bruto(ICameraDevice dev, uint cmd, int p)
    {
        // The live-view handle is used when active; otherwise it is read from the device.
        IntPtr c = _cam != IntPtr.Zero ? _cam : (dev == null ? IntPtr.Zero : ManejadorCanon(dev));
        if (c == IntPtr.Zero) return "LV_CMD_ERR:no_cam";
        try
        {
            int t0 = Environment.TickCount;
            uint r = EdsSendCommand(c, cmd, p);
            return "LV_CMD cmd=0x" + cmd.ToString("X") + " p=" + p + " r=0x" + r.ToString("X") + " ms=" + (Environment.TickCount - t0);
        }
        catch (Exception ex) { return "LV_CMD_ERR:" + ex.Message; }
    }

    /// <summary>
    /// Lectura/escritura de UNA propiedad del EDSDK (valor de 4 bytes) y
    /// devolución de lo que contesta la cámara.
    /// </summary>
    public static string PropBruta(ICameraDevice dev, uint id, int val, bool escribir)
    {
        IntPtr c = _cam != IntPtr.Zero ? _cam : (dev == null ? IntPtr.Zero : ManejadorCanon(dev));
        if (c == IntPtr.Zero) return "LV_PROP_ERR:no_cam";
        try
        {
            uint d = 0, r;
            if (escribir)
            {
                d = (uint)val;
                r = EdsSetPropertyData(c, id, 0, 4, ref d);
                return "LV_PROP set id=0x" + id.ToString("X") + " v=" + val + " r=0x" + r.ToString("X");
            }
            r = EdsGetPropertyData(c, id, 0, 4, out d);
            return "LV_PROP get id=0x" + id.ToString("X") + " r=0x" + r.ToString("X") + " v=" + d;
        }
        catch (Exception ex) { return "LV_PROP_ERR:" + ex.Message; }
    }

    public static string MoverEnfoque(int paso)   // 0x8000 | tamaño = hacia atrás
    {
        if (!Activo) return "LV_LENS_ERR:no_lv";
        try
        {
            uint r = EdsSendCommand(_cam, 0x103, paso);
            return r == 0 ? "LV_LENS_OK" : "LV_LENS_ERR:0x" + r.ToString("X");
        }
        catch (Exception ex) { return "LV_LENS_ERR:" + ex.Message; }
    }


    // ---- Enfoque por contraste ----
    // El enfoque se hace desde NUESTRO lado, sobre las propias fotos de vista
    // previa: se mueve el enfoque unos cuantos pasos, se calcula la nitidez en
    // una zona del encuadre y se vuelve al máximo. La zona la eligen los
    // operadores con un rectángulo sobre el vídeo; mientras no la eligen vale
    // la zona central por defecto.
    // Zona de medición por defecto (fracciones del encuadre) y umbral de cambio.
    private static double _rx = 0.25, _ry = 0.20, _rw = 0.50, _rh = 0.60;
    private static double _umbral = 0.02;

    /// <summary>Recibe la zona en milésimas del encuadre (x, y, ancho, alto) y,
    /// opcionalmente, el umbral en milésimas; lo que no sea válido queda por defecto.</summary>
    public static void PonerZona(string[] partes, int desde)
    {
        // Valores de partida: la zona central y el umbral del 2 %.
        _rx = 0.25; _ry = 0.20; _rw = 0.50; _rh = 0.60;
        _umbral = 0.02;
        try
        {
            int um;
            // The threshold is read independently of the zone. For example, 5..500 thousandths
            // becomes 0.005..0.5.
            if (partes.Length >= desde + 5 && int.TryParse(partes[desde + 4], out um) && um >= 5 && um <= 500) _umbral = um / 1000.0;
            if (partes.Length >= desde + 4)
            {
                int x, y, ww, h;
                if (int.TryParse(partes[desde], out x) && int.TryParse(partes[desde + 1], out y)
                    && int.TryParse(partes[desde + 2], out ww) && int.TryParse(partes[desde + 3], out h)
                    && ww >= 30 && h >= 30 && x >= 0 && y >= 0 && x + ww <= 1000 && y + h <= 1000)
                {
                    _rx = x / 1000.0; _ry = y / 1000.0; _rw = ww / 1000.0; _rh = h / 1000.0;
                }
            }
        }
        catch { }
    }

    /// <summary>Nitidez del fotograma en la zona elegida: energía del gradiente.</summary>
    private static double Nitidez(byte[] jpg)
    {
        try
        {
            using (MemoryStream ms = new MemoryStream(jpg))
            using (Bitmap full = new Bitmap(ms))
            {
                int W = full.Width, H = full.Height;
                // For example, a 1920×1280 frame with the default zone gives x=480, y=256, w=960,
                // h=768.
                int x = (int)(W * _rx), y = (int)(H * _ry);
                int w = (int)(W * _rw), h = (int)(H * _rh);
                if (w < 24) w = 24;
                if (h < 24) h = 24;
                // The zone is first enlarged to at least 24 px, then shifted back inside the
                // frame, and only then clamped at 0.
                if (x + w > W) x = W - w;
                if (y + h > H) y = H - h;
                if (x < 0) x = 0;
                if (y < 0) y = 0;
                Rectangle r = new Rectangle(x, y, w, h);
                BitmapData data = full.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                int rw = r.Width, rh = r.Height, stride = data.Stride;
                byte[] px = new byte[stride * rh];
                Marshal.Copy(data.Scan0, px, 0, px.Length);
                full.UnlockBits(data);
                // Gradiente del canal verde, muestreado cada dos píxeles.
                double s = 0; long n = 0;
                // Starting at 1 and stopping before rh-1 and rw-1 keeps every neighbour read
                // inside the locked rectangle. A 100×100 zone gives 49×49 samples.
                for (int yy = 1; yy < rh - 1; yy += 2)
                {
                    int row = yy * stride;
                    for (int xx = 1; xx < rw - 1; xx += 2)
                    {
                        int ix = row + xx * 3;
                        // The bitmap is locked as 24bpp, so bytes run B,G,R: ix points at pixel
                        // xx's blue byte. ix+4 and ix-2 are the green bytes of pixels xx+1 and
                        // xx-1, and ix±stride+1 are the greens of the rows below and above, giving
                        // central differences.
                        int gx = px[ix + 4] - px[ix - 2];
                        int gy = px[ix + stride + 1] - px[ix - stride + 1];
                        s += gx * gx + gy * gy; n++;
                    }
                }
                return n > 0 ? s / n : 0;
            }
        }
        catch { return 0; }
    }

    private static double Medir()
    {
        Fotograma();                       // descarta el fotograma, a veces obsoleto, que deja el SDK tras el avance
        byte[] jpg = Fotograma();
        if (jpg == null) return 0;
        // Every measured frame is also written to standard output as a base64 "LV:" line, so each
        // measurement pays for that write too.
        Console.WriteLine("LV:" + Convert.ToBase64String(jpg));
        return Nitidez(jpg);
    }

    /// <summary>Varias muestras, mediana: un solo cuadro puede mentir.</summary>
    private static double MedirN(int n)
    {
        double[] muestras = new double[n];
        for (int i = 0; i < n; i++) muestras[i] = Medir();
        Array.Sort(muestras);
        // n must be at least 1. With an odd n this is the median, and with an even n it is the
        // upper middle value.
        return muestras[n / 2];
    }

    // Un paso de enfoque con el tamaño dado (1 el más corto, 3 el más largo):
    // tamaño hacia adelante, 0x8000 | tamaño hacia atrás, y una pausa para que
    // el objetivo termine de moverse.
    private static void Paso(int dir, int tam)
    {
        EdsSendCommand(_cam, 0x103, dir > 0 ? tam : (0x8000 | tam));
        // The longest step gets a longer settle time (200 ms) than the others (120 ms).
        Thread.Sleep(tam == 3 ? 200 : 120);
    }
    private static void Ir(int desde, int hasta, int tam)
    {
        int pasos = hasta - desde;
        // Only the net difference is walked, in its sign's direction; equal positions do nothing.
        for (int i = 0; i < Math.Abs(pasos); i++) Paso(Math.Sign(pasos), tam);
    }

    /// <summary>
    /// Camina hacia uno de los lados del enfoque mientras la nitidez SUBA: parte
    /// de la posición actual y se detiene sola tras «paciencia» pasos seguidos
    /// que no mejoran, por si hay mesetas.
    /// </summary>
    private static void Buscar(int dir, int tam, int paciencia, int maxPasos, int limiteMs, int t0, ref int pos, ref int mejorPos, ref double mejor)
    {
        int sinMejora = 0;
        for (int i = 0; i < maxPasos && Environment.TickCount - t0 < limiteMs && !Abortar; i++)
        {
            Paso(dir, tam);
            pos += dir;
            double m = Medir();
            // With the default threshold, a step must beat the best value by more than 1 % to
            // count.
            if (m > mejor * (1 + _umbral / 2))
            {
                mejor = m; mejorPos = pos; sinMejora = 0;
            }
            else if (++sinMejora >= paciencia)
            {
                return;                          // pasamos el máximo
            }
        }
    }

    private static int _ultimaDir = -1;

    /// <summary>
    /// Una etapa: camina hacia un lado desde la posición actual; si no hay
    /// mejora vuelve y camina al otro. Termina en la mejor posición encontrada.
    /// </summary>
    private static double Etapa(int tam, int paciencia, int maxPasos, int limiteMs, int t0, double mejor, int primeraDir)
    {
        int pos = 0, mejorPos = 0;
        Buscar(primeraDir, tam, paciencia, maxPasos, limiteMs, t0, ref pos, ref mejorPos, ref mejor);
        // mejorPos still 0 means the first side brought no gain. The lens returns to the start
        // before trying the other side, so pos stays relative to the same origin.
        if (mejorPos == 0 && Environment.TickCount - t0 < limiteMs)
        {
            Ir(pos, 0, tam);
            pos = 0;
            Buscar(-primeraDir, tam, paciencia, maxPasos, limiteMs, t0, ref pos, ref mejorPos, ref mejor);
        }
        // When neither side improved, mejorPos is 0 and this returns to the starting point.
        Ir(pos, mejorPos, tam);                  // vuelta al mejor punto encontrado
        return mejor;
    }

    /// <summary>
    /// Enfoque por contraste en dos fases: un barrido con pasos grandes durante
    /// tres cuartos del presupuesto y un ajuste fino con pasos pequeños. Indica
    /// «plano» si la nitidez apenas cambió durante el barrido.
    /// </summary>
    public static string AutoEnfoque(int limiteMs)
    {
        if (!Activo) return "LV_AF_ERR:no_lv";
        // Elapsed time is taken as an int difference of TickCount, which stays correct across its
        // wrap-around in unchecked arithmetic.
        int t0 = Environment.TickCount;
        Abortar = false;
        try
        {
            while (Fotograma() == null && Environment.TickCount - t0 < 1500) Thread.Sleep(30);
            // Above a 5 % threshold, the starting value is the median of three readings rather
            // than a single frame.
            double m0 = _umbral > 0.05 ? MedirN(3) : Medir();
            int dir = _ultimaDir;                // la dirección que funcionó la última vez
            int tam = 2;                         // pasos grandes; tras dos mejoras, el más largo
            int sinMejora = 0, mejoras = 0;
            bool cambiado = false;
            double mejor = m0;
            double maxExc = 0;                   // mayor cambio relativo de nitidez visto durante el barrido
            // For example, a 4000 ms budget leaves 3000 ms for the coarse sweep and the rest for
            // the fine stage.
            int limGordo = limiteMs * 3 / 4;
            while (Environment.TickCount - t0 < limGordo && !Abortar)
            {
                Paso(dir, tam);
                double m = Medir();
                // Dividing by at least 1 avoids a division by zero when the first measurement
                // fails and returns 0.
                maxExc = Math.Max(maxExc, Math.Abs(m - m0) / Math.Max(m0, 1));
                if (m > mejor * (1 + _umbral / 2))
                {
                    mejor = m;
                    sinMejora = 0;
                    if (++mejoras >= 2) tam = 3;
                }
                else if (++sinMejora >= 2)
                {
                    // Every step counted in sinMejora was taken at the current tam, because tam
                    // only grows on an improvement, which also resets sinMejora. Undoing them at
                    // tam therefore returns to the best point.
                    for (int i = 0; i < sinMejora; i++) Paso(-dir, tam);   // deshace los pasos que no mejoraron
                    if (mejoras == 0 && !cambiado)
                    {
                        dir = -dir;              // la primera dirección no mejoró: se prueba la otra
                        cambiado = true;
                        sinMejora = 0;
                    }
                    else break;
                }
            }
            // El tiempo o el aborto cortaron el barrido tras un paso que no mejoró: se deshace.
            if (sinMejora == 1) Paso(-dir, tam);
            _ultimaDir = dir;
            // Ajuste fino con pasos pequeños alrededor del punto alcanzado.
            if (Environment.TickCount - t0 < limiteMs && !Abortar)
                Etapa(1, 2, 6, limiteMs, t0, Medir(), -dir);
            double m2 = Medir();
            // Flat means the best value rose by no more than max(5 %, umbral/2) and no sample
            // moved more than max(15 %, 1.6·umbral) from m0. With the default 0.02 these are 5 %
            // and 15 %.
            bool plano = mejor <= m0 * (1 + Math.Max(0.05, _umbral / 2)) && maxExc < Math.Max(0.15, 1.6 * _umbral);
            return "LV_AF_OK inicio=" + m0.ToString("F0") + " fin=" + m2.ToString("F0") + " ms=" + (Environment.TickCount - t0) + (Abortar ? " abortado" : "") + (plano ? " plano" : "");
        }
        catch (Exception ex) { return "LV_AF_ERR:" + ex.Message; }
    }

    public static void FinEnfoque()
    {
        if (!Activo) return;
        // Parameter 0 ends the AF cycle started by Enfocar with parameter 1.
        try { EdsSendCommand(_cam, CMD_DO_EVF_AF, 0); } catch { }
    }

    /// <summary>Enfoque rápido dentro de un presupuesto fijo: pasos grandes hacia el
    /// lado que funcionó la última vez (o el otro si no mejora) y luego pasos pequeños.</summary>
    public static string AutoEnfoqueRapido(int limiteMs)
    {
        if (!Activo) return "LV_AF_ERR:no_lv";
        int t0 = Environment.TickCount, fin = t0 + limiteMs, n = 0;
        Abortar = false;
        try
        {
            while (Fotograma() == null && Environment.TickCount - t0 < 600) Thread.Sleep(30);
            double m0 = _umbral > 0.05 ? MedirN(3) : Medir();
            double mejor = m0;
            // _ultimaDir starts at -1, so the first run goes backwards.
            int dir = _ultimaDir >= 0 ? 1 : -1;
            bool ok = Lado(dir, 2, fin, ref mejor, ref n);
            if (!ok) { dir = -dir; ok = Lado(dir, 2, fin, ref mejor, ref n); }
            if (ok) _ultimaDir = dir;
            // The fine pass only runs if more than 800 ms are left.
            if (fin - Environment.TickCount > 800) { if (!Lado(1, 1, fin, ref mejor, ref n)) Lado(-1, 1, fin, ref mejor, ref n); }
            double m1 = Medir();
            // Resetting mejor to the current reading lets the retry accept any gain over where the
            // lens actually is, instead of over a peak it has drifted away from.
            if (m1 < mejor * 0.9 && fin - Environment.TickCount > 450) { mejor = m1; if (!Lado(1, 1, fin, ref mejor, ref n)) Lado(-1, 1, fin, ref mejor, ref n); m1 = Medir(); }
            return "LV_AF_OK inicio=" + m0.ToString("F0") + " fin=" + m1.ToString("F0") + " ms=" + (Environment.TickCount - t0) + " pasos=" + n;
        }
        catch (Exception ex) { return "LV_AF_ERR:" + ex.Message; }
    }

    /// <summary>Recorre un lado mientras el presupuesto lo permita y la nitidez mejore,
    /// deshaciendo al final los pasos que no mejoraron. Devuelve si algún paso fue bueno.</summary>
    private static bool Lado(int dir, int tam, int fin, ref double mejor, ref int pasos)
    {
        List<int> dados = new List<int>();
        int mi = 0;                            // pasos ya aceptados
        bool cambiado = false;
        while (true)
        {
            // Coste del siguiente paso, de su vuelta y de deshacer los pendientes.
            int coste = (tam == 3 ? 350 : COSTE_PASO_MS) + (tam == 3 ? 215 : COSTE_VUELTA_MS);
            for (int j = mi; j < dados.Count; j++) coste += dados[j] == 3 ? 215 : COSTE_VUELTA_MS;
            if (fin - Environment.TickCount <= coste + 60 || Abortar) break;
            Paso(dir, tam);
            dados.Add(tam);
            ++pasos;
            double m = Medir();
            // Acceptance here needs the full umbral (2 % by default), while Buscar and AutoEnfoque
            // accept a gain of umbral/2.
            if (m > mejor * (1 + _umbral))
            {
                mejor = m;
                mi = dados.Count;              // quedarse: son pasos aceptados
                cambiado = true;
            }
            else break;                        // empeora un paso: hasta aquí llegó
        }
        // Steps are undone in reverse order, each with the size it was taken at.
        for (int j = dados.Count - 1; j >= mi; --j) Paso(-dir, dados[j]);  // deshace los pasos que no mejoraron
        return cambiado;
    }

    public static bool Activo
    {
        get { return _cam != IntPtr.Zero; }
    }

    /// <summary>Manejador EDSDK de la cámara, leído por reflexión del dispositivo.</summary>
    private static IntPtr ManejadorCanon(ICameraDevice cam)
    {
        try
        {
            FieldInfo campo = cam.GetType().GetField("Camera");
            if (campo == null) return IntPtr.Zero;
            object camara = campo.GetValue(cam);
            if (camara == null) return IntPtr.Zero;
            PropertyInfo manejador = camara.GetType().GetProperty("Handle");
            if (manejador == null) return IntPtr.Zero;
            // Any missing field or property, null value or non-IntPtr handle yields IntPtr.Zero.
            return (IntPtr)manejador.GetValue(camara, null);
        }
        catch { return IntPtr.Zero; }
    }

    /// <summary>Activa la salida de la vista en vivo hacia el PC y prepara el flujo del fotograma.</summary>
    public static bool Iniciar(ICameraDevice cam)
    {
        try
        {
            if (Activo) return true;
            // Only device classes whose type name starts with "CanonSDK" are driven through the
            // EDSDK here.
            if (!cam.GetType().Name.StartsWith("CanonSDK")) return false;
            IntPtr c = ManejadorCanon(cam);
            if (c == IntPtr.Zero) return false;
            uint salida = 2;
            // Output 2 sends the live view to the PC; Parar sets it back to 0.
            if (EdsSetPropertyData(c, PROP_EVF_OUTPUT, 0, 4, ref salida) != 0) return false;
            IntPtr s;
            if (EdsCreateMemoryStream(0, out s) != 0) return false;
            IntPtr e;
            if (EdsCreateEvfImageRef(s, out e) != 0)
            {
                // The stream is released here because it is not yet stored in a field that Liberar
                // would free.
                EdsRelease(s);
                return false;
            }
            _stream = s;
            _evf = e;
            // The handle is stored last, so Activo only turns true once the stream and image ref
            // exist.
            _cam = c;
            return true;
        }
        catch
        {
            Liberar();
            return false;
        }
    }

    /// <summary>Descarga el fotograma actual de la vista en vivo (JPEG), reintentando hasta 600 ms.</summary>
    public static byte[] Fotograma()
    {
        try
        {
            int t0 = Environment.TickCount;
            uint r;
            do
            {
                // Retries every 8 ms for up to 600 ms before giving up with null.
                r = EdsDownloadEvfImage(_cam, _evf);
                if (r == 0) break;
                Thread.Sleep(8);
            } while (Environment.TickCount - t0 < 600);
            if (r != 0) return null;
            IntPtr p;
            ulong len;
            if (EdsGetPointer(_stream, out p) != 0 || EdsGetLength(_stream, out len) != 0 || len == 0) return null;
            byte[] jpg = new byte[(int)len];
            Marshal.Copy(p, jpg, 0, (int)len);
            return jpg;
        }
        catch { return null; }
    }

    public static void Parar()
    {
        try
        {
            if (_cam != IntPtr.Zero)
            {
                uint salida = 0;
                EdsSetPropertyData(_cam, PROP_EVF_OUTPUT, 0, 4, ref salida);
            }
        }
        catch { }
        Liberar();
    }

    private static void Liberar()
    {
        // The image ref is released before the stream it was created from.
        try { if (_evf != IntPtr.Zero) EdsRelease(_evf); } catch { }
        try { if (_stream != IntPtr.Zero) EdsRelease(_stream); } catch { }
        _evf = IntPtr.Zero;
        _stream = IntPtr.Zero;
        // The camera handle is only cleared, not released: it belongs to the device object it was
        // read from.
        _cam = IntPtr.Zero;
    }

    /// <summary>
    /// Set from another thread to stop the focus loops. Each AF run clears it at its start.
    /// </summary>
    public static volatile bool Abortar = false;
    private static IntPtr _cam = IntPtr.Zero;
    private static IntPtr _stream = IntPtr.Zero;
    private static IntPtr _evf = IntPtr.Zero;
}
