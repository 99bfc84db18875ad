/*
 * Checks that the presence activity succeeds while a driver is on the bus, and fails with
 * DeviceNotPresent and the "E1001" message once it is removed.
 */
using System;
using ActivitiesInterface;
using ActivityContents;
using DaliBus;
using DevLayer.Activity;
using Xunit;

namespace DevLayer.Tests
{
    public class CheckIfDevicePresentTests : Bench
    {
        [Fact]
        public void A_device_answering_the_broadcast_read_is_present_and_no_device_is_not()
        {
            var driver = Driver("Driver 40", "1.0", 12);
            var content = new CheckIfDevicePresentActivityContent();

            Assert.IsType<SuccessPurpose>(Run(new CheckIfDevicePresentActivity(content, false)));

            // Removing the only driver leaves nothing to answer the broadcast read.
            SimulatedBus.Remove(driver);
            Assert.IsType<FailurePurpose>(Run(new CheckIfDevicePresentActivity(content, false)));
            Assert.Equal(ExitCode.DeviceNotPresent, content.LastExitCode);
            Assert.Equal(Tuple.Create(nameof(CheckIfDevicePresentActivityStep.CheckIfPresent), "E1001: No device answers."),
                content.StepAndGuiMessage);
        }
    }
}
