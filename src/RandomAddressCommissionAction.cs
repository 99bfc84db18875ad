/*
 * Scans the DALI bus by random address and commissions what it finds, then initializes and
 * identifies the resulting short addresses against the network node. The result is reported once
 * through RaiseDevicesFound. The scan and init stages each attach a one-shot handler that detaches
 * itself when raised.
 */
using ActivitiesInterface;
using CommLayer.InterfaceProxy;
using CommLayerInterface;
using NetworkLayout;
using System;

internal class RandomAddressCommissionAction : ActivityBase
{
    private readonly DaliDiscoverProxy _daliDiscoverProxy;
    private readonly NetworkNode _networkNode;
    /// <summary>
    /// Nullable: when unset, Start passes a fallback from ConstantLookup instead.
    /// </summary>
    private readonly byte? _communicationAddress;

    internal RandomAddressCommissionAction(CommLayer.ICommunicationManager communicationManager, NetworkNode networkNode, byte? communicationAddress )
    {
        _daliDiscoverProxy = new DaliDiscoverProxy(communicationManager);
        _networkNode = networkNode;
        _communicationAddress = communicationAddress;
    }

    public override void Start()
    {   base.RaiseLogged(EmbeddedStringStore.LookupString(13267), LoggableEventArgs.Levels.Information);
        // The handler is attached before the scan starts so a completion raised inside the call is
        // still caught.
        _daliDiscoverProxy.ScanByRandomAddressAndCommissionDone += OnScanByRandomAddressAndCommissionDone;

        // The scan call returns nothing here, so the outcome arrives only through the done event.
        if (_communicationAddress != null)  { _daliDiscoverProxy.ScanByRandomAddressAndCommission((byte)_communicationAddress); }
        else                                { _daliDiscoverProxy.ScanByRandomAddressAndCommission((byte)ConstantLookup.he(5)); }
    }

    private void OnScanByRandomAddressAndCommissionDone(object sender, ScanByRandomAddressAndCommissionEventArgs e)
    {   _daliDiscoverProxy.ScanByRandomAddressAndCommissionDone -= OnScanByRandomAddressAndCommissionDone;

        if (e.Success)
        {   _daliDiscoverProxy.DeviceInitDone += InitAndIdentifyDevices_DeviceInitDone;
            // On success the scan's short addresses go straight to init, with the init handler
            // attached first for the same reason as in Start.
            _daliDiscoverProxy.InitAndIdentifyDevices(e.ShortAddresses, _networkNode);
            return;
        }

        // A failed scan reports false without any init step.
        RaiseDevicesFound(false);
    }

    /// <summary>
    /// Reports true once init ends; this EventArgs carries no status to check.
    /// </summary>
    private void InitAndIdentifyDevices_DeviceInitDone(object sender, EventArgs e)
    {   _daliDiscoverProxy.DeviceInitDone -= InitAndIdentifyDevices_DeviceInitDone;
        RaiseDevicesFound(true);
    }
}
