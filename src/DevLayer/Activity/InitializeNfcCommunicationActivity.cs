/*
 * Interprets NFC communication initialization. A write-protected memory bank exception counts as
 * success and its bank ids are kept on the content. Cancellation ends with CancelPurpose, and any
 * other failure sets the exit code, GUI message and warning log before finishing unsuccessfully.
 */
using System;
using System.Collections.Generic;
using ActivitiesInterface;
using CommLayerInterface;
using DevLayer.Activity;
using Languages;
using CLStatusResultValue = CommLayerInterface.StatusResultValue;

namespace DevLayer.Activity {
	public class InitializeNfcCommunicationActivity : InitializeCommunicationActivityBase {

		public InitializeNfcCommunicationActivity(IInitializeFinalizeCommunicationActivityContent activityContent, bool waitForUserInput) : base(activityContent, waitForUserInput) { }

		protected override void OnCommInitializationDone(StatusEventArgs eventArgs) {

			bool succeeded = eventArgs.Result;
			// Reset to an empty list each run so banks from an earlier run do not remain when this
			// one reports none.
			ActivityContent.InvalidDirtyBitsMemoryBanks = new List<ushort>();

			if (eventArgs is InitializeFinalizeStatusEventArgs statusEventArgs
				&& statusEventArgs.StatusResult == CLStatusResultValue.WPMemoryBankException) {
				ActivityContent.InvalidDirtyBitsMemoryBanks = statusEventArgs.MemoryBankIds;
				succeeded = true;
			}

			// Checked after the success override, so a cancelled run ends as cancelled even with a
			// write-protected exception.
			if(eventArgs.Cancelled != true) {
				if (succeeded == false) {
					ActivityContent.LastExitCode = ExitCode.CommunicationInitializationFailed;
					// Unlike the non-NFC activity, the GUI message appends the exit code's integer
					// value instead of using an error-number prefix.
					ActivityContent.StepAndGuiMessage = new Tuple<string, string>(Enum.GetName(typeof(InitializeFinalizeCommunicationActivityStep), InitializeFinalizeCommunicationActivityStep.InitializeCommunication), Languages.Resources.Strings.NFC_InitializationFailed + (int)ExitCode.CommunicationInitializationFailed);

					InvokeLoggableEvent(Languages.Resources.ComponentStrings.ResourceManager.GetString(Strings.C_WarnResourceIdPrefix + ExitCode.CommunicationInitializationFailed.ToString("d"), System.Globalization.CultureInfo.CreateSpecificCulture(Strings.C_CultureInfoName)), LoggableEventArgs.Levels.Warning);

					FinishAsUnsuccessful();
				} else {
					InvokeDone(new SuccessPurpose());
				}
			} else {
				InvokeDone(new CancelPurpose());
			}

		}
	}
}
