/*
 * Loads the vendor EDSDK.dll through P/Invoke, starts the SDK, asks it for the list of connected
 * cameras, and prints each returned status code in hex along with the camera count. Each later
 * step runs only if the previous call returned zero, and the camera list is released before the
 * SDK is terminated.
 */
using System;
using System.Runtime.InteropServices;

namespace MinimalCanon
{
    class Program
    {
        /// <summary>
        /// A missing or unloadable DLL throws on the first call, and the catch below reports it.
        /// </summary>
        [DllImport("vendor\\CameraProxy\\EDSDK.dll")]
        public static extern uint EdsInitializeSDK();

        [DllImport("vendor\\CameraProxy\\EDSDK.dll")]
        public static extern uint EdsTerminateSDK();

        [DllImport("vendor\\CameraProxy\\EDSDK.dll")]
        public static extern uint EdsGetCameraList(out IntPtr list);

        [DllImport("vendor\\CameraProxy\\EDSDK.dll")]
        public static extern uint EdsGetChildCount(IntPtr inRef, out uint outCount);

        [DllImport("vendor\\CameraProxy\\EDSDK.dll")]
        public static extern uint EdsRelease(IntPtr inRef);

        static void Main(string[] args)
        {
            Console.WriteLine("MinimalCanon Check:");
            try
            {
                uint err = EdsInitializeSDK();
                Console.WriteLine("EdsInitializeSDK: " + err.ToString("X"));

                if (err == 0)
                {
                    IntPtr list;
                    err = EdsGetCameraList(out list);
                    Console.WriteLine("EdsGetCameraList: " + err.ToString("X"));
                    
                    if (err == 0)
                    {
                        uint count;
                        // The count is printed whether or not this call returned zero.
                        err = EdsGetChildCount(list, out count);
                        Console.WriteLine("EdsGetChildCount: " + err.ToString("X"));
                        Console.WriteLine("CAMERAS FOUND: " + count);
                        EdsRelease(list);
                    }
                    // Termination runs only when initialization returned zero.
                    EdsTerminateSDK();
                }
            }
            catch(Exception e)
            {
                Console.WriteLine("CRASH: " + e.Message);
                Console.WriteLine("Stack: " + e.StackTrace);
            }
            Console.WriteLine("Done.");
        }
    }
}
