/*
 * Scans for a single DALI device, commissions it and, if it received a short address, initializes
 * and identifies it against the network node. The result is reported through RaiseDevicesFound.
 * Each stage's handler is attached before its call and detaches itself when it runs.
 */
using ActivitiesInterface;
using CommLayer.InterfaceProxy;
using CommLayerInterface;
using NetworkLayout;
using System;
using System.Collections.Generic;

internal class SingleDeviceCommissionAction : ActivityBase
{
    private readonly DaliDiscoverProxy _daliDiscoverProxy;
    private readonly NetworkNode _networkNode;
    
    public SingleDeviceCommissionAction(CommLayer.ICommunicationManager communicationManager, NetworkNode networkNode )
    {
        _daliDiscoverProxy = new DaliDiscoverProxy(communicationManager);
        _networkNode = networkNode;
    }

    public override void Start()
    {   base.RaiseLogged(EmbeddedStringStore.LookupString(13309), LoggableEventArgs.Levels.Information);
        _daliDiscoverProxy.ScanSingleDeviceAndCommissionDone += OnScanSingleDeviceAndCommissionDone;
        // The scan call returns nothing here, so only the done event ends the first stage.
        _daliDiscoverProxy.ScanSingleDeviceAndCommission();
    }

    private void OnScanSingleDeviceAndCommissionDone(object sender, ScanSingleDeviceAndCommissionEventArgs e)
    {   _daliDiscoverProxy.ScanSingleDeviceAndCommissionDone -= OnScanSingleDeviceAndCommissionDone;

        // Success needs both the Success flag and a non-null short address; a successful scan with
        // no address still falls through to the false report.
        if (e.Success)
        {   var shortAddress = e.ShortAddress;
            if (shortAddress != null)
            {   var devices = new Dictionary<byte, bool>();
                // Builds a one-entry map from the address to false, the form
                // InitAndIdentifyDevices takes.
                devices.Add(shortAddress.Value, false);
                _daliDiscoverProxy.DeviceInitDone += InitAndIdentifyDevices_DeviceInitDone;
                _daliDiscoverProxy.InitAndIdentifyDevices(devices, _networkNode);
                return;
            }
        }

        // Reached on a failed scan or on a missing address; no init runs.
        RaiseDevicesFound(false);
    }

    /// <summary>
    /// Reports true once init ends, since the event carries no status.
    /// </summary>
    private void InitAndIdentifyDevices_DeviceInitDone(object sender, EventArgs e)
    {   _daliDiscoverProxy.DeviceInitDone -= InitAndIdentifyDevices_DeviceInitDone;
        RaiseDevicesFound(true);
    }
}
