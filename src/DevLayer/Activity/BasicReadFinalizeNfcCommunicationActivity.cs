/*
 * Interprets the outcome of finalizing NFC communication after a basic read. If the finalization
 * event reports memory bank ids, it is treated as a failed memory bank read: a warning is logged
 * and the activity finishes as unsuccessful. Otherwise a true result or a WARNING status counts as
 * success. Success records the write device's identifier and adds its progress end value to the
 * batch progress before signalling done.
 */
using System.Linq;
using CommLayerInterface;
namespace DevLayer.Activity
{
    /// <inheritdoc />
    public class BasicReadFinalizeNfcCommunicationActivity
            : FinalizeNfcCommunicationActivity
    {
        /// <inheritdoc />
        public BasicReadFinalizeNfcCommunicationActivity(
                IInitializeFinalizeCommunicationActivityContent activityContent, 
                bool waitForUserInput) : base(activityContent, waitForUserInput)
        {
        }

        /// <inheritdoc />
        protected override void OnCommFinalizationDone(StatusEventArgs eventArgs)
        {
            var resultEventArgs = eventArgs as InitializeFinalizeStatusEventArgs;

            if (resultEventArgs != null)
            {
                // A WARNING status on its own does nothing here; only a non-empty MemoryBankIds
                // list leads to failure, so a WARNING without ids falls through to the success
                // check below.
                if ((resultEventArgs.StatusResult == StatusResultValue.WARNING)
                    || ((resultEventArgs.MemoryBankIds != null)
                        && resultEventArgs.MemoryBankIds.Any()))
                {
                    if ((resultEventArgs.MemoryBankIds != null)
                        && resultEventArgs.MemoryBankIds.Any())
                    {
                        // The ids are joined with ", ", so ids 3 and 7 appear in the log text as
                        // "3, 7"; the event is raised with the LogOnly type.
                        InvokeLoggableEvent(
                            string.Format(Strings.UiString06, string.Join(", ", resultEventArgs.MemoryBankIds)),
                            ActivitiesInterface.LoggableEventArgs.Levels.Warning,
                            ActivitiesInterface.LoggableEventArgs.Type.LogOnly
                        );

                        FinishAsUnsuccessful(
                            InitializeFinalizeCommunicationActivityStep.Finalizing,
                            ActivitiesInterface.ExitCode.CommunicationFinalizationFailed,
                            Languages.Resources.ComponentStrings.DeviceLayer_Activity_InitializeCommunicationActivity_ReadMemoryBankFailedNonTranslated
                        );

                        // Returning keeps the success path below from also running after the
                        // activity has been finished as failed.
                        return;
                    }
                }
            }

            // A WARNING status counts as success even when Result is false; here it can only be a
            // WARNING that came with no memory bank ids.
            if (eventArgs.Result || (resultEventArgs != null) && resultEventArgs.StatusResult.Equals(StatusResultValue.WARNING))
            {
                if (ActivityContent.WriteDevice != null)
                {
                    var deviceIdentifier = ActivityContent.WriteDevice.Node.NodeInfo.DeviceIdentifier;

                    ActivityContent.UniqueDeviceIds.Add(deviceIdentifier);
                }

                // Without a write device the ?? adds 0, so BatchProgress stays unchanged.
                ActivityContent.BatchProgress += ActivityContent.WriteDevice?.ProgressEndValue ?? 0;

                InvokeDone(new ActivitiesInterface.SuccessPurpose());
            }
            else
            {
                FinishAsUnsuccessful(
                    InitializeFinalizeCommunicationActivityStep.Finalizing,
                    ActivitiesInterface.ExitCode.CommunicationFinalizationFailed,
                    Languages.Resources.ComponentStrings.DeviceLayer_Activity_FinalizeCommunicationActivity_Failed
                );
            }
        }
    }
}
