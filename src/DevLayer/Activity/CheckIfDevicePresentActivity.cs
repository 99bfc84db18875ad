using System;
using ActivitiesInterface;
using CommLayer;
using CommLayerInterface;
using NetworkLayout;
namespace DevLayer.Activity
{
    /// <inheritdoc />
    public class CheckIfDevicePresentActivity : ActivitiesInterface.Activity
    {
        /// <summary>
        /// Address of the memory bank used for the ping operation.
        /// </summary>
        private const ushort MB0_DC = 0x0000;

        /// <summary>
        /// DALI address used for the pinging method.
        /// </summary>
        private const byte PING_ADDR = 0x00;

        /// <summary>
        /// Count of read values for the pinging method.
        /// </summary>
        private const byte PING_NR = 1;

        /// <summary>
        /// The <see cref="ICheckIfDevicePresentActivityContent"/> used for the operation.
        /// </summary>
        private readonly ICheckIfDevicePresentActivityContent _activityContent;

        /// <summary>
        /// Constructs an instance of <see cref="CheckIfDevicePresentActivity"/>.
        /// </summary>
        /// <param name="activityContent">
        /// Reference to <see cref="ActivityContents.CheckIfDevicePresentActivityContent"/>.
        /// </param>
        /// <param name="waitForUserInput">
        /// If <see cref="true"/>, the activity will wait for the user(GUI) to initiate
        /// transition from one step to the next.
        /// </param>
        public CheckIfDevicePresentActivity(
                ICheckIfDevicePresentActivityContent activityContent,
                bool waitForUserInput
        ) : base(activityContent, waitForUserInput)
        {
            // The typed content is kept because the base class takes the content only through its
            // more general type.
            _activityContent = activityContent;
        }
        /// <inheritdoc />
        public override string Name => Strings.UiString01;

        /// <inheritdoc />
        protected override void ResetActivity()
        {
            // The activity has only this step, so every run starts from CheckIfPresent.
            _activityContent.SetCurrentStep(
                    nameof(CheckIfDevicePresentActivityStep.CheckIfPresent)
            );
        }

        /// <inheritdoc />
        protected override void RunActivity()
        {
            // Create broadcast node.
            NetworkNode broadCastNode = new NetworkNode(ProtocolType.Dali)
                {
                    Address = new DaliAddress(DaliAddress.BroadCastAddress.Address)
                };

            // Read from one broadcast.
            _activityContent.CommunicationManager.DataContainerRead(
                    broadCastNode,
                    MB0_DC, // Start address.
                    PING_NR,// Amount of bytes to read
                    PING_ADDR,// Offset
                    PingDone
            );
        }

        /// <summary>
        /// Callback for data container reception.
        /// </summary>
        /// <param name="message">the received response.</param>
        private void PingDone(CommunicationMessage message)
        {
            // Any result other than Ok counts as no device, whatever the reason for the failure.
            if (message.Result == CommunicationResult.Ok)
            {
                OnDone();
            }
            else
            {
                FinishAsUnsuccessful(
                        CheckIfDevicePresentActivityStep.CheckIfPresent,
                        ExitCode.DeviceNotPresent,
                        Languages.Languages.PrefixWithErrorNumber(Languages.Resources.ComponentStrings.DeviceLayer_Activity_CheckIfDevicePresentActivity_NoDeviceFound)
                );
            }
        }

        /// <summary>
        /// Evaluates the outcome of the operation. Either
        /// communication succeeded or not.
        /// </summary>
        private void OnDone()
        {
            InvokeDone(
                    new SuccessPurpose()
            );
        }

        /// <summary>
        /// Stop with an error message.
        /// </summary>
        /// <param name="step">
        /// The last step before the error occured.
        /// </param>
        /// <param name="code">
        /// The <see cref="ActivitiesInterface.ExitCode"/>
        /// of the occured error.
        /// </param>
        /// <param name="logMessage">
        /// The message which is logged informing about
        /// the occured error.
        /// </param>
        private void FinishAsUnsuccessful(CheckIfDevicePresentActivityStep step, ActivitiesInterface.ExitCode code, string logMessage)
        {
            // The exit code and message are set before the base FinishAsUnsuccessful so the GUI
            // can read them when it handles the failure.
            _activityContent.LastExitCode = code;
            _activityContent.StepAndGuiMessage = Tuple.Create(step.ToString(), logMessage);

            FinishAsUnsuccessful();
        }
    }
}
