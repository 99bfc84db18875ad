// Stand-in for the host's part of the workflow engine: the contents that the tool hands the
// activities. Each holds what the host sets up and what the activity reports back.
using System;
using System.Collections.Generic;
using ActivitiesInterface;
using CommLayer;
using CommLayerInterface;
using DevLayer;
using DevLayer.Activity;
using DeviceLayerInterface;

namespace ActivityContents
{
    public class IdentifyDeviceActivityContent : ActivityContent, IIdentifyDeviceActivityContent
    {
        public ICommunicationManager CommunicationManager { get; set; } = CommLayer.CommunicationManager.Instance;

        public CommType CommunicationType { get; set; } = CommType.CAN;

        public IDeviceLayer DevLayer { get; set; } = DeviceLayer.GetInstance;

        public byte? CommunicationAddress { get; set; }

        public bool CommissionAll { get; set; }

        public bool MultipleDeviceConfiguring { get; set; }

        public SupportedDevicesCollection SupportedDevicesCollection { get; set; }

        public Dictionary<string, string> UnsupportedDevices { get; set; } = new Dictionary<string, string>();

        public UserAction UserAction { get; set; }

        public IDevice ReadDevice { get; set; }

        public IDevice WriteDevice { get; set; }

        public Tuple<string, string, object[]> StepAndGuiMessageParams { get; set; }
    }

    public class WaitForDeviceActionActivityContent : ActivityContent, IWaitForDeviceActivityBaseContent
    {
        public event EventHandler StorageChangedEvent;

        public ICommunicationManager CommunicationManager { get; set; } = CommLayer.CommunicationManager.Instance;

        public CommType CommunicationType { get; set; } = CommType.CAN;

        public WaitForDeviceActionActivityStep UserAction { get; set; }

        public bool EarlierActivityFailed { get; set; }

        /// <summary>
        /// The user changed something the activity watches, such as its answer.
        /// </summary>
        public void ChangeStorage()
        {
            StorageChangedEvent?.Invoke(this, EventArgs.Empty);
        }
    }

    public class InitializeFinalizeCommunicationActivityContent : ActivityContent, IInitializeFinalizeCommunicationActivityContent
    {
        public event EventHandler StorageChangedEvent;

        public ICommunicationManager CommunicationManager { get; set; } = CommLayer.CommunicationManager.Instance;

        public CommType CommunicationType { get; set; } = CommType.CAN;

        public IDevice WriteDevice { get; set; }

        public UserAction UserAction { get; set; }

        public List<ushort> InvalidDirtyBitsMemoryBanks { get; set; }

        public ICollection<string> UniqueDeviceIds { get; } = new List<string>();

        public int BatchProgress { get; set; }

        public void ChangeStorage()
        {
            StorageChangedEvent?.Invoke(this, EventArgs.Empty);
        }
    }

    public class CheckIfDevicePresentActivityContent : ActivityContent, ICheckIfDevicePresentActivityContent
    {
        public ICommunicationManager CommunicationManager { get; set; } = CommLayer.CommunicationManager.Instance;
    }

    public class IdenticalDeviceComparisonActivityContent : ActivityContent, IIdenticalDeviceComparisonActivityContent
    {
        public bool CommissionAll { get; set; }

        public bool MultipleDeviceConfiguring { get; set; }

        public bool WriteAndVerify { get; set; }

        public IDeviceLayer DevLayer { get; set; } = DeviceLayer.GetInstance;

        public BadgeUserAction UserAction { get; set; }
    }

    public class LogDevicePropertiesActivityContent : ActivityContent, ILogDevicePropertiesActivityContent
    {
        public IDeviceLayer DevLayer { get; set; } = DeviceLayer.GetInstance;

        public bool IdentifyOnly { get; set; }

        public ICommunicationManager CommunicationManager { get; set; } = CommLayer.CommunicationManager.Instance;
    }

    public class AccessLevelActivityContent : ActivityContent, IAccessLevelActivityContent
    {
        public IDevice ReadDevice { get; set; }
    }

    public class ResetShortAddressActivityContent : ActivityContent, IResetShortAddressActivityContent
    {
        public IDevice ReadDevice { get; set; }

        public bool CommissionAll { get; set; }

        public ICommunicationManager CommunicationManager { get; set; } = CommLayer.CommunicationManager.Instance;
    }
}
