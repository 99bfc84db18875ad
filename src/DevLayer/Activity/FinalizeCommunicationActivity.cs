/*
 * Handles the finalization outcome that FinalizeCommunicationActivityBase passes on from its
 * proxy. A true result records the write device's identifier in UniqueDeviceIds, adds its progress
 * end value to BatchProgress and signals success. A false result finishes as unsuccessful in the
 * Finalizing step with an error-numbered message.
 */
using CommLayerInterface;
namespace DevLayer.Activity
{
    /// <inheritdoc />
    public class FinalizeCommunicationActivity
            : FinalizeCommunicationActivityBase
    {
        /// <inheritdoc/>
        public FinalizeCommunicationActivity(IInitializeFinalizeCommunicationActivityContent activityContent, bool waitForUserInput)
                : base(activityContent, waitForUserInput)
        {
        }

        /// <inheritdoc />
        protected override void OnCommFinalizationDone(StatusEventArgs eventArgs)
        {
            if (eventArgs.Result)
            {
                if (ActivityContent.WriteDevice != null)
                {
                    string deviceIdentifier = ActivityContent.WriteDevice.Node.NodeInfo.DeviceIdentifier;

                    ActivityContent.UniqueDeviceIds.Add(deviceIdentifier);
                }

                // With no write device the null-conditional yields null and the ?? adds 0, leaving
                // BatchProgress unchanged.
                ActivityContent.BatchProgress += ActivityContent.WriteDevice?.ProgressEndValue ?? 0;

                InvokeDone(new ActivitiesInterface.SuccessPurpose());
            }
            else
            {
                FinishAsUnsuccessful(
                        InitializeFinalizeCommunicationActivityStep.Finalizing,
                        ActivitiesInterface.ExitCode.CommunicationFinalizationFailed,
                        Languages.Languages.PrefixWithErrorNumber(Languages.Resources.ComponentStrings.DeviceLayer_Activity_FinalizeCommunicationActivity_Failed)
                );
            }
        }
    }
}
