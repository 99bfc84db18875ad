/*
 * Tests DeviceLayer.LoadDevices, which turns the nodes under a network root into devices filled
 * from the SQLite catalogue. It also covers reloading under another query version, features by
 * application profile, malformed catalogue values, and missing or unreadable catalogue files. Each
 * test builds a root, adds nodes by product name and version, and loads under a profile. It then
 * checks the devices, their properties, the nodes' initialization and support state, and how often
 * DevicesLoaded fires.
 */
using System;
using System.IO;
using System.Linq;
using DatabaseHandler;
using DeviceLayerInterface;
using NetworkLayout;
using Xunit;

namespace DevLayer.Tests
{
    public class LoadDevicesTests : Bench
    {
        [Fact]
        public void Every_identified_node_becomes_a_device_with_its_catalogue_data()
        {
            // Product 1 has access levels, a feature that needs level 2, Aoc minimum and maximum,
            // and an NVRAM store setting; product 2 has none of these.
            Catalogue.Product(1, "Driver 40", "1.0", layout: "<MemoryMap />")
                .Level(1, 2, "S9026").Level(1, 4, "Owner")
                .Feature(1, "Aoc", value: 3, script: "aoc.js", accessLevel: 2)
                .Feature(1, "Clo", expert: false)
                .FeatureParameter(1, "Aoc", "Min", "100").FeatureParameter(1, "Aoc", "Max", "700")
                .DeviceParameter(1, "StoreSubmbToNvram", "DaliDevice")
                .Product(2, "Driver 75", "2.1");
            var root = new NetworkNode(ProtocolType.Dali);
            var first = Node(root, "Driver 40", "1.0", 0);
            var second = Node(root, "Driver 75", "2.1", 1);
            // This node is added directly instead of through the Node helper, and it must not
            // become a device: the count below stays 2.
            root.Nodes.Add(new DeviceNode(ProtocolType.Dali) { Name = "Driver 40", Version = "1.0" });
            var layer = DeviceLayer.GetInstance;
            var loaded = 0;
            layer.DevicesLoaded += (s, e) => loaded++;

            layer.LoadDevices(root, ApplicationProfile.Expert);

            // DevicesLoaded fires once for the whole call, not once per device.
            Assert.Equal(1, loaded);
            Assert.Equal(2, layer.GetPhysicalDevices().Count);
            var device = DeviceAt(first);
            Assert.Equal(1, device.DeviceId);
            Assert.Equal("<MemoryMap />", device.MbContent);
            // A clone keeps the very same node object.
            Assert.Same(first, ((Device)device.Clone()).Node);
            Assert.True(device.DeviceProperties.AccessLevelRequired);
            Assert.Equal(StoreSubmbToNvram.DaliDevice, device.DeviceProperties.StoreSubmbToNvram);
            var properties = (DeviceProperties)device.DeviceProperties;
            // The catalogue strings "100" and "700" come out as numbers.
            Assert.Equal(100, properties.AocMinCurrent);
            Assert.Equal(700, properties.AocMaxCurrent);
            Assert.True(device.HasFeature("Aoc", 3));
            Assert.False(device.HasFeature("Clo", null));
            Assert.Equal("aoc.js", device.GetFeatureScriptId("Aoc", 3));
            Assert.Equal(SupportStatus.Supported, first.SupportStatus);
            Assert.True(first.IsInitialized && second.IsInitialized);
            var other = DeviceAt(second);
            Assert.Equal(2, other.DeviceId);
            // Product 2 has no access levels, so none is required.
            Assert.False(other.DeviceProperties.AccessLevelRequired);
        }

        [Fact]
        public void A_device_loads_again_and_under_its_database_query_version()
        {
            Catalogue.Product(1, "Driver 40", "1.0").Level(1, 2, "S9026").Feature(1, "Aoc", value: 3, accessLevel: 2)
                .Product(2, "Driver 40", "1.1", layout: "<MemoryMap />");
            var root = new NetworkNode(ProtocolType.Dali);
            var node = Node(root, "Driver 40", "1.0", 0);
            DeviceLayer.GetInstance.LoadDevices(root, ApplicationProfile.Expert);
            var device = DeviceAt(node);

            // Reloading under the same version keeps product 1. Setting DatabaseQueryVersion to
            // "1.1" switches to product 2 and its layout.
            device.LoadDeviceValues();
            Assert.Equal(1, device.DeviceId);

            device.DatabaseQueryVersion = "1.1";
            device.LoadDeviceValues();
            Assert.Equal(2, device.DeviceId);
            Assert.Equal("<MemoryMap />", device.MbContent);
        }

        [Fact]
        public void Engineering_sees_the_features_of_its_own_profile()
        {
            // Clo is hidden only from the expert profile, and Alo only from engineering.
            Catalogue.Product(1, "Driver 40", "1.0")
                .Feature(1, "Aoc").Feature(1, "Clo", expert: false).Feature(1, "Alo", engineering: false);
            var root = new NetworkNode(ProtocolType.Dali);
            var node = Node(root, "Driver 40", "1.0", 0);

            DeviceLayer.GetInstance.LoadDevices(root, ApplicationProfile.Engineering);

            var device = DeviceAt(node);
            Assert.True(device.HasFeature("Aoc", null));
            Assert.True(device.HasFeature("Clo", null));
            Assert.False(device.HasFeature("Alo", null));
        }

        [Fact]
        public void A_malformed_catalogue_value_stops_the_load_with_earlier_values_kept()
        {
            // The Max value "7OO" does not parse as a number, and "Sometimes" is not a
            // StoreSubmbToNvram value.
            Catalogue.Product(1, "Driver 40", "1.0")
                .FeatureParameter(1, "Aoc", "Min", "100").FeatureParameter(1, "Aoc", "Max", "7OO")
                .Product(2, "Driver 75", "2.1").DeviceParameter(2, "StoreSubmbToNvram", "Sometimes");
            var layer = DeviceLayer.GetInstance;
            var loaded = 0;
            layer.DevicesLoaded += (s, e) => loaded++;
            var root = new NetworkNode(ProtocolType.Dali);
            var node = Node(root, "Driver 40", "1.0", 0);

            // The exception escapes LoadDevices. The Min value read before it stays on the device,
            // and the node is not marked initialized.
            Assert.Throws<FormatException>(() => layer.LoadDevices(root, ApplicationProfile.Expert));
            Assert.Equal(100, ((DeviceProperties)DeviceAt(node).DeviceProperties).AocMinCurrent);
            Assert.False(node.IsInitialized);

            // A cleared layer and a new root isolate the second failure; DevicesLoaded fires for
            // neither.
            layer.ClearDevices();
            root = new NetworkNode(ProtocolType.Dali);
            node = Node(root, "Driver 75", "2.1", 1);
            Assert.Throws<ArgumentException>(() => layer.LoadDevices(root, ApplicationProfile.Expert));
            Assert.False(node.IsInitialized);
            Assert.Equal(0, loaded);
        }

        [Fact]
        public void A_missing_or_broken_catalogue_surfaces_as_DatabaseException()
        {
            var layer = DeviceLayer.GetInstance;
            var root = new NetworkNode(ProtocolType.Dali);
            Node(root, "Driver 40", "1.0", 0);

            // A path with no file behind it fails as DatabaseException and loads no device.
            SqliteDatabaseHandler.DatabaseFile = Catalogue.File + ".missing";
            Assert.Throws<DatabaseException>(() => layer.LoadDevices(root, ApplicationProfile.Expert));
            Assert.Empty(layer.GetPhysicalDevices());

            // A file without the catalogue's tables fails at the first query.
            SqliteDatabaseHandler.DatabaseFile = Catalogue.File + ".empty";
            // Writing a zero-byte file makes the path exist, so the failure comes from querying
            // rather than from opening.
            File.WriteAllBytes(SqliteDatabaseHandler.DatabaseFile, new byte[0]);
            var e = Assert.Throws<DatabaseException>(() => layer.LoadDevices(root, ApplicationProfile.Expert));
            Assert.Equal(DatabaseHandler.Resources.InternalStatic_UnableToRetrieveData, e.Message);
        }
    }
}
