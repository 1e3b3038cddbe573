// Stand-in for the camera library (CameraControl.Devices): connects the cameras of the rig
// described in ../../shared/STANDINS.md instead of real USB cameras.
using System.Collections.Generic;
using CameraControl.Devices.Others;
using CameraRig;

namespace CameraControl.Devices
{
    public delegate void CameraConnectedEventHandler(ICameraDevice cameraDevice);

    public class CameraDeviceManager
    {
        public CameraDeviceManager(string dataFolder) { }

        public bool DetectWebcams { get; set; } = true;

        public List<ICameraDevice> ConnectedDevices { get; } = new List<ICameraDevice>();

        public event CameraConnectedEventHandler CameraConnected;

        /// <summary>
        /// Drops the closed devices, then connects each rig camera not connected yet: not the ones
        /// seen only through WPD or the network, webcams only while DetectWebcams is set.
        /// </summary>
        public void ConnectToCamera()
        {
            ConnectedDevices.RemoveAll(d => !d.IsConnected);
            int canonIndex = 0;
            foreach (RigCamera cam in Rig.Read())
            {
                if (cam.Has("wpd")) continue;
                bool canon = cam.Model.StartsWith("Canon");
                // The EDSDK stand-in numbers the rig's Canons that are not wpd, in the same order.
                int index = canon ? canonIndex++ : -1;
                if (cam.Has("net") || (cam.Has("webcam") && !DetectWebcams)) continue;
                if (ConnectedDevices.Exists(d => d.SerialNumber == cam.Serial)) continue;
                ICameraDevice device = canon ? new CanonSDKBase(cam, index) : new RigCameraDevice(cam);
                ConnectedDevices.Add(device);
                CameraConnected?.Invoke(device);
            }
        }
    }
}
