/*
 * Resets the read device's access level when its properties require one and AccessControl has
 * levels, completing when AccessLevelSet is raised; otherwise it completes successfully at once.
 */
using System;
using System.Linq;
using ActivitiesInterface;
using CapabilitiesModule;
using DevLayer.Activity;
using Languages;
using DeviceLayerInterface;

namespace DevLayer.Activity {
	public class ResetAccessLevelActivity : ActivitiesInterface.Activity {
		private readonly IAccessLevelActivityContent _activityContent;

		public ResetAccessLevelActivity(IAccessLevelActivityContent activityContent, bool waitForUserInput) : base(activityContent, waitForUserInput) {
			_activityContent = activityContent;
		}

		public override string Name {
			get { return Strings.UiString15; }
		}

		protected override void ResetActivity() {
			_activityContent.SetCurrentStep(Enum.GetName(typeof(AccessLevelActivityStep), AccessLevelActivityStep.ResetAccessLevel));
		}

		protected override void RunActivity() {
			if (_activityContent.ReadDevice.DeviceProperties.AccessLevelRequired) {
				if (AccessControl.Levels.Any()) {
					// Subscribed before ResetAccessLevel so a completion raised during the call is
					// still handled.
					AccessControl.AccessLevelSet += HandleAccessLevelSet;
					AccessControl.ResetAccessLevel(_activityContent.ReadDevice.Node);
				} else {
					InvokeDone(new SuccessPurpose());
				}
			} else {
				InvokeDone(new SuccessPurpose());
			}
		}

		private void HandleAccessLevelSet(object sender, EventArgs e) {
			// The handler removes itself first, so a later AccessLevelSet raise does not complete
			// this activity again.
			AccessControl.AccessLevelSet -= HandleAccessLevelSet;
			InvokeDone(new SuccessPurpose());
		}

	}
}
