/*
 * Blocks in RunActivity until the network layout's root node needs no user action for
 * initialization. It then logs the chip's unique ID when one is read, and lets the base class
 * finish with a terminate, cancel or success result. A user cancel arrives through the content's
 * storage-changed event, which sets the Canceling flag that the polling loop checks.
 */
using CommLayer.InterfaceProxy;
using System;

namespace DevLayer.Activity
{
    public class WaitForDeviceActivity : WaitForDeviceActivityBase
    {
        public WaitForDeviceActivity(IWaitForDeviceActivityBaseContent activityContent, bool waitForUserInput, bool ignoreWarnings)
            : base(activityContent, waitForUserInput, ignoreWarnings)
        {
            activityContent.StorageChangedEvent += OnStorageChanged;
        }

        public WaitForDeviceActivity(IWaitForDeviceActivityBaseContent activityContent, bool waitForUserInput)
            : base(activityContent, waitForUserInput)
        {
            activityContent.StorageChangedEvent += OnStorageChanged;
        }

        public override string Name => Strings.UiString21;

        protected override void ResetActivity()
        {
            // The step is stored as the enum member's name string.
            ActivityContent.SetCurrentStep(Enum.GetName(typeof(WaitForDeviceActionActivityStep), WaitForDeviceActionActivityStep.WaitForDevicePresent));
            InitializeCommProxy();
            // Clearing the flag stops a cancel from an earlier run from ending this one at once.
            Canceling = false;
        }

        protected override void RunActivity()
        {   ActivityContent.EarlierActivityFailed = false;

            var node = GetNetworkNode();
            // Polls about once a millisecond and checks both flags after each sleep; whichever
            // flag ended the loop decides the result in base.RunActivity.
            while (!DevicePresent(node))
            {   System.Threading.Thread.Sleep(1);
                if (Terminating) break;
                if (Canceling) break;
            }

            // The chip ID is read even when the loop ended by cancel or termination; a null or
            // empty ID is not logged.
            var nodePropertiesProxy = new NodePropertiesProxy(ActivityContent.CommunicationManager);
            var chipUid = nodePropertiesProxy.GetUniqueChipId(node);
            if (!string.IsNullOrEmpty(chipUid))
            {   InvokeLoggableEvent(string.Format(Strings.UiString18, chipUid), ActivitiesInterface.LoggableEventArgs.Levels.Information, ActivitiesInterface.LoggableEventArgs.Type.MainActivity);
            }

            base.RunActivity();
        }

        private void OnStorageChanged(object sender, EventArgs eventArgs)
        {
            // Only a Cancel user action sets the flag; other storage changes leave it as it is,
            // and this handler never clears it.
            if (ActivityContent.UserAction == WaitForDeviceActionActivityStep.Cancel)
            {   Canceling = true;
            }
        }
    }
}
