/*
 * Selects and runs one device-identification activity based on the activity content's flags and
 * communication type. The factory returns one of several activity types, each used through
 * ActivityBase. A caller subscribes to DevicesFound, and optionally Logged, and then calls Start.
 * For non-CAN transports, the discover activity chains two asynchronous proxy calls. It subscribes
 * to each completion event only while waiting for it, then reports success through DevicesFound.
 */
using ActivitiesInterface;
using CapabilitiesModule;
using CommLayerInterface;
using DevLayer.Activity;
using FileHandler;
using NetworkLayout;
using System;
using Utility;
using Utility.EventArgs;
using Languages;
using CommLayer.InterfaceProxy;

internal abstract class ActivityBase
{
    #region Events

    /// <summary>
    /// Raised when an activity finishes; the arguments carry only the success flag, with the other
    /// two values null.
    /// </summary>
    public event EventHandler<ResultEventArgs> DevicesFound;

    public event EventHandler<LoggableEventArgs> Logged;

    #endregion
    #region Protected Constructors

    protected ActivityBase()
    {
    }

    #endregion
    #region Public Methods

    public abstract void Start();

    #endregion
    #region Protected methods

    protected void RaiseDevicesFound(bool success)
    {
        DevicesFound?.Invoke(this, new ResultEventArgs(success, null, null));
    }

    protected void RaiseLogged(string message, LoggableEventArgs.Levels level)
    {
        // Each message is stamped with local time at the moment of raising.
        Logged?.Invoke(this, new LoggableEventArgs(message, DateTime.Now, level));
    }

    #endregion
}

internal static class ActivityFactory
{
    internal static ActivityBase CreateActivity(IIdentifyDeviceActivityContent activityContent,
        NetworkNode networkNode, byte? communicationAddress)
    {
        // This branch is taken only when multiple-device configuring is set and commission-all is
        // not. For example, both flags true goes to the second builder.
        if (activityContent.MultipleDeviceConfiguring && !activityContent.CommissionAll)
        {
            return GetIdentifyDeviceWithoutEventHandling(activityContent, networkNode);
        }
        return GetIdentifyDeviceWithEventHandling(activityContent, networkNode, communicationAddress);
    }

    private static ActivityBase GetIdentifyDeviceWithoutEventHandling(IIdentifyDeviceActivityContent activityContent,
        NetworkNode networkNode)
    {
        if (activityContent.CommunicationType == CommType.CAN)
        {
            return new SingleDeviceCommissionAction(activityContent.CommunicationManager, networkNode);
        }
        // On this branch, any non-CAN type throws instead of falling back to discovery.
        throw new NotSupportedException(MISC.NOT_IMPLEMENTED_YET);
    }

    private static ActivityBase GetIdentifyDeviceWithEventHandling(IIdentifyDeviceActivityContent activityContent, 
        NetworkLayout.NetworkNode networkNode, byte? communicationAddress)
    {
        switch (activityContent.CommunicationType)
        {
            case CommType.CAN:
                if (activityContent.CommissionAll)
                {
                    return new CommissionAllDevicesAction(activityContent.CommunicationManager, networkNode);
                }
                // CAN without commission-all passes the optional address through unchanged,
                // including null.
                return new RandomAddressCommissionAction(activityContent.CommunicationManager, networkNode, communicationAddress);
            default:
                // Every non-CAN communication type uses discovery followed by identification.
                return new DiscoverAndIdentifyActivity(activityContent.CommunicationManager, networkNode);
        }
    }
}

internal class DiscoverAndIdentifyActivity : ActivityBase
{
    #region Internal Constructors

    internal DiscoverAndIdentifyActivity(CommLayer.ICommunicationManager communicationManager, NetworkNode networkNode)
    {
        this._discoverProxy = new DiscoverProxy(communicationManager);
        this._networkNode = networkNode;
    }

    #endregion
    #region Public Methods

    public override void Start()
    {
        // Subscribing before calling Discover ensures a completion raised during the call is still
        // handled.
        this._discoverProxy.DiscoveryDone += this.OnDiscoveryDone;
        this._discoverProxy.Discover(this._networkNode);
    }

    #endregion
    #region Eventhandler
    private void OnDiscoveryDone(object sender, DiscoverResultEventArgs e)
    {
        // Detaching first keeps a repeated DiscoveryDone from starting Identify twice. The
        // discovery result is not inspected here.
        this._discoverProxy.DiscoveryDone -= this.OnDiscoveryDone;
        this._discoverProxy.IdentifyDone += this.OnIdentifyDone;
        this._discoverProxy.Identify(this._networkNode);
    }

    private void OnIdentifyDone(object sender, IdentifyResultEventArgs e)
    {
        this._discoverProxy.IdentifyDone -= this.OnIdentifyDone;
        // Only ACCEPTED counts as success; any other status reports false.
        RaiseDevicesFound(e.Status == ResultState.ACCEPTED);
    }

    #endregion
    #region Private Variables

    private readonly DiscoverProxy _discoverProxy;
    private readonly NetworkNode _networkNode;

    #endregion
}
