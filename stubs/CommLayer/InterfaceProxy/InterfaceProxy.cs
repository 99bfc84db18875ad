// Stand-in for the maker's interface proxies (CommLayer.InterfaceProxy): commissioning, discovery
// and identification, addressing, opening and closing communication, dirty bytes and node
// properties, each done on the devices of the bus stand-in. Events come on the bus thread, after
// the call has returned.
using System;
using System.Collections.Generic;
using System.Linq;
using CommLayerInterface;
using DaliBus;
using NetworkLayout;
using Utility.EventArgs;

namespace CommLayer.InterfaceProxy
{
    /// <summary>
    /// The identification that both commissioning proxies share: a node per short address under the
    /// root, in place of the nodes of the last identification.
    /// </summary>
    internal static class Identification
    {
        internal const byte HighestShortAddress = 63;

        internal static NetworkNode NodeAt(byte shortAddress)
        {
            return new NetworkNode(ProtocolType.Dali) { Address = new DaliAddress(shortAddress) };
        }

        internal static byte LowestFreeAddress(IEnumerable<SimulatedDevice> devices)
        {
            var taken = devices.Where(d => d.ShortAddress != null).Select(d => d.ShortAddress.Value).ToList();
            return Enumerable.Range(0, HighestShortAddress + 1).Select(a => (byte)a).First(a => !taken.Contains(a));
        }

        internal static DeviceNode CreateNode(SimulatedDevice device, ProtocolType type, object address)
        {
            return new DeviceNode(type)
            {
                Name = device.ProductName,
                Version = device.Version,
                DeviceType = device.DeviceTypes.ToList(),
                NodeInfo = device.CreateNodeInfo(),
                Address = address,
                State = device.HeldAddressBeforeCommissioning ? NetworkNodeState.Configured : NetworkNodeState.NotConfigured,
                IsIdentificationDone = true
            };
        }

        internal static void InitAndIdentifyDevices(Dictionary<byte, bool> devices, NetworkNode root, Action done)
        {
            SimulatedBus.Post(() =>
            {
                root.Nodes.Clear();
                foreach (var entry in devices)
                {
                    var device = SimulatedBus.At(NodeAt(entry.Key)).FirstOrDefault();
                    if (device == null) continue;

                    var node = CreateNode(device, ProtocolType.Dali, new DaliAddress(entry.Key));
                    node.IsCommissioned = entry.Value;
                    root.Nodes.Add(node);
                }

                done();
            });
        }

        internal static List<SimulatedDevice> StartCommissioning()
        {
            var devices = SimulatedBus.At(null);
            devices.ForEach(d => d.HeldAddressBeforeCommissioning = d.ShortAddress != null);
            return devices;
        }
    }

    public class CommissionProxy
    {
        public CommissionProxy(ICommunicationManager communicationManager)
        {
        }

        public event EventHandler<CommissioningResultEventArgs> CommissioningDone;

        public event EventHandler DeviceInitDone;

        /// <summary>
        /// Gives every device on the DALI bus that has none the lowest free short address; false when
        /// the current bus is no DALI bus.
        /// </summary>
        public bool CommissionAllDevices()
        {
            if (SimulatedBus.CommType != CommType.CAN) return false;

            SimulatedBus.Post(() =>
            {
                var devices = Identification.StartCommissioning();
                foreach (var device in devices.Where(d => d.ShortAddress == null))
                {
                    device.ShortAddress = Identification.LowestFreeAddress(devices);
                }

                CommissioningDone?.Invoke(this, new CommissioningResultEventArgs(CommissioningStatus.Ok,
                    devices.Select(d => d.ShortAddress.Value).ToList()));
            });
            return true;
        }

        public void InitAndIdentifyDevices(Dictionary<byte, bool> devices, NetworkNode node)
        {
            Identification.InitAndIdentifyDevices(devices, node, () => DeviceInitDone?.Invoke(this, EventArgs.Empty));
        }
    }

    public class DaliDiscoverProxy
    {
        public DaliDiscoverProxy(ICommunicationManager communicationManager)
        {
        }

        public event EventHandler<ScanByRandomAddressAndCommissionEventArgs> ScanByRandomAddressAndCommissionDone;

        public event EventHandler<ScanSingleDeviceAndCommissionEventArgs> ScanSingleDeviceAndCommissionDone;

        public event EventHandler DeviceInitDone;

        /// <summary>
        /// Finds the devices by random address, lowest first, and gives them short addresses from
        /// the given one on.
        /// </summary>
        public void ScanByRandomAddressAndCommission(byte communicationAddress)
        {
            SimulatedBus.Post(() =>
            {
                var shortAddresses = new Dictionary<byte, bool>();
                var address = communicationAddress;
                foreach (var device in Identification.StartCommissioning().OrderBy(d => d.RandomAddress))
                {
                    device.ShortAddress = address;
                    shortAddresses.Add(address++, true);
                }

                ScanByRandomAddressAndCommissionDone?.Invoke(this,
                    new ScanByRandomAddressAndCommissionEventArgs(shortAddresses.Any(), shortAddresses));
            });
        }

        /// <summary>
        /// Succeeds only when exactly one device answers; it keeps its short address or gets the
        /// lowest free one.
        /// </summary>
        public void ScanSingleDeviceAndCommission()
        {
            SimulatedBus.Post(() =>
            {
                var devices = Identification.StartCommissioning();
                if (devices.Count != 1)
                {
                    ScanSingleDeviceAndCommissionDone?.Invoke(this, new ScanSingleDeviceAndCommissionEventArgs(false, null));
                    return;
                }

                var device = devices[0];
                device.ShortAddress = device.ShortAddress ?? Identification.LowestFreeAddress(devices);
                ScanSingleDeviceAndCommissionDone?.Invoke(this, new ScanSingleDeviceAndCommissionEventArgs(true, device.ShortAddress));
            });
        }

        public void InitAndIdentifyDevices(Dictionary<byte, bool> devices, NetworkNode node)
        {
            Identification.InitAndIdentifyDevices(devices, node, () => DeviceInitDone?.Invoke(this, EventArgs.Empty));
        }
    }

    /// <summary>
    /// Discovery and identification on a bus without DALI commissioning, such as the NFC reader.
    /// </summary>
    public class DiscoverProxy
    {
        public DiscoverProxy(ICommunicationManager communicationManager)
        {
        }

        public event EventHandler<DiscoverResultEventArgs> DiscoveryDone;

        public event EventHandler<IdentifyResultEventArgs> IdentifyDone;

        public void Discover(NetworkNode node)
        {
            SimulatedBus.Post(() => DiscoveryDone?.Invoke(this, new DiscoverResultEventArgs()));
        }

        /// <summary>
        /// A node under the given one for every device placed on the bus; ACCEPTED when there was one.
        /// </summary>
        public void Identify(NetworkNode node)
        {
            SimulatedBus.Post(() =>
            {
                node.Nodes.Clear();
                foreach (var device in SimulatedBus.At(node))
                {
                    device.HeldAddressBeforeCommissioning = false;
                    node.Nodes.Add(Identification.CreateNode(device, node.Type,
                        device.ShortAddress == null ? null : new DaliAddress(device.ShortAddress.Value)));
                }

                IdentifyDone?.Invoke(this, new IdentifyResultEventArgs(node.Nodes.Any() ? ResultState.ACCEPTED : ResultState.REJECTED));
            });
        }
    }

    public class AddressingProxy
    {
        public AddressingProxy(ICommunicationManager communicationManager)
        {
        }

        public event EventHandler<ResultEventArgs> AddressReset;

        public event EventHandler<ResultEventArgs> AllAddressesReset;

        /// <summary>
        /// The device at the node loses its short address; false when no device answers.
        /// </summary>
        public void ResetAddress(DeviceNode node)
        {
            SimulatedBus.Post(() =>
            {
                var devices = SimulatedBus.At(node);
                devices.ForEach(d => d.ShortAddress = null);
                AddressReset?.Invoke(this, new ResultEventArgs(devices.Any(), null, null));
            });
        }

        public void ResetAllAddresses(NetworkNode rootNode)
        {
            SimulatedBus.Post(() =>
            {
                SimulatedBus.At(null).ForEach(d => d.ShortAddress = null);
                AllAddressesReset?.Invoke(this, new ResultEventArgs(true, null, null));
            });
        }
    }

    public class NodePropertiesProxy
    {
        public NodePropertiesProxy(ICommunicationManager communicationManager)
        {
        }

        /// <summary>
        /// The chip id of the device at the node; empty when none answers.
        /// </summary>
        public string GetUniqueChipId(NetworkNode node)
        {
            return SimulatedBus.At(node).FirstOrDefault()?.ChipId ?? string.Empty;
        }

        /// <summary>
        /// Reads the node information of the device at the node into the node.
        /// </summary>
        public void ReadNodeProperties(NetworkNode node)
        {
            var device = SimulatedBus.At(node).FirstOrDefault();
            if (device == null) return;

            var nodeInfo = device.CreateNodeInfo();
            nodeInfo.FirmwareRevision = device.FirmwareRevision;
            nodeInfo.FirmwareReleaseLevel = device.FirmwareReleaseLevel;
            node.NodeInfo = nodeInfo;
        }
    }

    public class CommInitializationProxy
    {
        /// <summary>
        /// Openings that a device keeps pending, with the proxy that answers them.
        /// </summary>
        private static readonly List<KeyValuePair<CommType, CommInitializationProxy>> _pendingOpenings =
            new List<KeyValuePair<CommType, CommInitializationProxy>>();

        public CommInitializationProxy(ICommunicationManager communicationManager)
        {
        }

        public event EventHandler<StatusEventArgs> CommInitializationDone;

        public event EventHandler<StatusEventArgs> CommFinalizationDone;

        public bool InitializationRequired(NetworkNode node)
        {
            return SimulatedBus.At(node).Any(d => d.InitializationRequired);
        }

        /// <summary>
        /// True, with a prompt for the user, while no device is placed on the bus.
        /// </summary>
        public bool InitializationRequiresUserAction(NetworkNode node, out string header, out string text)
        {
            var waiting = !SimulatedBus.At(node).Any();
            header = waiting ? "No device" : string.Empty;
            text = waiting ? "Place the device on the bus." : string.Empty;
            return waiting;
        }

        public bool AbortInitializationSupported(NetworkNode node)
        {
            return SimulatedBus.At(node).Any(d => d.AbortSupported);
        }

        /// <summary>
        /// Every opening still pending on that bus ends as cancelled.
        /// </summary>
        public void AbortInitialization(CommType commType)
        {
            SimulatedBus.Post(() =>
            {
                List<CommInitializationProxy> aborted;
                lock (_pendingOpenings)
                {
                    aborted = _pendingOpenings.Where(p => p.Key == commType).Select(p => p.Value).ToList();
                    _pendingOpenings.RemoveAll(p => p.Key == commType);
                }

                aborted.ForEach(proxy => proxy.CommInitializationDone?.Invoke(proxy, new InitializeFinalizeStatusEventArgs(false, true)));
            });
        }

        /// <summary>
        /// Opens the devices at the node. Writing to a device with write-protected banks gives
        /// WPMemoryBankException with those banks; a device that does not answer or refuses gives
        /// false.
        /// </summary>
        public void InitializeCommunication(NetworkNode node, ReadWriteStatus status, bool write)
        {
            SimulatedBus.Post(() =>
            {
                var devices = SimulatedBus.At(node);
                if (devices.Any(d => d.HoldsOpening))
                {
                    lock (_pendingOpenings)
                    {
                        _pendingOpenings.Add(new KeyValuePair<CommType, CommInitializationProxy>(SimulatedBus.CommType, this));
                    }
                    return;
                }

                var args = new InitializeFinalizeStatusEventArgs(devices.Any() && devices.All(d => d.Opens), false);
                if (args.Result)
                {
                    devices.ForEach(d =>
                    {
                        d.IsOpen = true;
                        d.RefusedWrites.Clear();
                    });
                    var protectedBanks = devices.SelectMany(d => d.WriteProtectedBanks).Distinct().ToList();
                    if (write && protectedBanks.Any())
                    {
                        args.Result = false;
                        args.StatusResult = StatusResultValue.WPMemoryBankException;
                        args.MemoryBankIds = protectedBanks;
                    }
                }

                CommInitializationDone?.Invoke(this, args);
            });
        }

        /// <summary>
        /// Closes the devices at the node. A device warning gives WARNING, writes refused by
        /// write-protected banks give WPMemoryBankException with those banks; both end as false.
        /// </summary>
        public void FinalizeCommunication(NetworkNode node)
        {
            SimulatedBus.Post(() =>
            {
                var devices = SimulatedBus.At(node);
                devices.ForEach(d => d.IsOpen = false);
                var refused = devices.SelectMany(d => d.RefusedWrites).Distinct().ToList();
                var args = new InitializeFinalizeStatusEventArgs(devices.Any(), false) { MemoryBankIds = refused };
                if (refused.Any())
                {
                    args.StatusResult = StatusResultValue.WPMemoryBankException;
                }
                else if (devices.Any(d => d.ReportsWarning))
                {
                    args.StatusResult = StatusResultValue.WARNING;
                }

                args.Result &= args.StatusResult == StatusResultValue.OK;
                CommFinalizationDone?.Invoke(this, args);
            });
        }
    }

    public class DirtyBytesProxy
    {
        public DirtyBytesProxy(ICommunicationManager communicationManager)
        {
        }

        public bool DirtyBytesSupported(NetworkNode node)
        {
            return SimulatedBus.At(node).Any(d => d.DirtyBytesSupported);
        }

        /// <summary>
        /// Marks the banks as to be written on the devices at the node; Failed when a bank is
        /// write-protected or not among the writable ones, or no device answers.
        /// </summary>
        public Responses SetMemorybanksToWrite(NetworkNode node, List<ushort> memoryBanksToWrite, List<ushort> writableMemoryBanks)
        {
            var devices = SimulatedBus.At(node);
            var banks = memoryBanksToWrite ?? new List<ushort>();
            if (!devices.Any()
                || banks.Any(bank => devices.Any(d => d.WriteProtectedBanks.Contains(bank)))
                || (writableMemoryBanks != null && banks.Any(bank => !writableMemoryBanks.Contains(bank))))
            {
                return Responses.Failed;
            }

            devices.ForEach(d =>
            {
                d.BanksToWrite.Clear();
                d.BanksToWrite.AddRange(banks);
            });
            return Responses.Successful;
        }
    }
}
