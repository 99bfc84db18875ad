using CommLayer.InterfaceProxy;
namespace DevLayer.Activity
{
    /// <inheritdoc />
    public class DoneAndWaitForDeviceToStartActivity
            : DoneAndWaitForDeviceLeaveActivity
    {
        /// <summary>
        /// Constructs an instance of
        /// <see cref="DoneAndWaitForDeviceToStartActivity"/>.
        /// </summary>
        /// <param name="activityContent">
        /// Reference to <see cref="ActivityContents.WaitForDeviceActionActivityContent"/>.
        /// </param>
        /// <param name="waitForUserInput">
        /// If <see cref="true"/>, the activity will wait for the user(GUI)
        /// to initiate transition from one step to the next.
        /// </param>
        public DoneAndWaitForDeviceToStartActivity(IWaitForDeviceActivityBaseContent activityContent, bool waitForUserInput) : base(activityContent, waitForUserInput)
        {
        }

        /// <inheritdoc />
        public override string Name => Strings.UiString04;

        /// <inheritdoc />
        protected override void ResetActivity()
        {
            // The step is reset to Initialization so a rerun starts the wait from its first step.
            ActivityContent.SetCurrentStep(
                    nameof(WaitForDeviceActionActivityStep.Initialization)
            );

            // Clearing Canceling keeps a cancel from the previous run from ending the new one at
            // once.
            Canceling = false;

            // The proxy is set up again on each reset before the activity is run.
            InitializeCommProxy();
        }
    }
}
