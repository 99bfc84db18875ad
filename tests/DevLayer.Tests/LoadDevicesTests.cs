using System.Linq;
using CapabilitiesModule;
using DeviceLayerInterface;
using NetworkLayout;
using Xunit;

namespace DevLayer.Tests
{
    public class LoadDevicesTests : Bench
    {
        private static DeviceNode Node(NetworkNode root, string name, string version, byte address)
        {
            var node = new DeviceNode(ProtocolType.Dali)
            {
                Name = name,
                Version = version,
                Address = new DaliAddress(address),
                IsIdentificationDone = true,
                DeviceType = { NetworkLayout.DeviceType.Led }
            };
            root.Nodes.Add(node);
            return node;
        }

        [Fact]
        public void Every_identified_node_becomes_a_device_with_its_catalogue_data()
        {
            Catalogue.Product(1, "Driver 40", "1.0", layout: "<MemoryMap />")
                .Level(1, 2, "S9026").Level(1, 4, "Owner")
                .Feature(1, "Aoc", value: 3, script: "aoc.js", accessLevel: 2)
                .FeatureParameter(1, "Aoc", "Min", "100").FeatureParameter(1, "Aoc", "Max", "700")
                .DeviceParameter(1, "StoreSubmbToNvram", "DaliDevice")
                .Product(2, "Driver 75", "2.1");
            var root = new NetworkNode(ProtocolType.Dali);
            var first = Node(root, "Driver 40", "1.0", 0);
            var second = Node(root, "Driver 75", "2.1", 1);
            var layer = DeviceLayer.GetInstance;
            var loaded = 0;
            layer.DevicesLoaded += (s, e) => loaded++;

            layer.LoadDevices(root, ApplicationProfile.Expert);

            Assert.Equal(1, loaded);
            var devices = layer.GetPhysicalDevices().Cast<Device>().ToList();
            Assert.Equal(2, devices.Count);
            var device = devices.Single(d => d.Node == first);
            Assert.Equal(1, device.DeviceId);
            Assert.Equal("<MemoryMap />", device.MbContent);
            Assert.True(device.DeviceProperties.AccessLevelRequired);
            Assert.Equal(StoreSubmbToNvram.DaliDevice, device.DeviceProperties.StoreSubmbToNvram);
            var properties = (DeviceProperties)device.DeviceProperties;
            Assert.Equal(100, properties.AocMinCurrent);
            Assert.Equal(700, properties.AocMaxCurrent);
            Assert.True(device.HasFeature("Aoc", 3));
            Assert.Equal("aoc.js", device.GetFeatureScriptId("Aoc", 3));
            Assert.Equal(SupportStatus.Supported, first.SupportStatus);
            Assert.True(first.IsInitialized && second.IsInitialized);
            Assert.Equal(2, devices.Single(d => d.Node == second).DeviceId);
        }
    }
}
