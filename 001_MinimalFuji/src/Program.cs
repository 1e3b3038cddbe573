/*
 * Probes a native camera library through P/Invoke. Main checks that the library file exists,
 * initializes it, then lists cameras over two interfaces, USB first and then NET. For each list it
 * hands the filled array and the returned count to ProcessCameras. ProcessCameras tries three ways
 * of opening each camera and closes every handle that opens. Init must succeed before any listing,
 * and Exit is skipped when Init fails or an exception escapes. Every result is only printed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MinimalFuji
{
    class Program
    {
        // Constants based on XAPI.h
        const int kXSDK_IF_USB = 0x00000001;
        const int kXSDK_Success = 0;
        const int XSDK_DSC_MODE_TETHER = 0x00000001;
        const string DLL_PATH = "XAPI.dll";
        const int kXSDK_IF_NET = 0x00000002;

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XSDK_Init(IntPtr context);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XSDK_Exit();

        /// <summary>
        /// Append treats pCount as in/out: it goes in as the array's capacity and comes back as the
        /// number of cameras written. [In, Out] copies the filled array back to managed memory.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XSDK_Append(int nInterface, string pContext, string pDummy, ref int pCount, [In, Out] XSDK_CameraList[] pCameraList);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XSDK_OpenEx(string pCameraName, out IntPtr phCamera, ref int pCameraMode, IntPtr pContext);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XSDK_Open(string pCameraName, out IntPtr phCamera);
        
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XSDK_Close(IntPtr hCamera);

        /// <summary>
        /// Pack = 1 with ANSI strings makes each element four inline 256-byte buffers plus a
        /// one-byte bool, 4*256+1 = 1025 bytes with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
        public struct XSDK_CameraList
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strProduct;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strSerialNo;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strIPAddress;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strFramework;
            [MarshalAs(UnmanagedType.I1)]
            public bool bValid;
        }

        static void Main(string[] args)
        {
            Console.WriteLine("=== MinimalFuji Check (XAPI - Open/Net) ===");
            
            // File.Exists looks only in the current working directory. When the file is absent,
            // Main returns before printing Done.
            if (!File.Exists(DLL_PATH)) {
                return;
            }

            try 
            {
                Console.WriteLine("Calling XSDK_Init...");
                int res = XSDK_Init(IntPtr.Zero);
                Console.WriteLine($"XSDK_Init: {res}");
                if (res != kXSDK_Success) return;

                // count must match the array length because Append overwrites it. That is why both
                // are set again before the NET call.
                int count = 10;
                var list = new XSDK_CameraList[10];
                
                // USB Check
                Console.WriteLine("Checking USB...");
                res = XSDK_Append(kXSDK_IF_USB, null, null, ref count, list);
                Console.WriteLine($"XSDK_Append(USB): {res}, Count: {count}");

                // A count of zero skips the open attempts for that interface.
                if (count > 0) ProcessCameras(list, count);

                // NET Check
                count = 10;
                list = new XSDK_CameraList[10]; // Reset
                Console.WriteLine("Checking NET...");
                res = XSDK_Append(kXSDK_IF_NET, null, null, ref count, list);
                Console.WriteLine($"XSDK_Append(NET): {res}, Count: {count}");

                if (count > 0) ProcessCameras(list, count);

                XSDK_Exit();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: " + ex.Message);
            }
            Console.WriteLine("Done.");
        }

        static void ProcessCameras(XSDK_CameraList[] cameras, int count)
        {
             for (int i = 0; i < count; i++)
            {
                string product = cameras[i].strProduct;
                Console.WriteLine($"Found: {product}");
                IntPtr hCamera;
                int mode = XSDK_DSC_MODE_TETHER;

                // mode is passed by ref, so the native call may rewrite it. That value then
                // carries into the next OpenEx for the same camera.
                int resOpen = XSDK_OpenEx(null, out hCamera, ref mode, IntPtr.Zero);
                Console.WriteLine($"  OpenEx(null): {resOpen}");
                // The handle is closed only after a successful open, so each attempt releases its
                // handle before the next one reuses hCamera.
                if (resOpen == kXSDK_Success) XSDK_Close(hCamera);

                resOpen = XSDK_OpenEx(product, out hCamera, ref mode, IntPtr.Zero);
                Console.WriteLine($"  OpenEx({product}): {resOpen}");
                if (resOpen == kXSDK_Success) XSDK_Close(hCamera);

                // Only this call catches EntryPointNotFoundException, raised when the DLL has no
                // such export. The same failure in the other imports reaches Main's catch instead.
                try
                {
                    resOpen = XSDK_Open(product, out hCamera);
                    Console.WriteLine($"  XSDK_Open({product}): {resOpen}");
                    if (resOpen == kXSDK_Success) XSDK_Close(hCamera);
                }
                catch (EntryPointNotFoundException)
                {
                    Console.WriteLine("  XSDK_Open: Not Found");
                }
            }
        }
    }
}
