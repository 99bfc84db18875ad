/*
 * Checks the address operations of the device layer against simulated drivers. It moves a device
 * to a new short address and then to the movement address, checking the events each move raises,
 * and it resets a device's memory banks. It also covers the cases in which the reset-short-address
 * activity does nothing, resets, or fails. Handlers are attached to the shared DeviceLayer
 * singleton and removed in a finally block. Settle before the final counts shows that no extra
 * event or write arrives late. NodeOnly builds an IDevice whose Node getter is the only member
 * that returns a value, to give the activity a node that is not a DeviceNode.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ActivitiesInterface;
using ActivityContents;
using CommLayer;
using DaliBus;
using DevLayer.Activity;
using DeviceLayerInterface;
using NetworkLayout;
using Xunit;

namespace DevLayer.Tests
{
    public class AddressingTests : IdentifiedDevicesBench
    {
        [Fact]
        public void ChangeAddress_moves_the_device_and_DeviceAddressReset_moves_it_to_the_movement_address()
        {
            Catalogue.Product(1, "Driver 40", "1.0");
            var driver = Driver("Driver 40", "1.0", null, 7);
            // Cast to DeviceNode to reach IsCommissioned; the identified device starts
            // commissioned at address 0.
            var node = (DeviceNode)Identify().ReadDevice.Node;
            Assert.True(node.IsCommissioned);
            Assert.Equal(0, Address(node));
            var layer = DeviceLayer.GetInstance;
            var changed = new List<AddressSetEventArgs>();
            var selected = 0;
            // Added under a lock on the list, as the handler may be raised on a thread other than
            // the test's.
            EventHandler<AddressSetEventArgs> onChanged = (s, e) => { lock (changed) changed.Add(e); };
            EventHandler<DeviceEventArgs> onSelected = (s, e) => selected++;
            layer.DeviceAddressChanged += onChanged;
            layer.DeviceSelectedEvent += onSelected;
            // The layer is shared by all tests, so the handlers are removed even when an assert
            // fails; otherwise they would keep counting in later tests.
            try
            {
                // Expected effects: one DeviceAddressChanged for this node, node and driver at 7,
                // the node no longer commissioned, and 7 known to the layer while 0 is not.
                layer.ChangeAddress(node, 7);
                // DeviceSelectedEvent follows DeviceAddressChanged.
                WaitUntil(() => selected == 1, "the events of the address change");

                Assert.Same(node, Assert.Single(changed).NetworkNode);
                Assert.Equal(7, Address(node));
                Assert.Equal((byte?)7, driver.ShortAddress);
                Assert.False(node.IsCommissioned);
                Assert.True(layer.ShortAddressExists(7));
                Assert.False(layer.ShortAddressExists(0));

                // Moves node and driver to Utility.Constants.MovementDevicePreviousShortAddress
                // and raises both events a second time.
                layer.DeviceAddressReset(node);
                WaitUntil(() => selected == 2, "the events of the address reset");

                Assert.Equal(Utility.Constants.MovementDevicePreviousShortAddress, Address(node));
                Assert.Equal(Utility.Constants.MovementDevicePreviousShortAddress, driver.ShortAddress);
                Assert.True(layer.ShortAddressExists(Utility.Constants.MovementDevicePreviousShortAddress));
                // After Settle, exactly two address events and two selections show that each
                // request raised each event once.
                Settle();
                Assert.Equal(2, changed.Count);
                Assert.Equal(2, selected);
            }
            finally
            {
                layer.DeviceAddressChanged -= onChanged;
                layer.DeviceSelectedEvent -= onSelected;
            }
        }

        [Fact]
        public void ResetDevice_puts_the_memory_banks_of_the_addressed_device_back_to_their_first_content()
        {
            Catalogue.Product(1, "Driver 40", "1.0").Product(2, "Driver 75", "2.1");
            var reset = Driver("Driver 40", "1.0", null, 7);
            var other = Driver("Driver 75", "2.1", null, 3);
            Identify();
            var written = 0;
            foreach (var device in new[] { Loaded("Driver 40"), Loaded("Driver 75") })
            {
                // Writes 0x42 at offset 5 of bank 0 on both devices; each callback counts one
                // finished write.
                CommunicationManager.Instance.DataContainerWrite(device.Node, 0, 5, new byte[] { 0x42 }, m => written++);
            }
            WaitUntil(() => written == 2, "the writes");
            // Bank 0 started as 27 zero bytes (see Driver), so 0x42 shows that the write landed.
            Assert.Equal(0x42, reset.MemoryBanks[0][5]);

            // Only Driver 40 is reset.
            DeviceLayer.GetInstance.ResetDevice(Loaded("Driver 40").Node);

            // Offset 5 going back to 0 is the first content that Driver gave bank 0.
            WaitUntil(() => reset.MemoryBanks[0][5] == 0, "the reset");
            Settle();
            // Settle first, so a reset that reached the other device would already show; its 0x42
            // means only the addressed device was reset.
            Assert.Equal(0x42, other.MemoryBanks[0][5]);
        }

        [Fact]
        public void ResetShortAddressActivity_resets_a_commissioned_device_and_fails_when_the_reset_fails()
        {
            Catalogue.Product(1, "Driver 40", "1.0");
            var driver = Driver("Driver 40", "1.0", null, 7);
            var device = Identify().ReadDevice;
            var node = (DeviceNode)device.Node;
            var content = new ResetShortAddressActivityContent { ReadDevice = device, CommissionAll = true };

            // With CommissionAll, and for a device that is not commissioned, nothing is sent.
            Assert.IsType<SuccessPurpose>(Run(new ResetShortAddressActivity(content, false)));
            // Second case: CommissionAll off, but the node is not commissioned.
            content.CommissionAll = false;
            node.IsCommissioned = false;
            Assert.IsType<SuccessPurpose>(Run(new ResetShortAddressActivity(content, false)));
            Settle();
            // Neither run changed the driver, which is still at short address 0.
            Assert.Equal((byte?)0, driver.ShortAddress);

            // Only a commissioned node with CommissionAll off gets the reset: the driver loses its
            // short address and the log names the device.
            node.IsCommissioned = true;
            var log = new List<LoggableEventArgs>();
            Assert.IsType<SuccessPurpose>(Run(new ResetShortAddressActivity(content, false), log));
            Assert.Null(driver.ShortAddress);
            Assert.Contains(log, e => e.Message.Contains(device.DisplayName));

            // No device answers at the node any more: the reset fails.
            Assert.IsType<FailurePurpose>(Run(new ResetShortAddressActivity(content, false)));
            Assert.Equal(ExitCode.FailureToResetShortAddress, content.LastExitCode);
            Assert.Equal("Reset", content.StepAndGuiMessage.Item1);

            // A device whose Node is a plain NetworkNode, not a DeviceNode, also fails with
            // FailureToResetShortAddress.
            var notADeviceNode = new ResetShortAddressActivityContent { ReadDevice = NodeOnly.Device(new NetworkNode(ProtocolType.Dali)) };
            Assert.IsType<FailurePurpose>(Run(new ResetShortAddressActivity(notADeviceNode, false)));
            Assert.Equal(ExitCode.FailureToResetShortAddress, notADeviceNode.LastExitCode);
        }

        /// <summary>
        /// A device that has nothing but its node.
        /// </summary>
        public class NodeOnly : DispatchProxy
        {
            /// <summary>
            /// Set by Device right after the proxy is created, and handed out on every Node read.
            /// </summary>
            private NetworkNode _node;

            public static IDevice Device(NetworkNode node)
            {
                // Create returns an instance of a generated type that derives from NodeOnly and
                // implements IDevice, hence the cast through object to reach the field.
                var device = Create<IDevice, NodeOnly>();
                ((NodeOnly)(object)device)._node = node;
                return device;
            }

            /// <summary>
            /// Every IDevice member call lands here; the Node getter answers with the stored node
            /// and every other member returns null.
            /// </summary>
            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                return targetMethod.Name == "get_Node" ? _node : null;
            }
        }
    }
}
