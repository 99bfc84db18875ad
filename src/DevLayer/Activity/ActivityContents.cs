using System;
using System.Collections.Generic;
using ActivitiesInterface;
using CommLayer;
using CommLayerInterface;
using DeviceLayerInterface;

namespace DevLayer.Activity
{
    /// <summary>
    /// What the host hands IdentifyDeviceActivity: the bus to identify on, the device layer to load
    /// into, the supported products, and where the found devices go.
    /// </summary>
    public interface IIdentifyDeviceActivityContent : IActivityContent
    {
        ICommunicationManager CommunicationManager { get; }

        CommType CommunicationType { get; }

        IDeviceLayer DevLayer { get; }

        byte? CommunicationAddress { get; }

        bool CommissionAll { get; }

        bool MultipleDeviceConfiguring { get; }

        global::DevLayer.SupportedDevicesCollection SupportedDevicesCollection { get; }

        /// <summary>
        /// Unsupported versions by product name.
        /// </summary>
        Dictionary<string, string> UnsupportedDevices { get; }

        UserAction UserAction { get; set; }

        IDevice ReadDevice { get; set; }

        IDevice WriteDevice { get; set; }

        Tuple<string, string, object[]> StepAndGuiMessageParams { get; set; }
    }

    /// <summary>
    /// What the host hands the activities that wait for a device to arrive or to leave.
    /// </summary>
    public interface IWaitForDeviceActivityBaseContent : IActivityContent
    {
        event EventHandler StorageChangedEvent;

        ICommunicationManager CommunicationManager { get; }

        CommType CommunicationType { get; }

        WaitForDeviceActionActivityStep UserAction { get; }

        bool EarlierActivityFailed { get; set; }
    }

    /// <summary>
    /// What the host hands the activities that open and close communication.
    /// </summary>
    public interface IInitializeFinalizeCommunicationActivityContent : IActivityContent
    {
        event EventHandler StorageChangedEvent;

        ICommunicationManager CommunicationManager { get; }

        CommType CommunicationType { get; }

        IDevice WriteDevice { get; }

        UserAction UserAction { get; }

        List<ushort> InvalidDirtyBitsMemoryBanks { get; set; }

        ICollection<string> UniqueDeviceIds { get; }

        int BatchProgress { get; set; }
    }

    public interface ICheckIfDevicePresentActivityContent : IActivityContent
    {
        ICommunicationManager CommunicationManager { get; }
    }

    public interface IIdenticalDeviceComparisonActivityContent : IActivityContent
    {
        bool CommissionAll { get; }

        bool MultipleDeviceConfiguring { get; }

        bool WriteAndVerify { get; }

        IDeviceLayer DevLayer { get; }

        ActivityContent.BadgeUserAction UserAction { get; }
    }

    public interface ILogDevicePropertiesActivityContent : IActivityContent
    {
        IDeviceLayer DevLayer { get; }

        bool IdentifyOnly { get; }

        ICommunicationManager CommunicationManager { get; }
    }

    public interface IAccessLevelActivityContent : IActivityContent
    {
        IDevice ReadDevice { get; }
    }

    public interface IResetShortAddressActivityContent : IActivityContent
    {
        IDevice ReadDevice { get; }

        bool CommissionAll { get; }

        ICommunicationManager CommunicationManager { get; }
    }
}
