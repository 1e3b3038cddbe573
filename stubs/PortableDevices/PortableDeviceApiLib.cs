// Stand-in for Windows Portable Devices (the PortableDeviceApiLib COM interop): lists the rig's
// cameras by their usb device id and shows each camera's memory card (the rig folder named after
// its serial) as device content. See ../../shared/STANDINS.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CameraRig;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace PortableDeviceApiLib
{
    public struct _tagpropertykey
    {
        public Guid fmtid;
        public uint pid;
    }

    public interface IPortableDeviceValues
    {
        void SetStringValue(ref _tagpropertykey key, string value);
        void SetUnsignedIntegerValue(ref _tagpropertykey key, uint value);
        void SetGuidValue(ref _tagpropertykey key, ref Guid value);
        void GetStringValue(ref _tagpropertykey key, out string value);
        void GetGuidValue(ref _tagpropertykey key, out Guid value);
        void GetSignedIntegerValue(ref _tagpropertykey key, out int value);
    }

    public interface IPortableDeviceKeyCollection
    {
        void Add(ref _tagpropertykey key);
    }

    public interface IEnumPortableDeviceObjectIDs
    {
        void Next(uint cObjects, out string pObjIDs, ref uint pcFetched);
    }

    public interface IPortableDeviceProperties
    {
        void GetValues(string objectId, IPortableDeviceKeyCollection keys, out IPortableDeviceValues values);
    }

    public interface IPortableDeviceResources
    {
        void GetStream(string objectId, ref _tagpropertykey key, uint mode, ref uint optimalBufferSize, out IStream stream);
    }

    public interface IPortableDeviceContent
    {
        void EnumObjects(uint flags, string parentId, IPortableDeviceValues filter, out IEnumPortableDeviceObjectIDs enumerator);
        void Properties(out IPortableDeviceProperties properties);
        void Transfer(out IPortableDeviceResources resources);
    }

    /// <summary>A stream of device data; the object also implements the COM IStream.</summary>
    public interface IStream { }

    public class PortableDeviceManagerClass
    {
        private string[] _ids = DeviceIds();

        /// <summary>The rig cameras that Windows Portable Devices lists: those with a usb device id.</summary>
        internal static IEnumerable<RigCamera> Listed()
        {
            return Rig.Read().Where(c => c.UsbId != "-" && !c.Has("net"));
        }

        /// <summary>With a null array gives the count; otherwise fills at most count ids.</summary>
        public void GetDevices(string[] pPnPDeviceIDs, ref uint pcPnPDeviceIDs)
        {
            if (pPnPDeviceIDs == null) { pcPnPDeviceIDs = (uint)_ids.Length; return; }
            uint n = (uint)Math.Min(Math.Min(pcPnPDeviceIDs, pPnPDeviceIDs.Length), _ids.Length);
            Array.Copy(_ids, pPnPDeviceIDs, n);
            pcPnPDeviceIDs = n;
        }

        public void RefreshDeviceList() { _ids = DeviceIds(); }

        private static string[] DeviceIds()
        {
            return Listed().Select(c => c.UsbId).ToArray();
        }
    }

    public class PortableDeviceClass
    {
        private RigCamera _camera;

        /// <summary>
        /// pClientInfo is not read, whereas the WPD API takes it to identify the calling
        /// application.
        /// </summary>
        public void Open(string pszPnPDeviceID, IPortableDeviceValues pClientInfo)
        {
            _camera = PortableDeviceManagerClass.Listed().FirstOrDefault(c => string.Equals(c.UsbId, pszPnPDeviceID, StringComparison.OrdinalIgnoreCase));
            if (_camera == null) throw new COMException("No such device: " + pszPnPDeviceID);
        }

        public void Content(out IPortableDeviceContent ppContent)
        {
            if (_camera == null) throw new COMException("The device is not open");
            ppContent = new CardContent(_camera.Card);
        }

        /// <summary>Carries out no command: the result holds E_NOTIMPL.</summary>
        public void SendCommand(uint dwFlags, IPortableDeviceValues pParameters, out IPortableDeviceValues ppResults)
        {
            // dwFlags and pParameters are not read, so every command gets this same result.
            var results = new PortableDeviceTypesLib.PortableDeviceValuesClass();
            results.Set(new _tagpropertykey { fmtid = new Guid("F0422A9C-5DC8-4440-B5BD-5DF28835658A"), pid = 1005 }, unchecked((int)0x80004001));
            ppResults = results;
        }

        public void Close() { _camera = null; }
    }

    /// <summary>
    /// The device's objects: DEVICE, its one storage, and below that the card's folders and files,
    /// each named by its path under the storage.
    /// </summary>
    internal class CardContent : IPortableDeviceContent, IPortableDeviceProperties, IPortableDeviceResources
    {
        private const string Storage = "STORAGE";
        private static readonly Guid ObjectProperties = new Guid("EF6B490D-5CD8-437A-AFFC-DA8B60EE4A3C");
        private readonly string _card;

        public CardContent(string card) { _card = card; }

        private string PathOf(string objectId)
        {
            if (objectId == Storage) return _card;
            if (!objectId.StartsWith(Storage + "/")) throw new COMException("No such object: " + objectId);
            return Path.Combine(_card, objectId.Substring(Storage.Length + 1));
        }

        public void EnumObjects(uint flags, string parentId, IPortableDeviceValues filter, out IEnumPortableDeviceObjectIDs enumerator)
        {
            var children = new List<string>();
            string folder = parentId == "DEVICE" ? null : PathOf(parentId);
            if (folder == null) children.Add(Storage);
            else if (Directory.Exists(folder))
            {
                var entries = Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).ToList();
                entries.Sort(StringComparer.Ordinal);
                children.AddRange(entries.Select(e => parentId + "/" + e));
            }
            enumerator = new ObjectIds(children);
        }

        public void Properties(out IPortableDeviceProperties properties) { properties = this; }

        public void Transfer(out IPortableDeviceResources resources) { resources = this; }

        /// <summary>4 the name, 7 the content type, 12 the original file name (files only).</summary>
        public void GetValues(string objectId, IPortableDeviceKeyCollection keys, out IPortableDeviceValues values)
        {
            string path = PathOf(objectId);
            bool folder = objectId == Storage || Directory.Exists(path);
            if (!folder && !File.Exists(path)) throw new COMException("No such object: " + objectId);
            string name = objectId == Storage ? "Memory card" : Path.GetFileName(path);
            string ext = Path.GetExtension(path).ToUpperInvariant();
            Guid type = objectId == Storage ? new Guid("99ED0160-17FF-4C44-9D98-1D7A6F941921")
                : folder ? new Guid("27E2E392-A111-48E0-AB0C-E17705A05F85")
                : ext == ".JPG" || ext == ".JPEG" ? new Guid("EF2107D5-A52A-4243-A26B-62D4176D7603")
                : new Guid("28D8D31E-249C-454E-AABC-34883168E634");
            var result = new PortableDeviceTypesLib.PortableDeviceValuesClass();
            foreach (_tagpropertykey key in ((PortableDeviceTypesLib.PortableDeviceKeyCollectionClass)keys).Keys)
            {
                if (key.fmtid != ObjectProperties) continue;
                if (key.pid == 4) result.Set(key, name);
                else if (key.pid == 7) result.Set(key, type);
                else if (key.pid == 12 && !folder) result.Set(key, name);
            }
            values = result;
        }

        public void GetStream(string objectId, ref _tagpropertykey key, uint mode, ref uint optimalBufferSize, out IStream stream)
        {
            // The resource key and mode are not read and the buffer size is fixed, whereas WPD
            // opens the resource the key names, in the mode given, and reports the driver's buffer
            // size.
            stream = new FileData(File.ReadAllBytes(PathOf(objectId)));
            optimalBufferSize = 65536;
        }
    }

    internal class ObjectIds : IEnumPortableDeviceObjectIDs
    {
        private readonly Queue<string> _ids;

        public ObjectIds(IEnumerable<string> ids) { _ids = new Queue<string>(ids); }

        public void Next(uint cObjects, out string pObjIDs, ref uint pcFetched)
        {
            // cObjects is not read: each call hands out at most one id, and gives a null id with a
            // count of 0 once all have been given. WPD hands out up to cObjects ids per call.
            pObjIDs = _ids.Count > 0 ? _ids.Dequeue() : null;
            pcFetched = pObjIDs == null ? 0u : 1u;
        }
    }

    /// <summary>A file's bytes, read through the COM IStream's Read; nothing else is offered.</summary>
    internal class FileData : IStream, ComTypes.IStream
    {
        private readonly MemoryStream _data;

        public FileData(byte[] data) { _data = new MemoryStream(data); }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int read = _data.Read(pv, 0, Math.Min(cb, pv.Length));
            if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, read);
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten) { throw new NotSupportedException(); }
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) { throw new NotSupportedException(); }
        public void SetSize(long libNewSize) { throw new NotSupportedException(); }
        public void CopyTo(ComTypes.IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
        public void Commit(int grfCommitFlags) { throw new NotSupportedException(); }
        public void Revert() { throw new NotSupportedException(); }
        public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        public void Stat(out ComTypes.STATSTG pstatstg, int grfStatFlag) { throw new NotSupportedException(); }
        public void Clone(out ComTypes.IStream ppstm) { throw new NotSupportedException(); }
    }
}

namespace PortableDeviceTypesLib
{
    using PortableDeviceApiLib;

    public class PortableDeviceValuesClass : IPortableDeviceValues
    {
        private readonly Dictionary<_tagpropertykey, object> _values = new Dictionary<_tagpropertykey, object>();

        internal void Set(_tagpropertykey key, object value) { _values[key] = value; }

        /// <summary>A value the object lacks throws, as the device does.</summary>
        private T Get<T>(_tagpropertykey key)
        {
            if (!_values.TryGetValue(key, out object value)) throw new COMException("Element not found");
            return (T)value;
        }

        public void SetStringValue(ref _tagpropertykey key, string value) { Set(key, value); }
        public void SetUnsignedIntegerValue(ref _tagpropertykey key, uint value) { Set(key, value); }
        public void SetGuidValue(ref _tagpropertykey key, ref Guid value) { Set(key, value); }
        public void GetStringValue(ref _tagpropertykey key, out string value) { value = Get<string>(key); }
        public void GetGuidValue(ref _tagpropertykey key, out Guid value) { value = Get<Guid>(key); }
        public void GetSignedIntegerValue(ref _tagpropertykey key, out int value) { value = Get<int>(key); }
    }

    public class PortableDeviceKeyCollectionClass : IPortableDeviceKeyCollection
    {
        internal List<_tagpropertykey> Keys { get; } = new List<_tagpropertykey>();

        public void Add(ref _tagpropertykey key) { Keys.Add(key); }
    }
}
