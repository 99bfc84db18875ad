using System;
using ActivitiesInterface;

namespace DevLayer.Activity
{
    /// <summary>
    /// Waits for a device to be read; waiting behaviour comes from WaitForDeviceActivity.
    /// </summary>
    public class WaitForDeviceToReadActivity : WaitForDeviceActivity
    {
        public WaitForDeviceToReadActivity(IWaitForDeviceActivityBaseContent activityContent, bool waitForUserInput) : 
            base(activityContent, waitForUserInput)
        {
        }

        public override string Name
        {
            get
            {
                return Strings.UiString23;
            }
        }

        /// <summary>
        /// This method implements the Activity specific reset functionality. It is automatically called by the 
        /// Reset method.
        /// </summary>
        protected override void ResetActivity()
        {
            ActivityContent.SetCurrentStep(Enum.GetName(typeof(WaitForDeviceActionActivityStep), WaitForDeviceActionActivityStep.Read));
            // Cancel state is cleared on every reset so a cancel from an earlier run does not end
            // this one at once.
            Canceling = false;
            InitializeCommProxy();
        }
    }
}
