/*
 * Tests the activity that checks whether the loaded devices are the same product. Each case
 * reloads the device layer with one node per product, runs the activity, and checks the returned
 * purpose along with the exit code and step message left on the content. The comparison applies
 * only when CommissionAll, MultipleDeviceConfiguring and WriteAndVerify are all set. When user
 * input is awaited after a difference, the user's answer chooses between cancel and retry.
 */
using System;
using ActivitiesInterface;
using ActivityContents;
using DevLayer.Activity;
using DeviceLayerInterface;
using NetworkLayout;
using Xunit;

namespace DevLayer.Tests
{
    public class IdenticalDeviceComparisonTests : Bench
    {
        /// <summary>
        /// All three flags set. A fresh instance is made per run because the activity writes its
        /// results into the content.
        /// </summary>
        private IdenticalDeviceComparisonActivityContent Checked()
        {
            return new IdenticalDeviceComparisonActivityContent { CommissionAll = true, MultipleDeviceConfiguring = true, WriteAndVerify = true };
        }

        /// <summary>
        /// Puts one physical device per product in the device layer, in place of the ones before.
        /// </summary>
        private void Load(params (string Name, string Version)[] products)
        {
            var layer = DeviceLayer.GetInstance;
            // Clearing first keeps devices from the previous case out of the comparison.
            layer.ClearDevices();
            var root = new NetworkNode(ProtocolType.Dali);
            // Nodes take addresses 0, 1, … in the order the products are given.
            byte address = 0;
            foreach (var product in products)
            {
                Node(root, product.Name, product.Version, address++);
            }

            layer.LoadDevices(root, ApplicationProfile.Expert);
        }

        private static Purpose Compare(IdenticalDeviceComparisonActivityContent content, bool waitForUserInput = false)
        {
            // The interaction callback completes any user prompt at once, so a run that awaits
            // input does not block.
            return Run(new IdenticalDeviceComparisonActivity(content, waitForUserInput), null, activity => activity.CompleteInteraction());
        }

        [Fact]
        public void Devices_must_share_name_and_version_when_the_check_applies()
        {
            Catalogue.Product(1, "Driver 40", "1.0").Product(2, "Driver 40", "1.1").Product(3, "Driver 75", "1.0");
            var content = Checked();

            Load(("Driver 40", "1.0"), ("Driver 40", "1.0"));
            Assert.IsType<SuccessPurpose>(Compare(content));

            // The two cases differ only by version and only by name; each must fail with E1006.
            foreach (var different in new[] { ("Driver 40", "1.1"), ("Driver 75", "1.0") })
            {
                content = Checked();
                Load(("Driver 40", "1.0"), different);
                Assert.IsType<FailurePurpose>(Compare(content));
                Assert.Equal(ExitCode.IdenticalTestDeviceDifferent, content.LastExitCode);
                Assert.Equal(Tuple.Create(nameof(IdenticalDeviceComparisonActivityStep.IdenticalDeviceComparison),
                    "E1006: The devices are not the same."), content.StepAndGuiMessage);
            }

            // The check switched off by any one flag: success without comparing.
            foreach (var off in new[]
            {
                new IdenticalDeviceComparisonActivityContent { MultipleDeviceConfiguring = true, WriteAndVerify = true },
                new IdenticalDeviceComparisonActivityContent { CommissionAll = true, WriteAndVerify = true },
                new IdenticalDeviceComparisonActivityContent { CommissionAll = true, MultipleDeviceConfiguring = true }
            })
            {
                // The devices from the last loop pass, which differ, are still loaded, so success
                // here shows the comparison was skipped.
                Assert.IsType<SuccessPurpose>(Compare(off));
            }

            // With a single device the activity fails earlier, at the connection step, with
            // DeviceNotPresent.
            Load(("Driver 40", "1.0"));
            content = Checked();
            Assert.IsType<FailurePurpose>(Compare(content));
            Assert.Equal(ExitCode.DeviceNotPresent, content.LastExitCode);
            Assert.Equal(Tuple.Create(nameof(IdenticalDeviceComparisonActivityStep.TestedDeviceConnection),
                "E1003: No device found."), content.StepAndGuiMessage);
        }

        [Fact]
        public void The_user_cancels_with_AbortNfc_and_retries_with_any_other_answer()
        {
            Catalogue.Product(1, "Driver 40", "1.0").Product(2, "Driver 40", "1.1");
            Load(("Driver 40", "1.0"), ("Driver 40", "1.1"));
            var content = Checked();

            // AbortNfc leads to cancel; any other answer, here None, leads to retry, and the exit
            // code still records the difference.
            content.UserAction = ActivityContent.BadgeUserAction.AbortNfc;
            Assert.IsType<CancelPurpose>(Compare(content, true));
            content.UserAction = ActivityContent.BadgeUserAction.None;
            Assert.IsType<RetryPurpose>(Compare(content, true));
            Assert.Equal(ExitCode.IdenticalTestDeviceDifferent, content.LastExitCode);
        }
    }
}
