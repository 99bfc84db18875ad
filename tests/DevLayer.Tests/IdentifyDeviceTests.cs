/*
 * Tests the identification activity against a simulated bus. It covers finding and addressing
 * devices, choosing the read and write devices, refusing unsupported products, and handling
 * configured addresses or an empty bus with and without the user. The tests call Driver with a
 * product, a short address or null, and a number that orders the devices as their random address.
 * Each test runs IdentifyDeviceActivity and checks the purpose, the physical devices in the device
 * layer, and the exit code and step message the activity writes into the content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ActivitiesInterface;
using ActivityContents;
using CommLayerInterface;
using DaliBus;
using DevLayer.Activity;
using DeviceLayerInterface;
using NetworkLayout;
using Xunit;

namespace DevLayer.Tests
{
    public class IdentifyDeviceTests : Bench
    {
        /// <summary>
        /// Runs identification under the expert profile; onInteraction, when given, answers each
        /// user prompt.
        /// </summary>
        private static Purpose Identify(IdentifyDeviceActivityContent content, bool waitForUserInput = false,
            bool ignoreWarnings = false, Action<ActivitiesInterface.Activity> onInteraction = null)
        {
            return Run(new IdentifyDeviceActivity(content, waitForUserInput, ignoreWarnings, ApplicationProfile.Expert),
                null, onInteraction);
        }

        private static byte AddressOf(IDevice device)
        {
            return ((DaliAddress)device.Node.Address).Address;
        }

        /// <summary>
        /// The expected step message pairs the step name with the error code written as a decimal
        /// number.
        /// </summary>
        private static Tuple<string, string> Step(ActivityComponentErrorCode code)
        {
            return Tuple.Create(nameof(IdentifyDeviceActivityStep.IdentifyDevice), ((int)code).ToString());
        }

        [Fact]
        public void Commission_all_finds_the_devices_on_the_bus()
        {
            Catalogue.Product(1, "Driver 40", "1.0").Product(2, "Driver 75", "2.1");
            Driver("Driver 40", "1.0", null, 7);
            Driver("Driver 40", "1.0", null, 3);
            Driver("Driver 75", "2.1", null, 5);
            var content = new IdentifyDeviceActivityContent { CommissionAll = true };

            // Commission all loads every device, including the two of the same product, and uses
            // one object for both reading and writing.
            var purpose = Run(new IdentifyDeviceActivity(content, false, false, ApplicationProfile.Expert));

            Assert.IsType<SuccessPurpose>(purpose);
            Assert.Equal(3, DeviceLayer.GetInstance.GetPhysicalDevices().Count);
            Assert.NotNull(content.ReadDevice);
            Assert.Same(content.ReadDevice, content.WriteDevice);
        }

        [Fact]
        public void Random_address_strategy_numbers_from_the_given_address_or_five_and_refuses_several_devices()
        {
            Catalogue.Product(1, "Driver 40", "1.0");
            // Random addresses 7 and 3: the driver with 3 is numbered first.
            var later = Driver("Driver 40", "1.0", null, 7);
            var first = Driver("Driver 40", "1.0", null, 3);
            var content = new IdentifyDeviceActivityContent { CommunicationAddress = 10 };

            // Lowest random address first, from the given address on; then several devices without
            // CommissionAll end the step with a Success exit code and no device chosen.
            Assert.IsType<FailurePurpose>(Identify(content));
            // Numbering starts at the given address 10, so the driver with random address 3 gets
            // 10 and the one with 7 gets 11.
            Assert.Equal((byte?)10, first.ShortAddress);
            Assert.Equal((byte?)11, later.ShortAddress);
            Assert.Equal(2, DeviceLayer.GetInstance.GetPhysicalDevices().Count);
            Assert.Equal(ExitCode.Success, content.LastExitCode);
            Assert.Equal(Step(ActivityComponentErrorCode.Success), content.StepAndGuiMessage);
            Assert.Null(content.ReadDevice);

            // With one driver left and its address cleared, a content without CommunicationAddress
            // starts numbering at 5.
            SimulatedBus.Remove(later);
            first.ShortAddress = null;
            content = new IdentifyDeviceActivityContent();
            Assert.IsType<SuccessPurpose>(Identify(content));
            Assert.Equal(5, AddressOf(content.ReadDevice));
            Assert.Same(content.ReadDevice, content.WriteDevice);
        }

        [Fact]
        public void Multiple_device_configuring_writes_through_a_clone_at_the_root_address()
        {
            Catalogue.Product(1, "Driver 40", "1.0");
            Driver("Driver 40", "1.0", null, 3);
            var content = new IdentifyDeviceActivityContent { MultipleDeviceConfiguring = true };

            Assert.IsType<SuccessPurpose>(Identify(content));
            // The write device is a clone whose node takes the CAN layout root's address, which is
            // the broadcast address, while it shares NodeInfo, name and version with the read
            // device at address 0.
            var root = CommLayer.CommunicationManager.Instance.GetNetworkLayout(CommType.CAN).Root;
            Assert.Equal(0, AddressOf(content.ReadDevice));
            Assert.IsType<Device>(content.WriteDevice);
            Assert.NotSame(content.ReadDevice, content.WriteDevice);
            Assert.Same(root.Address, content.WriteDevice.Node.Address);
            Assert.Equal(DaliAddress.BroadCastAddress.Address, AddressOf(content.WriteDevice));
            Assert.Same(content.ReadDevice.Node.NodeInfo, content.WriteDevice.Node.NodeInfo);
            Assert.Equal(("Driver 40", "1.0"), (content.WriteDevice.DisplayName, content.WriteDevice.Version));

            // The single-device scan fails with two devices: an addressing failure, no device kept.
            Driver("Driver 40", "1.0", null, 5);
            // The same content now fails with an addressing error, and the device layer is left
            // empty.
            Assert.IsType<FailurePurpose>(Identify(content));
            Assert.Equal(ExitCode.Failure, content.LastExitCode);
            Assert.Equal(Step(ActivityComponentErrorCode.DeviceLayerAddressingCommFailure), content.StepAndGuiMessage);
            Assert.Empty(DeviceLayer.GetInstance.GetPhysicalDevices());
        }

        [Fact]
        public void Other_buses_discover_and_identify_and_refuse_multiple_device_configuring()
        {
            // The product is registered for OSP and the bus is switched to NFC, with one LED badge
            // on it.
            Catalogue.Product(1, "Badge 10", "1.0", protocol: "OSP");
            SimulatedBus.CommType = CommType.Nfc;
            SimulatedBus.Add(new SimulatedDevice("Badge 10", "1.0", NetworkLayout.DeviceType.Led) { Bus = CommType.Nfc });
            var content = new IdentifyDeviceActivityContent { CommunicationType = CommType.Nfc };

            Assert.IsType<SuccessPurpose>(Identify(content));
            var device = (Device)content.ReadDevice;
            // The discovered node is an OSP node, matched to catalogue product 1 and marked
            // supported.
            Assert.Equal(ProtocolType.Osp, device.Node.Type);
            Assert.Equal(1, device.DeviceId);
            Assert.Equal(SupportStatus.Supported, device.Node.SupportStatus);
            Assert.Same(device, DeviceLayer.GetInstance.GetPhysicalDevices().Single());

            content.MultipleDeviceConfiguring = true;
            // Run is called directly rather than through the helper, so the NotSupportedException
            // for MultipleDeviceConfiguring on NFC reaches the test.
            var activity = new IdentifyDeviceActivity(content, false, false, ApplicationProfile.Expert);
            activity.Reset();
            Assert.Throws<NotSupportedException>(() => activity.Run());
        }

        [Fact]
        public void Unsupported_versions_unlisted_products_and_write_protection_errors_are_refused()
        {
            Catalogue.Product(1, "Driver 40", "1.0");
            var driver = Driver("Driver 40", "1.0", null, 3);
            // The supported list starts empty, and version 1.0 of Driver 40 is marked unsupported.
            var content = new IdentifyDeviceActivityContent
            {
                CommissionAll = true,
                SupportedDevicesCollection = new SupportedDevicesCollection(),
                UnsupportedDevices = { ["Driver 40"] = "1.0" }
            };

            // The unsupported version is checked before the supported list, with name and version.
            Assert.IsType<FailurePurpose>(Identify(content));
            Assert.Equal(ExitCode.Failure, content.LastExitCode);
            // For this failure the plain message stays null; the code and the product name and
            // version travel in StepAndGuiMessageParams.
            Assert.Null(content.StepAndGuiMessage);
            Assert.Equal(nameof(IdentifyDeviceActivityStep.IdentifyDevice), content.StepAndGuiMessageParams.Item1);
            Assert.Equal(((int)ActivityComponentErrorCode.DeviceLayerUnsupportedVersionFailure).ToString(), content.StepAndGuiMessageParams.Item2);
            Assert.Equal(new object[] { "Driver 40", "1.0" }, content.StepAndGuiMessageParams.Item3);

            // Another version of the product is unsupported: this one passes, but is not in the list.
            content.UnsupportedDevices["Driver 40"] = "0.9";
            Assert.IsType<FailurePurpose>(Identify(content));
            Assert.Equal(Step(ActivityComponentErrorCode.DeviceLayerUnsupportedDeviceFailure), content.StepAndGuiMessage);

            // A listed device that reports write-protection errors is not supported either.
            content.SupportedDevicesCollection.Items.Add(new SupportedDevice("D40", "Driver 40", "1.0"));
            var layer = DeviceLayer.GetInstance;
            // After each load, this handler makes every loaded device report write-protection
            // errors. It is removed after the run so the final run is unaffected.
            EventHandler protect = (s, e) => layer.GetPhysicalDevices()
                .ForEach(d => ((DeviceProperties)d.DeviceProperties).SupportsWriteProtectionError = true);
            layer.DevicesLoaded += protect;
            // The previous run left the same message, so clearing it shows this run wrote it
            // again.
            content.StepAndGuiMessage = null;
            Assert.IsType<FailurePurpose>(Identify(content));
            layer.DevicesLoaded -= protect;
            Assert.Equal(Step(ActivityComponentErrorCode.DeviceLayerUnsupportedDeviceFailure), content.StepAndGuiMessage);

            // With the handler removed, the device is listed and supported; the run succeeds and
            // reads from the single loaded device.
            driver.ShortAddress = null;
            Assert.IsType<SuccessPurpose>(Identify(content));
            Assert.Same(DeviceLayer.GetInstance.GetPhysicalDevices().Single(), content.ReadDevice);
        }

        [Fact]
        public void No_device_fails_or_asks_the_user_who_cancels_or_retries()
        {
            // No products and no drivers: commission all finds nothing and fails with
            // NoDeviceFoundFailure.
            var content = new IdentifyDeviceActivityContent { CommissionAll = true };
            Assert.IsType<FailurePurpose>(Identify(content));
            Assert.Equal(ExitCode.Failure, content.LastExitCode);
            Assert.Equal(Step(ActivityComponentErrorCode.DeviceLayerNoDeviceFoundFailure), content.StepAndGuiMessage);

            var asked = 0;
            // Counts the prompts and completes each one; Cancel leads to cancel and Accept to
            // retry, one prompt per run, so two in all.
            Action<ActivitiesInterface.Activity> answer = activity => { asked++; activity.CompleteInteraction(); };
            content.UserAction = UserAction.Cancel;
            Assert.IsType<CancelPurpose>(Identify(content, true, onInteraction: answer));
            content.UserAction = UserAction.Accept;
            Assert.IsType<RetryPurpose>(Identify(content, true, onInteraction: answer));
            Assert.Equal(2, asked);
        }

        [Fact]
        public void A_configured_address_is_refused_kept_or_reset_as_the_flags_and_the_user_decide()
        {
            Catalogue.Product(1, "Driver 40", "1.0");
            // One driver already has short address 20; the other has none.
            var configured = Driver("Driver 40", "1.0", 20, 3);
            var other = Driver("Driver 40", "1.0", null, 5);
            var layer = DeviceLayer.GetInstance;
            // Restores both addresses before each case, since a run may renumber them.
            Action place = () => { configured.ShortAddress = 20; other.ShortAddress = null; };
            var content = new IdentifyDeviceActivityContent { CommissionAll = true };

            // Without user input a warning that is not ignored ends the step; the addresses stay.
            Assert.IsType<FailurePurpose>(Identify(content));
            // The first loaded device is the one at address 20, marked configured.
            Assert.Equal(NetworkNodeState.Configured, layer.GetPhysicalDevices().First().Node.State);
            Assert.Equal(ExitCode.Success, content.LastExitCode);
            Assert.Equal(Step(ActivityComponentErrorCode.Success), content.StepAndGuiMessage);
            Assert.Equal((byte?)20, configured.ShortAddress);
            Assert.Null(content.ReadDevice);

            // The user declines the reset: the addressing step follows with the current addresses.
            place();
            content.UserAction = UserAction.Cancel;
            Assert.IsType<CancelPurpose>(Identify(content, true, onInteraction: activity => activity.CompleteInteraction()));
            // Declining keeps address 20, and that device is chosen to read from.
            Assert.Equal(20, AddressOf(content.ReadDevice));

            // The user accepts: all addresses are reset and the devices are found again, none configured.
            place();
            var asked = 0;
            // The content still holds Cancel from the previous case, so Accept is set inside the
            // prompt.
            Assert.IsType<SuccessPurpose>(Identify(content, true, onInteraction: activity =>
            {
                asked++;
                content.UserAction = UserAction.Accept;
                activity.CompleteInteraction();
            }));
            Assert.Equal(1, asked);
            // After the reset, numbering follows the random addresses: the driver with 3 gets 0
            // and the one with 5 gets 1.
            Assert.Equal(((byte?)0, (byte?)1), (configured.ShortAddress, other.ShortAddress));
            Assert.All(layer.GetPhysicalDevices(), d => Assert.Equal(NetworkNodeState.NotConfigured, d.Node.State));
            Assert.Same(layer.GetPhysicalDevices().First(), content.ReadDevice);
            Assert.Equal(0, AddressOf(content.ReadDevice));

            // An ignored warning counts as acceptance.
            place();
            content.UserAction = UserAction.Cancel;
            // With warnings ignored and no prompt, the activity overwrites the Cancel answer with
            // Accept and resets the addresses.
            Assert.IsType<SuccessPurpose>(Identify(content, ignoreWarnings: true));
            Assert.Equal(UserAction.Accept, content.UserAction);
            Assert.Equal((byte?)0, configured.ShortAddress);
        }

        [Fact]
        public void A_single_configured_device_without_CommissionAll_ends_the_step_once_with_no_device_chosen()
        {
            Catalogue.Product(1, "Driver 40", "1.0");
            Driver("Driver 40", "1.0", 20, 3);
            var content = new IdentifyDeviceActivityContent();
            var activity = new IdentifyDeviceActivity(content, false, false, ApplicationProfile.Expert);
            var purposes = new List<Purpose>();
            // Collects every completion so the test can show the activity completes only once.
            activity.Completed += (sender, purpose) => purposes.Add(purpose);

            Assert.IsType<FailurePurpose>(Run(activity));
            // After Settle, exactly one FailurePurpose was raised, with a Success exit code and no
            // device chosen.
            Settle();
            Assert.IsType<FailurePurpose>(Assert.Single(purposes));
            Assert.Equal(ExitCode.Success, content.LastExitCode);
            Assert.Equal(Step(ActivityComponentErrorCode.Success), content.StepAndGuiMessage);
            Assert.Null(content.ReadDevice);
        }
    }
}
