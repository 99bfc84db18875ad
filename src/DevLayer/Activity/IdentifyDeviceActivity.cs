/*
 * Runs one identification pass over a communication network. It checks that the content's
 * communication manager, device layer and network root are present, clears the device layer and
 * starts a device-finding activity from the root node. Control then moves through event callbacks:
 * the finder's DevicesFound triggers LoadDevices, and its DevicesLoaded triggers validation of the
 * found physical devices. Each completion handler unsubscribes itself before going on, so a repeat
 * pass after an address reset starts with fresh subscriptions. The activity ends through Exit,
 * which records the exit code and step message, or through direct InvokeDone calls for addressing,
 * cancellation or termination.
 */
using System;
using System.Globalization;
using System.Linq;
using ActivitiesInterface;
using CommLayer;
using CommLayer.InterfaceProxy;
using DatabaseHandler;
using DeviceLayerInterface;
using Languages.Resources;
using NetworkLayout;
using Utility;
using Utility.EventArgs;

namespace DevLayer.Activity
{
    public class IdentifyDeviceActivity : ActivitiesInterface.Activity
    {
        #region Fields

        /// <summary>
        /// Shared content object: supplies inputs such as the communication manager, device layer
        /// and flags, and receives results such as the read and write devices, exit code, step
        /// messages and current step.
        /// </summary>
        private readonly IIdentifyDeviceActivityContent _activityContent;
        /// <summary>
        /// Passed to LoadDevices so the device layer loads devices for this profile.
        /// </summary>
        private readonly ApplicationProfile _applicationType;
        /// <summary>
        /// A new finder is created by ActivityFactory on each DetermineDevices pass and kept here
        /// so DeviceFinderOnDone can detach its handlers.
        /// </summary>
        private ActivityBase _findDevicesStrategy;
        /// <summary>
        /// Created only when all addresses are reset, and held so its completion handler can
        /// unsubscribe.
        /// </summary>
        private AddressingProxy _addressingProxy;
        /// <summary>
        /// Root of the network layout for the content's communication type. It is set in
        /// RunActivity and reused by finding, loading, address reset and write-device construction.
        /// </summary>
        private NetworkNode _rootNode;

        #endregion

        #region Constructors

        /// <summary>
        /// waitForUserInput and ignoreWarnings go to the base class, which exposes them as
        /// WaitForUserInput and IgnoreWarnings for CheckConfiguredAddress and Exit.
        /// </summary>
        public IdentifyDeviceActivity(IIdentifyDeviceActivityContent activityContent, bool waitForUserInput, bool ignoreWarnings, ApplicationProfile applicationType)
            : base(activityContent, waitForUserInput, ignoreWarnings)
        {
            _activityContent = activityContent;
            _applicationType = applicationType;
        }

        #endregion

        #region Properties

        public override string Name
        {
            get { return Strings.UiString10;}
        }

        #endregion

        #region Methods

        protected override void ResetActivity()
        {
            // Puts the UI step back to IdentifyDevice; steps are stored by their enum name string.
            _activityContent.SetCurrentStep(Enum.GetName(typeof(IdentifyDeviceActivityStep), IdentifyDeviceActivityStep.IdentifyDevice));
        }

        /// <summary>
        /// Validates the communication setup and determines the devices on the network.
        /// </summary>
        protected override void RunActivity()
        {
            // Each missing prerequisite is logged at high level before the exception, so the
            // reason reaches the log as well as the caller.
            var commMgr = _activityContent.CommunicationManager;
            if (commMgr == null) { 
                InvokeLoggableEvent(Strings.UiString08, LoggableEventArgs.Levels.High);
                throw new NullReferenceException();
            }

            var devLayer = _activityContent.DevLayer;
            if (devLayer == null)
            {
                InvokeLoggableEvent(Strings.UiString09, LoggableEventArgs.Levels.High);
                throw new NullReferenceException();
            }

            // Reads the same CommunicationManager property that was null-checked above.
            _rootNode = _activityContent.CommunicationManager.GetNetworkLayout(_activityContent.CommunicationType).Root;
            if (_rootNode == null)
            {
                InvokeLoggableEvent(string.Format(Strings.UiString12, _activityContent.CommunicationType), LoggableEventArgs.Levels.High);
                throw new NullReferenceException();
            }

            //Reset the network layout by finding all physical devices on it
            DetermineDevices();
        }

        /// <summary>
        /// Runs from RunActivity and again after each address reset. Clearing first means the
        /// device layer holds only devices found in this pass. Handlers are attached before Start,
        /// so a finder that reports during Start is still observed.
        /// </summary>
        private void DetermineDevices()
        {
            _activityContent.DevLayer.ClearDevices();

            _findDevicesStrategy = ActivityFactory.CreateActivity(_activityContent, _rootNode,
                _activityContent.CommunicationAddress);
            _findDevicesStrategy.Logged += DeviceFinderOnLog;
            _findDevicesStrategy.DevicesFound += DeviceFinderOnDone;

            _findDevicesStrategy.Start();
        }

        /// <summary>
        /// Forwards finder log messages through this activity's log at their original level.
        /// </summary>
        private void DeviceFinderOnLog(object sender, LoggableEventArgs e)
        {
            InvokeLoggableEvent(e.Message, e.Level);
        }

        /// <summary>
        /// Detaches from the finder first, so only the next pass's new finder is observed. On
        /// success the DevicesLoaded handler is attached before LoadDevices and removed again if
        /// LoadDevices throws DatabaseException, so it cannot fire afterwards.
        /// </summary>
        private void DeviceFinderOnDone(object sender, ResultEventArgs e)
        {
            _findDevicesStrategy.Logged -= DeviceFinderOnLog;
            _findDevicesStrategy.DevicesFound -= DeviceFinderOnDone;

            if (e.Result)
            {
                _activityContent.DevLayer.DevicesLoaded += DeviceLoader_DevicesLoaded;
                try
                {
                    _activityContent.DevLayer.LoadDevices(_rootNode, _applicationType);
                }
                catch (DatabaseException)
                {
                    _activityContent.DevLayer.DevicesLoaded -= DeviceLoader_DevicesLoaded;

                    //The database has become corrupted
                    InvokeLoggableEvent(ComponentStrings.ResourceManager.GetString("ES_DatabaseCorrupted", CultureInfo.CreateSpecificCulture("en")), LoggableEventArgs.Levels.High);
                    // After Exit the method returns, so nothing else runs for a failed load.
                    Exit(IdentifyDeviceActivityStep.IdentifyDevice, ExitCode.Failure,
                        ((int)ActivityComponentErrorCode.DatabaseFileCorruptedFailure).ToString());
                    return;
                }
            }
            else
            {
                //There was an error resetting network addresses
                InvokeLoggableEvent(ComponentStrings.ResourceManager.GetString("ES_DatabaseCorrupted", CultureInfo.CreateSpecificCulture("en")), LoggableEventArgs.Levels.High);
                Exit(IdentifyDeviceActivityStep.IdentifyDevice, ExitCode.Failure,
                    ((int)ActivityComponentErrorCode.DeviceLayerAddressingCommFailure).ToString());
            }
        }

        /// <summary>
        /// Detaches itself so a repeated load after an address reset does not trigger validation
        /// twice.
        /// </summary>
        void DeviceLoader_DevicesLoaded(object sender, EventArgs e)
        {
            _activityContent.DevLayer.DevicesLoaded -= DeviceLoader_DevicesLoaded;

            ValidateAllDevices();
        }

        /// <summary>
        /// Verify the type/version of device connected and its network properties. 
        /// </summary>
        private void ValidateAllDevices()
        {
            //Get all physical devices found on the network
            var deviceList = _activityContent.DevLayer.GetPhysicalDevices();

            // The device count and each device's address and name are logged at low level before
            // any check runs.
            InvokeLoggableEvent(string.Format(ComponentStrings.ES_AddressingDevicesPresent, deviceList.Count), LoggableEventArgs.Levels.Low);
            foreach (var deviceFound in deviceList) { InvokeLoggableEvent(string.Format(ComponentStrings.ES_AddressingDeviceInfo, deviceFound.Node.Address, deviceFound.DisplayName), LoggableEventArgs.Levels.Low); }

            // The filters chain: a device matches only if its display name is a key in
            // UnsupportedDevices and the mapped version equals its version. Example: with a map
            // {"X":"2"}, device X version 2 exits here and X version 3 goes on. The first match
            // ends validation.
            foreach (var device in deviceList.Where(isUnsupportedDevice).Where(isUnsupportedVersion))
            {
                InvokeLoggableEvent(string.Format(ComponentStrings.ResourceManager.GetString("ES_DeviceNotSupportedV2", CultureInfo.CreateSpecificCulture("en")), device.DisplayName, device.Version), LoggableEventArgs.Levels.High);
                Exit(IdentifyDeviceActivityStep.IdentifyDevice, ExitCode.Failure,
                    ((int)ActivityComponentErrorCode.DeviceLayerUnsupportedVersionFailure).ToString(), new object[2] { device.DisplayName, device.Version });
                return;
            }

            //Ensure that all devices are supported by the device layer
            foreach (var device in deviceList.Where(d => d.DeviceProperties.SupportsWriteProtectionError)) 
            {
                // Any device whose properties report SupportsWriteProtectionError ends the
                // activity with the unsupported-device code at the first match.
                InvokeLoggableEvent(ComponentStrings.ResourceManager.GetString("ES_DeviceNotSupported", CultureInfo.CreateSpecificCulture("en")), LoggableEventArgs.Levels.High);
                Exit(IdentifyDeviceActivityStep.IdentifyDevice, ExitCode.Failure, ((int)ActivityComponentErrorCode.DeviceLayerUnsupportedDeviceFailure).ToString()); return; 
            }

            //Compare devices found with supported devices list; stop if there are unsupported devices found
            if (_activityContent.SupportedDevicesCollection != null)
            {
                // Runs only when a supported list is provided. Every device must resolve by
                // display name and version, and the first that resolves to null stops validation.
                foreach (var device in deviceList)
                {
                    var supportedDevice = _activityContent.SupportedDevicesCollection.GetSupportedDevice(device.DisplayName, device.Version);
                    if (supportedDevice == null)
                    {
                        InvokeLoggableEvent(ComponentStrings.ResourceManager.GetString("ES_DeviceNotSupported", CultureInfo.CreateSpecificCulture("en")), LoggableEventArgs.Levels.High);
                        Exit(IdentifyDeviceActivityStep.IdentifyDevice, ExitCode.Failure, ((int)ActivityComponentErrorCode.DeviceLayerUnsupportedDeviceFailure).ToString()); return; 
                    }
                }
            }

            //Identify devices
            if (deviceList.Count == 0)
            {
                // An empty list is rejected only here, after the support checks, which all pass
                // with zero devices.
                InvokeLoggableEvent(ComponentStrings.ResourceManager.GetString("ES_IdentifyDeviceNoDevicesFound", CultureInfo.CreateSpecificCulture("en")), LoggableEventArgs.Levels.High);
                Exit(IdentifyDeviceActivityStep.IdentifyDevice, ExitCode.Failure, ((int)ActivityComponentErrorCode.DeviceLayerNoDeviceFoundFailure).ToString());
                return;
            }

            // Assigned only in the single-device or commission-all branch.
            bool showAddressingActivity;
            // More than one device without CommissionAll ends with a Success exit code. For
            // example, three devices with CommissionAll false take this branch. With CommissionAll
            // true, any nonzero count falls through and only the first device is examined.
            if (deviceList.Count != 1 && !_activityContent.CommissionAll)
            {
                InvokeLoggableEvent(ComponentStrings.ResourceManager.GetString("ES_IdentifyDeviceManyDevicesFound", CultureInfo.CreateSpecificCulture("en")), LoggableEventArgs.Levels.High);
                Exit(IdentifyDeviceActivityStep.IdentifyDevice, ExitCode.Success,
                    ((int)ActivityComponentErrorCode.Success).ToString());
            }
            else
            {
                // Short-circuit: an unconfigured first device goes straight to addressing, and
                // only a configured one calls CheckConfiguredAddress. When that returns false (it
                // exited, terminated or started a reset), nothing more happens here.
                showAddressingActivity = (deviceList.First().Node.State != NetworkNodeState.Configured) || CheckConfiguredAddress();
                if (showAddressingActivity)
                {
                    SetReadAndWriteDevices();
                    ProceedToAddressingActivity();
                }
            }
        }

        /// <summary>
        /// Returns true only when a user interaction ended with something other than Accept. Every
        /// other path exits, reports termination or starts an address reset, and returns false.
        /// </summary>
        private bool CheckConfiguredAddress()
        {
            // Without either flag, a configured device is treated as a warning and the run ends
            // with Success.
            if (_activityContent.MultipleDeviceConfiguring || _activityContent.CommissionAll)
            {
                InvokeLoggableEvent(Strings.UiString07, LoggableEventArgs.Levels.Low);
                _activityContent.SetCurrentStep(Enum.GetName(typeof(IdentifyDeviceActivityStep), IdentifyDeviceActivityStep.ShowAddressingActivity));
                if (WaitForUserInput)
                {
                    // Blocks until the user finishes; UserAction is read after this.
                    WaitForUserToCompleteInteraction();
                }
                else
                {
                    // Without user input the warning stops the run, unless IgnoreWarnings is set,
                    // in which case Accept is assumed.
                    if (!IgnoreWarnings)
                    {
                        InvokeLoggableEvent(ComponentStrings.ResourceManager.GetString("ES_WarningIgnored", CultureInfo.CreateSpecificCulture("en")), LoggableEventArgs.Levels.High);
                        Exit(IdentifyDeviceActivityStep.IdentifyDevice, ExitCode.Success, ((int)ActivityComponentErrorCode.Success).ToString());
                        return false;
                    }

                    _activityContent.UserAction = UserAction.Accept;
                }
                // A termination requested during the wait takes priority over the user's choice.
                if (Terminating)
                {
                    InvokeDone(new TerminatedPurpose());
                    return false;
                }

                if (_activityContent.UserAction != UserAction.Accept)
                {
                    return true;
                }

                _activityContent.SetCurrentStep(Enum.GetName(typeof(IdentifyDeviceActivityStep), IdentifyDeviceActivityStep.ShowAddressingActivity));
                InvokeLoggableEvent(Strings.UiString11, LoggableEventArgs.Levels.Low);
                // The reset's completion handler calls DetermineDevices, so the whole find, load
                // and validate sequence runs again on the reset addresses.
                ResetAllAddresses();
                return false;
            }
            else
            {
                InvokeLoggableEvent(ComponentStrings.ResourceManager.GetString("ES_WarningIgnored", CultureInfo.CreateSpecificCulture("en")), LoggableEventArgs.Levels.High);
                Exit(IdentifyDeviceActivityStep.IdentifyDevice, ExitCode.Success, ((int)ActivityComponentErrorCode.Success).ToString());
                return false;
            }
        }

        private void ResetAllAddresses()
        {
            // A new proxy over the content's communication manager is created for each reset and
            // subscribed before the reset call.
            _addressingProxy = new AddressingProxy(_activityContent.CommunicationManager);
            _addressingProxy.AllAddressesReset += AddressingProxy_AllAddressesReset;
            _addressingProxy.ResetAllAddresses(_rootNode);
        }

        void AddressingProxy_AllAddressesReset(object sender, ResultEventArgs e)
        {
            _addressingProxy.AllAddressesReset -= AddressingProxy_AllAddressesReset;

            DetermineDevices();
        }

        /// <summary>
        /// Go to the addressing activity step (to select new address).
        /// </summary>
        private void ProceedToAddressingActivity()
        {
            // With user input, a Cancel action ends the activity as cancelled. Otherwise,
            // including every run without user input, it completes as success.
            _activityContent.SetCurrentStep(Enum.GetName(typeof(IdentifyDeviceActivityStep), IdentifyDeviceActivityStep.ShowAddressingActivity));
            if (WaitForUserInput)
            {
                if (_activityContent.UserAction == UserAction.Cancel)
                {
                    InvokeDone(new CancelPurpose());
                    return;
                }
            }

            InvokeDone(new SuccessPurpose());
        }

        /// <summary>
        /// Sets the device to read from and the device to write to.
        /// </summary>
        private void SetReadAndWriteDevices()
        {
            // Uses the first physical device, the same one whose state ValidateAllDevices checked.
            var device = _activityContent.DevLayer.GetPhysicalDevices().First();
            _activityContent.ReadDevice = device;
            if (_activityContent.MultipleDeviceConfiguring)
            {
                // For multi-device configuring, the write target is a clone of the read device
                // placed on a new node with the root's type and address and the found device's
                // NodeInfo. Writes then go to the root address while the read device keeps its own
                // node. The device must implement ICloneable and its clone must be an IDevice.
                var deviceNode = new DeviceNode(_rootNode.Type) { NodeInfo = device.Node.NodeInfo, Address = _rootNode.Address };
                var writeDevice = (IDevice)((ICloneable)device).Clone();
                writeDevice.SetDeviceNode(deviceNode);
                _activityContent.WriteDevice = writeDevice;
            }
            else
            {
                _activityContent.WriteDevice = device;
            }
        }

        /// <summary>
        /// Records the exit code and step message, using the parameterised form when params are
        /// given, and waits for the user if required. It then picks the outcome: termination first,
        /// FailurePurpose whenever there is no user input (even for Success exit codes), otherwise
        /// Cancel or Retry by UserAction.
        /// </summary>
        private void Exit(IdentifyDeviceActivityStep step, ExitCode exitCode, string logMessage, object[] logMessageParams = null)
        {
            _activityContent.LastExitCode = exitCode;
            if (logMessageParams == null)
            {
                _activityContent.StepAndGuiMessage = new Tuple<string, string>(Enum.GetName(typeof(IdentifyDeviceActivityStep), step), logMessage);
            }
            else
            {
                _activityContent.StepAndGuiMessageParams = new Tuple<string, string, object[]>(Enum.GetName(typeof(IdentifyDeviceActivityStep), step), logMessage, logMessageParams);
            }

            if (WaitForUserInput)
            {
                WaitForUserToCompleteInteraction();
            }

            if (Terminating)
            {
                InvokeDone(new TerminatedPurpose());
            }
            else if (!WaitForUserInput)
            {
                InvokeDone(new FailurePurpose());
            }
            else if (_activityContent.UserAction == UserAction.Cancel)
            {
                InvokeDone(new CancelPurpose());
            }
            else
            {
                InvokeDone(new RetryPurpose());
            }
        }

        #endregion

        #region Unsupported Devices

        /// <summary>
        /// True when the display name is a key of UnsupportedDevices.
        /// </summary>
        private bool isUnsupportedDevice(IDevice device)
        {
            return _activityContent.UnsupportedDevices.ContainsKey(device.DisplayName);
        }
        /// <summary>
        /// The indexer expects the name to be present; the only caller applies isUnsupportedDevice
        /// first.
        /// </summary>
        private bool isUnsupportedVersion(IDevice device)
        {
            return _activityContent.UnsupportedDevices[device.DisplayName] == device.Version;
        }

        #endregion
    }
}
