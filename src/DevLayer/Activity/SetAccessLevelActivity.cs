/*
 * Sets the device's access level to the system owner level, but only when the read device's
 * properties require an access level and AccessControl has at least one level. In every other case
 * the activity completes successfully at once. When a level is set, completion happens only in
 * OnAccessLevelSet, which detaches itself before signalling success.
 */
using System;
using System.Linq;
using ActivitiesInterface;
using CapabilitiesModule;
using Languages.Resources;

namespace DevLayer.Activity
{
    public class SetAccessLevelActivity : ActivitiesInterface.Activity
    {
        private readonly IAccessLevelActivityContent _activityContent;

        public SetAccessLevelActivity(IAccessLevelActivityContent activityContent, bool waitForUserInput) :
            base(activityContent, waitForUserInput)
        {
            _activityContent = activityContent;
        }

        public override string Name
        {
            get
            {
                return Strings.UiString17;
            }
        }

        protected override void ResetActivity()
        {
            _activityContent.SetCurrentStep(Enum.GetName(typeof(AccessLevelActivityStep), AccessLevelActivityStep.SetAccessLevel));
        }

        protected override void RunActivity()
        {
            if (_activityContent.ReadDevice.DeviceProperties.AccessLevelRequired)
            {
                // With no levels defined there is nothing to set, so the step succeeds without
                // calling AccessControl.
                if (AccessControl.Levels.Any())
                {
                    SetAccessLevel();
                }
                else
                {
                    InvokeDone(new SuccessPurpose());
                }
            }
            else
            {
                InvokeDone(new SuccessPurpose());
            }
        }

        private void SetAccessLevel()
        {
            // Subscribing before SetAccessLevel lets a completion raised during that call still
            // finish the activity.
            AccessControl.AccessLevelSet += OnAccessLevelSet;
            AccessControl.SetAccessLevel(ComponentStrings.DevLayer_Activity_SetAccessLevelActivity_SystemOwner , _activityContent.ReadDevice.Node);
        }

        private void OnAccessLevelSet(object sender, EventArgs e)
        {
            AccessControl.AccessLevelSet -= OnAccessLevelSet;
            InvokeDone(new SuccessPurpose());
        }
    }
}
