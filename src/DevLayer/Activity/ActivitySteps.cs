/*
 * Each enum lists the steps of one DevLayer activity. Members are numbered from 0 in the order
 * written, so inserting one renumbers every member after it. WaitForDeviceActionActivityStep also
 * types the UserAction property of IWaitForDeviceActivityBaseContent, so its values carry the
 * user's answer as well as the activity's progress.
 */
namespace DevLayer.Activity
{
    public enum IdentifyDeviceActivityStep
    {
        IdentifyDevice,
        ShowAddressingActivity
    }

    /// <summary>
    /// The steps of the wait activities; Cancel is also the user's answer that ends a wait.
    /// </summary>
    public enum WaitForDeviceActionActivityStep
    {
        Initialization,
        WaitForDevicePresent,
        Read,
        Start,
        Done,
        Cancel
    }

    public enum InitializeFinalizeCommunicationActivityStep
    {
        InitializeCommunication,
        FinalizeCommunication,
        Finalizing
    }

    public enum CheckIfDevicePresentActivityStep
    {
        CheckIfPresent
    }

    public enum IdenticalDeviceComparisonActivityStep
    {
        IdenticalDeviceComparison,
        TestedDeviceConnection
    }

    public enum LogDevicePropertiesActivityStep
    {
        LogDeviceProperties
    }

    public enum AccessLevelActivityStep
    {
        SetAccessLevel,
        ResetAccessLevel
    }

    public enum ResetShortAddressActivityStep
    {
        Reset
    }
}
