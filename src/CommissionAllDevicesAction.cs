/*
 * Commissions all devices through a commission proxy, then initializes and identifies the
 * commissioned devices against the given network node. The result is reported through
 * RaiseDevicesFound. Each stage attaches its completion handler before starting, and each handler
 * detaches itself when it runs.
 */
using ActivitiesInterface;
using CommLayerInterface;
using System;
using System.Linq;

internal class CommissionAllDevicesAction : ActivityBase
{
    private readonly CommLayer.InterfaceProxy.CommissionProxy _commissionProxy;
    private readonly NetworkLayout.NetworkNode _networkNode;

    internal CommissionAllDevicesAction(CommLayer.ICommunicationManager communicationManager, NetworkLayout.NetworkNode networkNode)
    {
        _commissionProxy = new CommLayer.InterfaceProxy.CommissionProxy(communicationManager);
        _networkNode = networkNode;
    }
    public override void Start()
    {
        base.RaiseLogged(EmbeddedStringStore.LookupString(13241), ActivitiesInterface.LoggableEventArgs.Levels.Information);
        // Subscribing before the call means a completion raised during CommissionAllDevices itself
        // is still caught.
        _commissionProxy.CommissioningDone += OnCommissioningDone;

        // On a false return the handler is removed and failure is reported here, so the outcome
        // does not wait on an event.
        if (!_commissionProxy.CommissionAllDevices())
        {
            _commissionProxy.CommissioningDone -= OnCommissioningDone;
            RaiseDevicesFound(false);
        }
    }

    private void OnCommissioningDone(object sender, CommissioningResultEventArgs e)
    {   _commissionProxy.CommissioningDone -= OnCommissioningDone;

        if (e.ResultStatus == CommissioningStatus.Ok)
        {
            // Each commissioned device becomes a key mapped to true; ToDictionary throws if the
            // same device appears twice.
            var devices = e.CommissionedDevices.ToDictionary(device => device, device => true);

            _commissionProxy.DeviceInitDone += OnDeviceInitDone;
            _commissionProxy.InitAndIdentifyDevices(devices, _networkNode);
            return;
        }

        RaiseDevicesFound(false);
    }

    /// <summary>
    /// Success is reported once init and identify finish, since this EventArgs carries no status to
    /// check.
    /// </summary>
    private void OnDeviceInitDone(object sender, EventArgs e)
    {   _commissionProxy.DeviceInitDone -= OnDeviceInitDone;
        RaiseDevicesFound(true);
    }
}
