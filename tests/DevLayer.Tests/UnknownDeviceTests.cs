using System;
using System.Linq;
using CapabilitiesModule;
using DaliBus;
using DeviceLayerInterface;
using NetworkLayout;
using Xunit;

namespace DevLayer.Tests
{
    /// <summary>
    /// J3 for a product the catalogue lacks: the device layer reads its features and levels from the
    /// device itself, and an abort can overtake that read.
    /// </summary>
    public class UnknownDeviceTests : Bench
    {
        private static SimulatedDevice Unknown(byte address)
        {
            var device = Driver("Lamp X", "9.9", address, address);
            device.Features.Add(new FeatureResult(new FeatureSettings("Dimming", 0, 2), "dim.js"));
            device.AccessLevels.Add(new AccessLevel(3, "Service", new SimpleAccessLevelPassword("pw"), false));
            return device;
        }

        private static NetworkNode Root(params SimulatedDevice[] devices)
        {
            var root = new NetworkNode(ProtocolType.Dali);
            foreach (var device in devices)
            {
                Node(root, device.ProductName, device.Version, device.ShortAddress.Value);
            }

            return root;
        }

        /// <summary>
        /// Loads the nodes under the root; with an abort, the bus holds the device's answers until
        /// the abort has been asked for. Returns how often DevicesLoaded came.
        /// </summary>
        private static int Load(NetworkNode root, Action abort = null)
        {
            var layer = DeviceLayer.GetInstance;
            var loaded = 0;
            EventHandler count = (sender, e) => loaded++;
            layer.DevicesLoaded += count;
            try
            {
                SimulatedBus.HoldAnswers = abort != null;
                layer.LoadDevices(root, ApplicationProfile.Expert);
                abort?.Invoke();
                SimulatedBus.HoldAnswers = false;
                WaitUntil(() => loaded > 0, "DevicesLoaded");
                return loaded;
            }
            finally
            {
                layer.DevicesLoaded -= count;
            }
        }

        [Fact]
        public void An_unknown_product_is_loaded_from_its_own_features_and_levels()
        {
            Catalogue.Product(1, "Lamp X", "1.0").Product(2, "Driver 40", "1.0").Level(2, 2, "Installer").Level(2, 6, "Factory");
            var root = Root(Unknown(4));
            Node(root, "Driver 40", "1.0", 5);

            Assert.Equal(1, Load(root));

            var device = DeviceAt(root.Nodes[0]);
            Assert.Equal(SupportStatus.NotSupported, device.Node.SupportStatus);
            Assert.True(((DeviceNode)device.Node).IsInitialized);
            Assert.Equal(DeviceState.NoDriver, device.State);
            Assert.Null(device.MbContent);
            Assert.True(device.HasFeature("Dimming", 2));
            Assert.Equal("dim.js", device.GetFeatureScriptId("Dimming", 2));

            // The catalogue product loaded after it leaves the device's own levels alone.
            DeviceLayer.GetInstance.SetSelectedDevice(root.Nodes[0]);
            Assert.Equal(new[] { "Service" }, AccessControl.LevelsByName.Keys);
        }

        [Fact]
        public void An_abort_leaves_unknown_devices_not_initialized_and_DevicesLoaded_still_comes()
        {
            var layer = DeviceLayer.GetInstance;
            var first = Unknown(0);
            var second = Unknown(1);

            // A plain abort also stops the read under way.
            var root = Root(first, second);
            Assert.Equal(1, Load(root, () => layer.AbortLoadDevices(false)));
            foreach (var node in root.Nodes.Cast<DeviceNode>())
            {
                Assert.False(node.IsInitialized);
                Assert.Equal(SupportStatus.NotSupported, node.SupportStatus);
                Assert.Empty(DeviceAt(node).Features);
            }

            // An instant abort lets the read under way finish and skips the devices after it.
            layer.ClearDevices();
            root = Root(first, second);
            Assert.Equal(1, Load(root, () => layer.AbortLoadDevices(true)));
            Assert.True(((DeviceNode)root.Nodes[0]).IsInitialized);
            Assert.True(DeviceAt(root.Nodes[0]).HasFeature("Dimming", 2));
            Assert.False(((DeviceNode)root.Nodes[1]).IsInitialized);
            Assert.Empty(DeviceAt(root.Nodes[1]).Features);
        }
    }
}
