/*
 * Shared base for activities that wait for a device. It holds the typed activity content, a
 * Canceling flag and a communication initialization proxy. It maps the end state to a done
 * purpose.
 */
using ActivitiesInterface;
using CommLayer.InterfaceProxy;

namespace DevLayer.Activity
{
    public abstract class WaitForDeviceActivityBase : ActivitiesInterface.Activity
    {   private CommInitializationProxy _comProxy;

        protected WaitForDeviceActivityBase(IWaitForDeviceActivityBaseContent activityContent, bool waitForUserInput, bool ignoreWarnings)
            : base(activityContent, waitForUserInput, ignoreWarnings)
        {
            // Kept under its wait-specific interface so subclasses can use CommunicationManager,
            // CommunicationType and the step members.
            ActivityContent = activityContent;
        }

        protected WaitForDeviceActivityBase(IWaitForDeviceActivityBaseContent activityContent, bool waitForUserInput)
            : base(activityContent, waitForUserInput)
        {
            ActivityContent = activityContent;
        }

        public override string Name => Strings.UiString22;

        protected IWaitForDeviceActivityBaseContent ActivityContent { get; set; }
        protected bool Canceling { get; set; }
        protected abstract override void ResetActivity();

        /// <summary>
        /// Termination is checked before cancel, so with both flags set the result is
        /// TerminatedPurpose; SuccessPurpose is sent only when neither is set.
        /// </summary>
        protected override void RunActivity()
        {   if (Terminating)
            {   InvokeDone(new TerminatedPurpose());
                return;
            }

            if (Canceling)
            {   InvokeDone(new CancelPurpose());
                return;
            }

            InvokeDone(new SuccessPurpose());
        }

        /// <summary>
        /// Must run before DevicePresent, which uses the field set here; each call replaces the
        /// proxy with one bound to the current communication manager.
        /// </summary>
        protected void InitializeCommProxy()
        {   _comProxy = new CommInitializationProxy(ActivityContent.CommunicationManager);
        }

        /// <summary>
        /// Takes the root of the layout for the content's communication type.
        /// </summary>
        protected NetworkLayout.NetworkNode GetNetworkNode()
        {   return ActivityContent.CommunicationManager.GetNetworkLayout(ActivityContent.CommunicationType).Root;
        }

        /// <summary>
        /// A device counts as present when initialization needs no user action; both out values are
        /// discarded.
        /// </summary>
        protected bool DevicePresent(NetworkLayout.NetworkNode node)
        {   return _comProxy.InitializationRequiresUserAction(node, out var _, out var _) == false;
        }
    }
}
