/*
 * Resets the short address of the device read into the activity content, but finishes successfully
 * without contacting the device when the device is not commissioned or when CommissionAll is set.
 * For a commissioned device it logs the device name, creates an AddressingProxy, subscribes to its
 * AddressReset event and requests the reset. The event handler then either signals success or
 * records a failure. Every failure, including a read device whose node is not a DeviceNode, stores
 * the exit code and a step/message tuple on the content before finishing unsuccessfully.
 */
using System;
using ActivitiesInterface;
using CommLayer.InterfaceProxy;
using DeviceLayerInterface;
using Languages;
using Languages.Resources;
using NetworkLayout;

namespace DevLayer.Activity
{
    public class ResetShortAddressActivity : ActivitiesInterface.Activity
    {
        private readonly IResetShortAddressActivityContent _activityContent;
        private AddressingProxy _addressingProxy;

        public ResetShortAddressActivity(IResetShortAddressActivityContent activityContent, bool waitForUserInput) : 
            base(activityContent, waitForUserInput)
        {
            _activityContent = activityContent;
        }

        public override string Name
        {
            get
            {
                return Strings.UiString16;
            }
        }

        protected override void ResetActivity()
        {
            _activityContent.SetCurrentStep(Enum.GetName(typeof(ResetShortAddressActivityStep), ResetShortAddressActivityStep.Reset));
        }

        protected override void RunActivity()
        {
            // The as cast yields null when Node is not a DeviceNode, and that case is sent to the
            // failure branch below.
            DeviceNode nodeIdentification = _activityContent.ReadDevice.Node as DeviceNode;

            if (nodeIdentification != null)
            {
                if (nodeIdentification.IsCommissioned)
                {
                    if (_activityContent.CommissionAll)
                    {
                        Reset();
                    }
                    else
                    {
                        InvokeLoggableEvent(string.Format(Strings.ResetShortAddressActivity_ResettingShortAddress_Log,
                            _activityContent.ReadDevice.DisplayName), LoggableEventArgs.Levels.Information);

                        _addressingProxy = new AddressingProxy(_activityContent.CommunicationManager);
                        // The handler is attached before ResetAddress is called, so a result
                        // raised during that call still reaches OnShortAddressReset.
                        _addressingProxy.AddressReset += OnShortAddressReset;
                        _addressingProxy.ResetAddress(nodeIdentification);
                    }
                }
                else
                {
                    Reset();
                }
            }
            else
            {
                Done(ResetShortAddressActivityStep.Reset, ExitCode.FailureToResetShortAddress, Languages.Languages.PrefixWithErrorNumber(ComponentStrings.DeviceLayer_Activity_ResetShortAddressActivity_ResetFailure));
            }
        }

        private void OnShortAddressReset(object sender, Utility.EventArgs.ResultEventArgs args)
        {
            // Detaching first means a later AddressReset from the same proxy cannot finish this
            // activity a second time.
            _addressingProxy.AddressReset -= OnShortAddressReset;

            if (args.Result)
            {
                Reset();
            }
            else
            {
                Done(ResetShortAddressActivityStep.Reset, ExitCode.FailureToResetShortAddress, Languages.Languages.PrefixWithErrorNumber(ComponentStrings.DeviceLayer_Activity_ResetShortAddressActivity_ResetFailure));
            }
        }

        private void Reset()
        {
            InvokeDone(new SuccessPurpose());
        }

        /// <summary>
        /// LastExitCode and StepAndGuiMessage are written before FinishAsUnsuccessful, so they
        /// already hold this run's failure when the activity finishes.
        /// </summary>
        private void Done(ResetShortAddressActivityStep step, ExitCode code, string logMessage)
        {
            _activityContent.LastExitCode = code;
            _activityContent.StepAndGuiMessage = new Tuple<string, string>(Enum.GetName(typeof(ResetShortAddressActivityStep), step),
                logMessage);
            FinishAsUnsuccessful();
        }
    }
}
