// Stand-in support: reads the camera rig that the stand-ins share ($CAMERA_RIG/cameras.txt,
// described in ../../shared/STANDINS.md). Compiled into the camera-library and WPD stand-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CameraRig
{
    /// <summary>One attached camera: "model name|serial|usb device id|options".</summary>
    internal class RigCamera
    {
        public string Model, Serial, UsbId;
        public string[] Options;

        public bool Has(string option) { return Options.Contains(option); }

        /// <summary>The camera's memory card: a folder of the rig named after the serial.</summary>
        public string Card { get { return Path.Combine(Rig.Folder, Serial); } }
    }

    internal static class Rig
    {
        public static string Folder { get { return Environment.GetEnvironmentVariable("CAMERA_RIG") ?? ""; } }

        /// <summary>The cameras of the rig, in file order; none when the rig is unset or missing.</summary>
        public static List<RigCamera> Read()
        {
            var list = new List<RigCamera>();
            string file = Path.Combine(Folder, "cameras.txt");
            if (Folder == "" || !File.Exists(file)) return list;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line == "" || line.StartsWith("#")) continue;
                string[] f = line.Split('|');
                if (f.Length < 4) continue;
                list.Add(new RigCamera
                {
                    Model = f[0].Trim(),
                    Serial = f[1].Trim(),
                    UsbId = f[2].Trim(),
                    Options = f[3].Split(',').Select(o => o.Trim()).Where(o => o != "").ToArray()
                });
            }
            return list;
        }
    }
}
