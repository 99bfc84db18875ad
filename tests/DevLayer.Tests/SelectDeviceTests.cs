/*
 * Tests how the device layer chooses its selected device. Selection puts that device's memory
 * layout into the loader and its access levels into AccessControl, and DeviceSelectedEvent is
 * raised only on a real change. A physical device is chosen over a virtual one at the same node.
 * Virtual devices are loaded as soon as they are added and are unselected when removed. Each test
 * builds a catalogue and nodes with the Bench helpers, loads them through the DeviceLayer
 * singleton and then asserts on its state.
 */
using System.Collections.Generic;
using CapabilitiesModule;
using DeviceLayerInterface;
using NetworkLayout;
using Xunit;

namespace DevLayer.Tests
{
    public class SelectDeviceTests : Bench
    {
        /// <summary>
        /// Holds only MB1 with OwnField, so MB0's GTIN is not found while the device with this
        /// layout is selected.
        /// </summary>
        private const string OwnLayout =
            "<MemoryMap><DataContainer Name=\"MB1\" Number=\"1\"><Field Name=\"OwnField\" Address=\"5\" /></DataContainer></MemoryMap>";

        /// <summary>
        /// Asks the loader's current layout whether the container and field exist, which shows
        /// which layout the last selection put in place.
        /// </summary>
        private static bool Known(string dc, string field)
        {
            return ((MemoryBankLoader)DeviceLayer.GetInstance.MemBankLoader).MemoryLayout.ItemExists(dc, field);
        }

        [Fact]
        public void The_selected_device_brings_its_layout_and_access_levels()
        {
            // Driver 40 brings its own layout and one access level named Owner; Driver 75 brings
            // neither, so it falls back to a layout holding MB0 GTIN.
            Catalogue.Product(1, "Driver 40", "1.0", layout: OwnLayout).Level(1, 4, "Owner")
                .Product(2, "Driver 75", "2.1");
            var root = new NetworkNode(ProtocolType.Dali);
            var own = Node(root, "Driver 40", "1.0", 0);
            var plain = Node(root, "Driver 75", "2.1", 1);
            var layer = DeviceLayer.GetInstance;
            layer.LoadDevices(root, ApplicationProfile.Expert);
            var events = new List<DeviceEventArgs>();
            layer.DeviceSelectedEvent += (s, e) => events.Add(e);

            layer.SetSelectedDevice(own);
            Assert.Same(DeviceAt(own), layer.SelectedDevice);
            Assert.True(Known("MB1", "OwnField"));
            Assert.False(Known("MB0", "GTIN"));
            Assert.True(AccessControl.LevelsByName.ContainsKey("Owner"));

            // Another device's load leaves the selected device's levels as they were.
            layer.AddVirtualDevice(Node(new NetworkNode(ProtocolType.Dali), "Driver 75", "2.1", 9), ApplicationProfile.Expert);
            // Applying the selected device's levels again after the virtual load gives exactly
            // Owner and nothing added by the other device.
            layer.SelectedDevice.SetAccessLevelsInAccessControl();
            Assert.Equal(new[] { "Owner" }, AccessControl.LevelsByName.Keys);

            layer.SetSelectedDevice(plain);
            Assert.Same(DeviceAt(plain), layer.SelectedDevice);
            Assert.True(Known("MB0", "GTIN"));
            Assert.False(Known("MB1", "OwnField"));
            // The plain device has no levels, so AccessControl is emptied rather than keeping
            // Owner.
            Assert.Empty(AccessControl.LevelsByName);
            // One event for selecting own and one for plain, and the second names own as the
            // previous device.
            Assert.Equal(2, events.Count);
            Assert.Same(DeviceAt(own), events[1].PreviousDevice);

            // Selecting the selected device again changes nothing.
            layer.SetSelectedDevice(plain);
            Assert.Equal(2, events.Count);

            layer.SetSelectedDevice(own);
            // The reset clears the selection and brings back the layout that holds GTIN.
            layer.ResetSelectedDevice();
            Assert.Null(layer.SelectedDevice);
            Assert.True(Known("MB0", "GTIN"));

            // After a reset the same device can be selected again.
            layer.SetSelectedDevice(own);
            Assert.Same(DeviceAt(own), layer.SelectedDevice);
        }

        [Fact]
        public void A_physical_device_wins_over_a_virtual_one_at_the_same_node()
        {
            Catalogue.Product(1, "Driver 40", "1.0");
            var root = new NetworkNode(ProtocolType.Dali);
            var shared = Node(root, "Driver 40", "1.0", 0);
            var layer = DeviceLayer.GetInstance;
            layer.LoadDevices(root, ApplicationProfile.Expert);
            // Captured before any virtual device is added, so the later Same check compares
            // against the physical instance.
            var physical = DeviceAt(shared);
            var virtualOnly = Node(new NetworkNode(ProtocolType.Dali), "Driver 40", "1.0", 1);
            // The shared node now has both a physical and a virtual device; selecting by that node
            // must give the physical one.
            layer.AddVirtualDevice(shared, ApplicationProfile.Expert);
            layer.AddVirtualDevice(virtualOnly, ApplicationProfile.Expert);

            layer.SetSelectedDevice(shared);
            Assert.Same(physical, layer.SelectedDevice);

            layer.SetSelectedDevice(virtualOnly);
            // A node with only a virtual device selects that virtual device.
            Assert.True(((Device)layer.SelectedDevice).IsVirtualDevice);
            Assert.Same(virtualOnly, layer.SelectedDevice.Node);
        }

        [Fact]
        public void A_virtual_device_is_loaded_when_added_and_unselected_when_removed()
        {
            // Feature Aoc with value 3 and parameter Max 700; the parameter is checked below as
            // the device's AocMaxCurrent.
            Catalogue.Product(1, "Driver 40", "1.0").Feature(1, "Aoc", value: 3)
                .FeatureParameter(1, "Aoc", "Max", "700");
            var node = Node(new NetworkNode(ProtocolType.Dali), "Driver 40", "1.0", 0);
            var layer = DeviceLayer.GetInstance;
            IDevice added = null;
            layer.VirtualDeviceAdded += (s, e) => added = e.VirtualDevice;

            // Adding the node loads the device at once: the event, id, features, parameter and
            // initialized flag all hold before any selection.
            layer.AddVirtualDevice(node, ApplicationProfile.Expert);

            var device = Assert.IsType<Device>(added);
            Assert.Same(node, device.Node);
            Assert.True(device.IsVirtualDevice && node.IsVirtualDevice);
            Assert.Equal(1, device.DeviceId);
            Assert.True(device.HasFeature("Aoc", 3));
            Assert.Equal(700, ((DeviceProperties)device.DeviceProperties).AocMaxCurrent);
            Assert.True(node.IsInitialized);
            Assert.Equal(new[] { added }, layer.GetVirtualDevices());
            Assert.Empty(layer.GetPhysicalDevices());

            layer.SetSelectedDevice(node);
            Assert.Same(added, layer.SelectedDevice);
            // Removing the selected virtual device also clears the selection.
            layer.RemoveVirtualdevice(node);
            Assert.Empty(layer.GetVirtualDevices());
            Assert.Null(layer.SelectedDevice);
        }
    }
}
