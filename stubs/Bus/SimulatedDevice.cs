// Stand-in for a DALI driver (control gear) or NFC device: the state that the bus stand-in answers
// from. It is no model of a real device, only what the callers of the communication layer need.
using System.Collections.Generic;
using System.Linq;
using CapabilitiesModule;
using CommLayerInterface;
using NetworkLayout;

namespace DaliBus
{
    public class SimulatedDevice
    {
        private Dictionary<ushort, byte[]> _firstContent = new Dictionary<ushort, byte[]>();
        private byte? _addressRegister;

        public SimulatedDevice(string productName, string version, params DeviceType[] deviceTypes)
        {
            ProductName = productName;
            Version = version;
            DeviceTypes = deviceTypes.ToList();
        }

        public string ProductName { get; set; }

        public string Version { get; set; }

        public List<DeviceType> DeviceTypes { get; }

        /// <summary>
        /// The bus the device is on.
        /// </summary>
        public CommType Bus { get; set; } = CommType.CAN;

        /// <summary>
        /// False while the device is off the bus (not yet placed on the reader, or taken away); it
        /// then answers nothing.
        /// </summary>
        public bool Placed { get; set; } = true;

        public string ChipId { get; set; }

        public string DeviceIdentifier { get; set; }

        public string HardwareVersion { get; set; }

        public string FirmwareRevision { get; set; }

        public string FirmwareReleaseLevel { get; set; }

        public byte? ShortAddress { get; set; }

        public uint RandomAddress { get; set; }

        /// <summary>
        /// Memory banks by data container number.
        /// </summary>
        public Dictionary<ushort, byte[]> MemoryBanks { get; } = new Dictionary<ushort, byte[]>();

        /// <summary>
        /// Every write that reached a memory bank, in order.
        /// </summary>
        public List<KeyValuePair<ushort, byte[]>> Writes { get; } = new List<KeyValuePair<ushort, byte[]>>();

        /// <summary>
        /// The device's own features and access levels, read by the capabilities facade for
        /// products that the catalogue does not know.
        /// </summary>
        public List<FeatureResult> Features { get; } = new List<FeatureResult>();

        public List<AccessLevel> AccessLevels { get; } = new List<AccessLevel>();

        /// <summary>
        /// The reporting code of the access level the device is unlocked to; null while locked.
        /// </summary>
        public byte? CurrentAccessLevel { get; set; }

        /// <summary>
        /// The device needs an opening sequence before it can be written.
        /// </summary>
        public bool InitializationRequired { get; set; }

        /// <summary>
        /// The device can stop an opening sequence that is under way.
        /// </summary>
        public bool AbortSupported { get; set; }

        /// <summary>
        /// An opening sent to the device stays pending until it is aborted.
        /// </summary>
        public bool HoldsOpening { get; set; }

        /// <summary>
        /// False when the device refuses every opening.
        /// </summary>
        public bool Opens { get; set; } = true;

        public bool IsOpen { get; set; }

        public bool ReportsWarning { get; set; }

        public List<ushort> WriteProtectedBanks { get; } = new List<ushort>();

        /// <summary>
        /// Write-protected banks that a write was refused for since the device was opened.
        /// </summary>
        public List<ushort> RefusedWrites { get; } = new List<ushort>();

        public bool DirtyBytesSupported { get; set; }

        /// <summary>
        /// The banks marked as to be written by the last dirty-bytes request.
        /// </summary>
        public List<ushort> BanksToWrite { get; } = new List<ushort>();

        /// <summary>
        /// Set when commissioning starts: whether the device already held a short address.
        /// </summary>
        public bool HeldAddressBeforeCommissioning { get; internal set; }

        internal void RememberFirstContent()
        {
            _firstContent = MemoryBanks.ToDictionary(bank => bank.Key, bank => (byte[])bank.Value.Clone());
        }

        internal CommunicationResult Read(ushort dc, byte addr, byte length, out byte[] data)
        {
            data = new byte[0];
            if (!MemoryBanks.TryGetValue(dc, out var bank) || addr + length > bank.Length)
            {
                return CommunicationResult.Refused;
            }

            data = bank.Skip(addr).Take(length).ToArray();
            return CommunicationResult.Ok;
        }

        internal CommunicationResult Write(ushort dc, byte addr, byte[] data)
        {
            if (WriteProtectedBanks.Contains(dc))
            {
                if (!RefusedWrites.Contains(dc)) RefusedWrites.Add(dc);
                return CommunicationResult.Refused;
            }

            if (!MemoryBanks.TryGetValue(dc, out var bank) || addr + data.Length > bank.Length)
            {
                return CommunicationResult.Refused;
            }

            data.CopyTo(bank, addr);
            Writes.Add(new KeyValuePair<ushort, byte[]>(dc, (byte[])data.Clone()));
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// 0x09 loads the address register with (address &lt;&lt; 1) | 1, 0x0A moves the device to that
        /// address, and the movement reset command puts every memory bank back to its first content.
        /// </summary>
        internal CommunicationResult Command(int cmd, byte[] data)
        {
            switch (cmd)
            {
                case 0x09:
                    if (data.Length == 0 || (data[0] & 0x01) == 0) return CommunicationResult.Refused;
                    _addressRegister = (byte)(data[0] >> 1);
                    return CommunicationResult.Ok;
                case 0x0A:
                    if (_addressRegister == null) return CommunicationResult.Refused;
                    ShortAddress = _addressRegister;
                    _addressRegister = null;
                    return CommunicationResult.Ok;
                case Utility.Constants.MovementBankLocation:
                    if (data.Length == 0 || data[0] != Utility.Constants.MovementDeviceResetData) return CommunicationResult.Refused;
                    MemoryBanks.Clear();
                    foreach (var bank in _firstContent)
                    {
                        MemoryBanks[bank.Key] = (byte[])bank.Value.Clone();
                    }
                    return CommunicationResult.Ok;
                default:
                    return CommunicationResult.Refused;
            }
        }

        internal NodeInfo CreateNodeInfo()
        {
            return new NodeInfo(DeviceIdentifier, HardwareVersion);
        }
    }
}
