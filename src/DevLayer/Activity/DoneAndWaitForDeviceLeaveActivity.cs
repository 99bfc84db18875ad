using System;
using ActivitiesInterface;
using CommLayer.InterfaceProxy;
using Languages;
using NetworkLayout;

namespace DevLayer.Activity
{    
    /// <summary>
    /// This class implements the DoneAndWaitForDeviceLeaveActivity actiivty.
    /// </summary>
    public class DoneAndWaitForDeviceLeaveActivity : WaitForDeviceActivityBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DoneAndWaitForDeviceLeaveActivity"/> class.
        /// </summary>
        /// <param name="activityContent">The activity content used by the activity</param>
        /// <param name="waitForUserInput">True if the activity waits for user input after it is done.</param>
        public DoneAndWaitForDeviceLeaveActivity(IWaitForDeviceActivityBaseContent activityContent, bool waitForUserInput) :
            base(activityContent, waitForUserInput)
        {
            // Subscribed once for the object's lifetime; a user cancel noticed on a storage change
            // stops the wait loop.
            activityContent.StorageChangedEvent += OnDeviceDisappeared;
        }

        /// <summary>
        /// Gets a string describing the Activity
        /// </summary>
        public override string Name
        {
            get
            {
                return Strings.UiString03;
            }
        }

        /// <summary>
        /// This method implements the Activity specific reset functionality. It is automatically called by the 
        /// Reset method.
        /// </summary>
        protected override void ResetActivity()
        {
            ActivityContent.SetCurrentStep(Enum.GetName(typeof(WaitForDeviceActionActivityStep), WaitForDeviceActionActivityStep.Done));
            InitializeCommProxy();
            Canceling = false;
        }

        /// <summary>
        /// This method implements the Activity specific run functionality. It is automatically called by the 
        /// Run method.
        /// </summary>
        protected override void RunActivity()
        {
            // Poll interval in milliseconds between presence checks.
            const int waitTime = 30;
            NetworkNode targetNode = GetNetworkNode();
    
            // Blocks the running thread until the device is gone, the activity terminates or the
            // user cancels.
            while (IsDevicePresent(targetNode))
            {
                if (Terminating)
                {
                    break;
                }

                if (Canceling)
                {
                    break;
                }

                System.Threading.Thread.Sleep(waitTime);
            }

            // The chip id is read after the loop, so it is also requested when the loop ended by
            // cancel or termination.
            NodePropertiesProxy proxy = new NodePropertiesProxy(ActivityContent.CommunicationManager);

            string chipUid = proxy.GetUniqueChipId(targetNode);

            // Nothing is logged when no chip id comes back.
            if (!string.IsNullOrEmpty(chipUid))
            {
                InvokeLoggableEvent(string.Format(Strings.UiString19, chipUid), LoggableEventArgs.Levels.Information, LoggableEventArgs.Type.NodeStatus);
            }

            base.RunActivity();
        }

        private bool IsDevicePresent(NetworkNode node)
        {
            bool devicePresent = false;

            // The counter starts at 0 and steps by 30 against a limit of 30, so DevicePresent is
            // called exactly once per check.
            for (int waitTime = 0 ; !devicePresent && waitTime < 30; waitTime += 30)
            {
                devicePresent = DevicePresent(node);
            }
         
            return devicePresent;
        }

        private void OnDeviceDisappeared(object sender, EventArgs eventArgs)
        {
            // Only a Cancel user action sets Canceling; other storage changes leave the wait
            // running.
            if (ActivityContent.UserAction == WaitForDeviceActionActivityStep.Cancel)
            {
                Canceling = true;
            }
        }
    }
}
