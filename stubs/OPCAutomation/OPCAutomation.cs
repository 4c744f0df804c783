/*
 * Stand-in for the OPC DA automation server: the OPC automation wrapper is a Windows COM library
 * that talks to a device gateway, and neither can be had here. An OPCDevice registered under a
 * server name plays the gateway in this process; whoever plays the device (the example, a test)
 * sets its items' values. Connecting to a name that no device is registered under fails.
 */
using System.Collections;
using System.Collections.Concurrent;

namespace OPCAutomation
{
    public enum OPCDataSource
    {
        OPCCache = 1,
        OPCDevice = 2
    }

    public delegate void DIOPCServerEvent_ServerShutDownEventHandler(string Reason);

    /// <summary>
    /// The device behind a server name: its items (id and value) and the servers connected to it.
    /// </summary>
    public class OPCDevice
    {
        private static readonly ConcurrentDictionary<string, OPCDevice> Devices = new ConcurrentDictionary<string, OPCDevice>();
        internal readonly ConcurrentDictionary<string, object> Items = new ConcurrentDictionary<string, object>();
        internal readonly ConcurrentDictionary<OPCServer, bool> Servers = new ConcurrentDictionary<OPCServer, bool>();

        /// <summary>Makes a device answer under the server name.</summary>
        public static OPCDevice Register(string progId) => Devices[progId] = new OPCDevice();

        public static void Unregister(string progId) => Devices.TryRemove(progId, out _);

        internal static OPCDevice Find(string progId) =>
            Devices.TryGetValue(progId, out var device) ? device : throw new InvalidOperationException("OPC server not found: " + progId);

        /// <summary>How many times a client has connected.</summary>
        public int Connections { get; internal set; }

        public void SetValue(string itemId, object value) => Items[itemId] = value;

        /// <summary>Drops every connection and tells its client why.</summary>
        public void ShutDown(string reason)
        {
            foreach (var server in Servers.Keys)
            {
                server.Disconnect();
                server.RaiseShutDown(reason);
            }
        }
    }

    public class OPCServer
    {
        private OPCDevice device;

        public event DIOPCServerEvent_ServerShutDownEventHandler ServerShutDown;

        public OPCGroups OPCGroups { get; private set; }

        public void Connect(string progId, object node = null)
        {
            device = OPCDevice.Find(progId);
            device.Servers[this] = true;
            device.Connections++;
            OPCGroups = new OPCGroups(device);
        }

        public void Disconnect()
        {
            if (device == null) return;
            device.Servers.TryRemove(this, out _);
            foreach (var group in OPCGroups.Groups) group.IsActive = false;
            device = null;
        }

        public OPCBrowser CreateBrowser() => new OPCBrowser(device ?? throw new InvalidOperationException("Not connected"));

        internal void RaiseShutDown(string reason) => ServerShutDown?.Invoke(reason);
    }

    /// <summary>Lists the device's item ids.</summary>
    public class OPCBrowser : IEnumerable
    {
        private readonly OPCDevice device;
        private bool leafs;

        internal OPCBrowser(OPCDevice device) { this.device = device; }

        public void ShowLeafs(bool flat = false) => leafs = true;

        public string GetItemID(string leaf) => leaf;

        public IEnumerator GetEnumerator() => (leafs ? device.Items.Keys.OrderBy(k => k).ToList() : new List<string>()).GetEnumerator();
    }

    public class OPCGroups
    {
        private readonly OPCDevice device;
        internal readonly List<OPCGroup> Groups = new List<OPCGroup>();

        internal OPCGroups(OPCDevice device) { this.device = device; }

        public OPCGroup Add(string name)
        {
            var group = new OPCGroup(device, name);
            Groups.Add(group);
            return group;
        }
    }

    public class OPCGroup
    {
        private readonly OPCDevice device;

        internal OPCGroup(OPCDevice device, string name)
        {
            this.device = device;
            Name = name;
            OPCItems = new OPCItems();
        }

        public string Name { get; }
        public bool IsActive { get; set; }
        public OPCItems OPCItems { get; }

        /// <summary>Reads the items by server handle; the results are indexed 1 to count.</summary>
        public void SyncRead(short source, int numItems, ref Array serverHandles, out Array values, out Array errors, out object qualities, out object timeStamps)
        {
            if (!IsActive) throw new InvalidOperationException("The group is not active");
            var v = Array.CreateInstance(typeof(object), new[] { numItems }, new[] { 1 });
            var e = Array.CreateInstance(typeof(int), new[] { numItems }, new[] { 1 });
            var q = Array.CreateInstance(typeof(short), new[] { numItems }, new[] { 1 });
            var t = Array.CreateInstance(typeof(DateTime), new[] { numItems }, new[] { 1 });
            for (var i = 1; i <= numItems; i++)
            {
                var item = OPCItems.ByServerHandle((int)serverHandles.GetValue(i));
                var found = device.Items.TryGetValue(item.ItemID, out var value);
                v.SetValue(value, i);
                e.SetValue(found ? 0 : 1, i);
                q.SetValue((short)(found ? 192 : 0), i);
                t.SetValue(DateTime.UtcNow, i);
            }
            values = v;
            errors = e;
            qualities = q;
            timeStamps = t;
        }
    }

    public class OPCItems
    {
        private readonly List<OPCItem> items = new List<OPCItem>();

        public int Count => items.Count;

        /// <summary>The item at a 1-based index.</summary>
        public OPCItem Item(object index) => items[Convert.ToInt32(index) - 1];

        public OPCItem AddItem(string itemId, int clientHandle)
        {
            var item = new OPCItem(itemId, clientHandle, items.Count + 1);
            items.Add(item);
            return item;
        }

        internal OPCItem ByServerHandle(int serverHandle) => items.First(i => i.ServerHandle == serverHandle);
    }

    public class OPCItem
    {
        internal OPCItem(string itemId, int clientHandle, int serverHandle)
        {
            ItemID = itemId;
            ClientHandle = clientHandle;
            ServerHandle = serverHandle;
        }

        public string ItemID { get; }
        public int ClientHandle { get; }
        public int ServerHandle { get; }
    }
}
