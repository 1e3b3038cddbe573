// Stand-in for the camera library (CameraControl.Devices): what the programs call on a camera.
using System.Collections.Generic;
using CameraControl.Devices.Classes;

namespace CameraControl.Devices
{
    public delegate void PhotoCapturedEventHandler(object sender, PhotoCapturedEventArgs eventArgs);

    public interface ICameraDevice
    {
        string DeviceName { get; }
        string SerialNumber { get; }
        string Manufacturer { get; }
        bool IsConnected { get; }
        bool CaptureInSdRam { get; set; }

        PropertyValue Mode { get; }
        PropertyValue IsoNumber { get; }
        PropertyValue ShutterSpeed { get; }
        PropertyValue FNumber { get; }
        PropertyValue WhiteBalance { get; }
        PropertyValue ExposureCompensation { get; }
        PropertyValue CompressionSetting { get; }
        List<PropertyValue> AdvancedProperties { get; }

        event PhotoCapturedEventHandler PhotoCaptured;

        void CapturePhoto();
        void CapturePhotoNoAf();
        void AutoFocus();
        void TransferFile(object handle, string path);
        void ReleaseResurce(object handle);
        void StartLiveView();
        void StopLiveView();
        LiveViewData GetLiveViewImage();
        void Close();
    }
}
