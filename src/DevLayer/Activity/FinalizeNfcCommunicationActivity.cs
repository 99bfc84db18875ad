/*
 * Handles the end of NFC communication finalization. Reported write-protected memory banks end the
 * activity as failed, and other failures also end it as failed unless the status is a
 * write-protected bank exception. Otherwise the write device's identifier is recorded, batch
 * progress advances and the activity completes successfully.
 */
using System.Linq;
using ActivitiesInterface;
using CommLayerInterface;
using DevLayer.Activity;
using Languages;
using CLStatusResultValue = CommLayerInterface.StatusResultValue;

namespace DevLayer.Activity {
	public class FinalizeNfcCommunicationActivity : FinalizeCommunicationActivityBase {

		public FinalizeNfcCommunicationActivity(IInitializeFinalizeCommunicationActivityContent activityContent, bool waitForUserInput) : base(activityContent, waitForUserInput) { }

		protected override void OnCommFinalizationDone(StatusEventArgs eventArgs) {
			InitializeFinalizeStatusEventArgs statusEventArgs = eventArgs as InitializeFinalizeStatusEventArgs;
			// Bank ids take precedence over Result; with ids 3 and 7 the logged message receives
			// "3, 7".
			if (statusEventArgs?.MemoryBankIds?.Any() == true) {
				InvokeLoggableEvent(string.Format(Strings.UiString06, string.Join(", ", statusEventArgs.MemoryBankIds)), LoggableEventArgs.Levels.Error, LoggableEventArgs.Type.General);
				FinishAsUnsuccessful(InitializeFinalizeCommunicationActivityStep.FinalizeCommunication, ExitCode.CommunicationFinalizationFailed, Languages.Resources.Strings.NFC_BankWriteProtectedException);
				return;
			}

			// When eventArgs is not InitializeFinalizeStatusEventArgs, statusEventArgs is null and
			// the comparison is true, so a false Result always fails.
			if (eventArgs.Result == false && statusEventArgs?.StatusResult != CLStatusResultValue.WPMemoryBankException) {
				FinishAsUnsuccessful(InitializeFinalizeCommunicationActivityStep.FinalizeCommunication, ExitCode.CommunicationFinalizationFailed, Strings.CFA_Failure);
			} else {
				if (ActivityContent.WriteDevice != null) {
					ActivityContent.UniqueDeviceIds.Add(ActivityContent.WriteDevice.Node.NodeInfo.DeviceIdentifier);
				}
				ActivityContent.BatchProgress += 1;
				InvokeDone(new SuccessPurpose());
			}
		}
	}
}
