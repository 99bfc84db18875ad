/*
 * Checks that all physically connected devices are identical, comparing each one's DisplayName and
 * Version against the first device. The check runs only when CommissionAll,
 * MultipleDeviceConfiguring and WriteAndVerify are all set; otherwise the activity succeeds at
 * once. Failures record an exit code and a step message, then a local FinishAsUnsuccessful chooses
 * the completion purpose from the termination state and the user's input.
 */
using ActivitiesInterface;
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceLayerInterface;
namespace DevLayer.Activity
{
    /// <inheritdoc />
    public class IdenticalDeviceComparisonActivity
            : ActivitiesInterface.Activity
    {
        /// <summary>
        /// The <see cref="IIdenticalDeviceComparisonActivityContent"/>
        /// used for the operation.
        /// </summary>
        private readonly IIdenticalDeviceComparisonActivityContent _activityContent;

        /// <summary>
        /// Constructs an instance of
        /// <see cref="IdenticalDeviceComparisonActivity"/>.
        /// </summary>
        /// <param name="activityContent">
        /// Reference to <see cref="ActivityContents.IdenticalDeviceComparisonActivityContent"/>.
        /// </param>
        /// <param name="waitForUserInput">
        /// If <see cref="true"/>, the activity will wait for the user(GUI)
        /// to initiate transition from one step to the next.
        /// </param>
        public IdenticalDeviceComparisonActivity(
                IIdenticalDeviceComparisonActivityContent activityContent,
                bool waitForUserInput
        ) : base(activityContent, waitForUserInput)
        {
            _activityContent = activityContent;
        }

        /// <inheritdoc />
        public override string Name => Strings.UiString02;

        /// <inheritdoc />
        protected override void ResetActivity()
        {
            _activityContent.SetCurrentStep(
                    nameof(IdenticalDeviceComparisonActivityStep.IdenticalDeviceComparison)
            );
        }

        /// <inheritdoc />
        protected override void RunActivity()
        {
            bool commissionAll = _activityContent.CommissionAll;
            bool multipleDeviceConfiguring = _activityContent.MultipleDeviceConfiguring;
            bool writeAndVerify = _activityContent.WriteAndVerify;

            // If any of the three flags is false, the comparison is skipped entirely and the
            // activity ends in success through the else branch.
            if (commissionAll && multipleDeviceConfiguring && writeAndVerify)
            {
                List<IDevice> physicalDevices = _activityContent.DevLayer.GetPhysicalDevices();

                // At least two devices are needed; a null list, an empty list or a single device
                // all go to the DeviceNotPresent branch below.
                if (physicalDevices != null && physicalDevices.Count > 1)
                {
                    // The first device is the reference, and All also compares it with itself,
                    // which always matches. For example, two devices with the same name at version
                    // 1 and a third at version 2 fail on the third, so the result is failure.
                    var comparableDevice = physicalDevices[0];

                    if (physicalDevices.All(
                        x => x.DisplayName.Equals(comparableDevice.DisplayName)
                             && x.Version.Equals(comparableDevice.Version)))
                    {
                        InvokeDone(new SuccessPurpose());
                    }
                    else
                    {
                        InvokeLoggableEvent(
                            Languages.Resources.ComponentStrings.DeviceLayer_Activity_IdenticalDeviceComparisonActivity_CompareDevicesFailed,
                            ActivitiesInterface.LoggableEventArgs.Levels.Information
                        );

                        // Comparison failures are reported in the IdenticalDeviceComparison step,
                        // whereas the missing-device case below uses TestedDeviceConnection.
                        FinishAsUnsuccessful(
                            IdenticalDeviceComparisonActivityStep.IdenticalDeviceComparison,
                            ActivitiesInterface.ExitCode.IdenticalTestDeviceDifferent,
                            Languages.Languages.PrefixWithErrorNumber(
                                Languages.Resources.WorkflowStrings.IdenticalDeviceComparison_Activity_DevicesNotTheSame
                            )
                        );
                    }
                }
                else
                {
                    InvokeLoggableEvent(
                        Languages.Resources.ComponentStrings.DeviceLayer_Activity_IdentifyDeviceActivity_NoDeviceFound,
                        LoggableEventArgs.Levels.Error
                    );

                    FinishAsUnsuccessful(
                        IdenticalDeviceComparisonActivityStep.TestedDeviceConnection,
                        ActivitiesInterface.ExitCode.DeviceNotPresent,
                        Languages.Languages.PrefixWithErrorNumber(Languages.Resources.ComponentStrings.DeviceLayer_Activity_IdentifyDeviceActivity_NoDeviceFound)
                    );
                }
            }
            else
            {
                InvokeDone(new SuccessPurpose());
            }
        }

        /// <summary>
        /// Stores the exit code, and the step name with the message for the GUI, then completes
        /// with exactly one purpose. It is Terminated when terminating; otherwise, if user input is
        /// awaited, Cancel when the user chose AbortNfc and Retry for any other choice; Failure
        /// when no user input is awaited.
        /// </summary>
        private void FinishAsUnsuccessful(IdenticalDeviceComparisonActivityStep step, ActivitiesInterface.ExitCode code, string logMessage)
        {
            _activityContent.LastExitCode = code;
            _activityContent.StepAndGuiMessage = Tuple.Create(step.ToString(), logMessage);

            // The wait comes first, so Terminating and UserAction are read only after
            // WaitForUserToCompleteInteraction returns.
            if (WaitForUserInput)
            {
                WaitForUserToCompleteInteraction();
            }

            if (Terminating)
            {
                InvokeDone(new TerminatedPurpose());
            }
            else if (WaitForUserInput)
            {
                if (_activityContent.UserAction == ActivityContent.BadgeUserAction.AbortNfc)
                {
                    InvokeDone(new CancelPurpose());
                }
                else
                {
                    InvokeDone(new RetryPurpose());
                }
            }
            else
            {
                InvokeDone(new FailurePurpose());
            }
        }
    }
}
