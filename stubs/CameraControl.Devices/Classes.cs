// Stand-in for the camera library (CameraControl.Devices.Classes): event arguments, settings
// and live-view frames.
using System.Collections.Generic;

namespace CameraControl.Devices.Classes
{
    public class PhotoCapturedEventArgs
    {
        public ICameraDevice CameraDevice { get; set; }
        public string FileName { get; set; }
        /// <summary>The file's bytes while it stays in memory, else the path of the card file.</summary>
        public object Handle { get; set; }
    }

    /// <summary>A capture setting: its value is always one of its values.</summary>
    public class PropertyValue
    {
        public PropertyValue(string name, string value, params string[] values)
        {
            Name = name;
            Value = value;
            Values = new List<string>(values);
        }

        public string Name { get; }
        public string Value { get; private set; }
        public List<string> Values { get; }

        public void SetValue(string value, bool notifyCamera)
        {
            if (Values.Contains(value)) Value = value;
        }
    }

    public class LiveViewData
    {
        public byte[] ImageData { get; set; }
        public int ImageDataPosition { get; set; }
    }
}
