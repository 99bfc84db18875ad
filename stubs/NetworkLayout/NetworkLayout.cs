// Stand-in for the maker's NetworkLayout module: the nodes of a bus (interface root and the devices
// found under it), their addresses and the node information read from a device.
using System.Collections.Generic;
using System.Linq;

namespace NetworkLayout
{
    public enum ProtocolType
    {
        Dali,
        Osp,
        Uns,
        Egis,
        Pwrm
    }

    public enum DeviceType
    {
        Lcp,
        Cmp,
        Led,
        HidDevice
    }

    public enum NetworkNodeState
    {
        NotConfigured,
        Configured
    }

    public enum SupportStatus
    {
        Unknown,
        Supported,
        NotSupported
    }

    public class DaliAddress
    {
        public DaliAddress(byte address)
        {
            Address = address;
        }

        public static DaliAddress BroadCastAddress { get; } = new DaliAddress(0xFF);

        public byte Address { get; set; }

        public override string ToString()
        {
            return Address.ToString();
        }
    }

    public class NodeInfo
    {
        private readonly string _hardwareVersion;

        public NodeInfo(string deviceIdentifier, string hardwareVersion)
        {
            DeviceIdentifier = deviceIdentifier;
            _hardwareVersion = hardwareVersion;
        }

        public string DeviceIdentifier { get; }

        public object FirmwareRevision { get; set; }

        public string FirmwareReleaseLevel { get; set; }

        /// <summary>
        /// The identifier in groups of four characters, e.g. "0001-A2F3".
        /// </summary>
        public string GetDisplayableDeviceIdentifier()
        {
            var id = DeviceIdentifier ?? string.Empty;
            return string.Join("-", Enumerable.Range(0, (id.Length + 3) / 4)
                .Select(i => id.Substring(i * 4, System.Math.Min(4, id.Length - i * 4))));
        }

        public string GetDisplayableHardwareVersion()
        {
            return "HW " + _hardwareVersion;
        }
    }

    public class NetworkNode
    {
        public NetworkNode(ProtocolType type)
        {
            Type = type;
        }

        public ProtocolType Type { get; }

        public string Name { get; set; }

        public object Address { get; set; }

        public NodeInfo NodeInfo { get; set; }

        public SupportStatus SupportStatus { get; set; }

        public NetworkNodeState State { get; set; }

        public List<NetworkNode> Nodes { get; } = new List<NetworkNode>();
    }

    public class DeviceNode : NetworkNode
    {
        public DeviceNode(ProtocolType type) : base(type)
        {
        }

        public List<DeviceType> DeviceType { get; set; } = new List<DeviceType>();

        public string Version { get; set; }

        public bool IsVirtualDevice { get; set; }

        public int? FamilyType { get; set; }

        public bool IsInitialized { get; set; }

        public bool IsCommissioned { get; set; }

        public bool IsIdentificationDone { get; set; }
    }

    /// <summary>
    /// The nodes of one bus, starting at its interface.
    /// </summary>
    public class Layout
    {
        public Layout(NetworkNode root)
        {
            Root = root;
        }

        public NetworkNode Root { get; }
    }
}
