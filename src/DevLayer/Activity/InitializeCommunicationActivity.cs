/*
 * Turns the result of a communication initialization into the activity's outcome: cancellation,
 * failure with exit code, GUI message and warning log, or success.
 */
using System;
using ActivitiesInterface;
using CommLayer.InterfaceProxy;
using CommLayerInterface;
using Languages;
using NetworkLayout;
using Utility.Types;

namespace DevLayer.Activity {
	public class InitializeCommunicationActivity : InitializeCommunicationActivityBase {

		public InitializeCommunicationActivity(IInitializeFinalizeCommunicationActivityContent activityContent, bool waitForUserInput) : base(activityContent, waitForUserInput) { }

		protected override void OnCommInitializationDone(StatusEventArgs eventArgs) {
			// Cancellation is checked before Result, so a cancelled run ends with CancelPurpose
			// whatever its result.
			if(eventArgs.Cancelled == true) {
				InvokeDone(new CancelPurpose());
			} else {
				if (eventArgs.Result == false) {
					ActivityContent.LastExitCode = ExitCode.CommunicationInitializationFailed;
					ActivityContent.StepAndGuiMessage = new Tuple<string, string>(Enum.GetName(typeof(InitializeFinalizeCommunicationActivityStep), InitializeFinalizeCommunicationActivityStep.InitializeCommunication), Languages.Languages.PrefixWithErrorNumber(Languages.Resources.ComponentStrings.DeviceLayer_Activity_InitializeCommunicationActivity_Failure));

					// The resource key is the warning prefix followed by the exit code's decimal
					// value ("d" format), looked up in the culture named by C_CultureInfoName
					// rather than the current UI culture.
					InvokeLoggableEvent(Languages.Resources.ComponentStrings.ResourceManager.GetString(Strings.C_WarnResourceIdPrefix + ExitCode.CommunicationInitializationFailed.ToString("d"), System.Globalization.CultureInfo.CreateSpecificCulture(Strings.C_CultureInfoName)), LoggableEventArgs.Levels.Warning);

					FinishAsUnsuccessful();
				} else {
					InvokeDone(new SuccessPurpose());
				}
			}
		}
	}
}
