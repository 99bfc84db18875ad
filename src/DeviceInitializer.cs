using System;
using System.Collections.Generic;
using System.Linq;
using CapabilitiesModule;
using CommLayer;
using CommLayer.InterfaceProxy;
using CommLayerInterface;
using DeviceLayerInterface;
using NetworkLayout;
using Utility;

/// <summary>
/// This class handles the initialize and finalize of a device as well as the dirty bytes writing.
/// </summary>
internal class DeviceInitializer
{
    #region Private fields
    private readonly NetworkNode _node;
    private readonly CommInitializationProxy _proxy;
    private readonly DirtyBytesProxy _dirtyProxy;
    private readonly ICommunicationManager _commManager;
    private bool _setAccessLevel;
    private StatusEventArgs _initializationEventArgs;
    private List<ushort> _initializeMemoryBanksToWrite;
    private List<ushort> _initializeWritableMemoryBanks;
    #endregion

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="node">The node that should be handled in this class.</param>
    /// <param name="commManager">The communication manager to use.</param>
    internal DeviceInitializer(NetworkNode node, ICommunicationManager commManager)
    {
        _node = node;
        _proxy = new CommInitializationProxy(commManager);
        _dirtyProxy = new DirtyBytesProxy(commManager);
        _commManager = commManager;
    }

    /// <summary>
    /// Event that happens when the communication initialize sequence for the node has been completed.
    /// </summary>
    internal event EventHandler<StatusEventArgs> CommInitializeDone;

    /// <summary>
    /// Event that happens when the communication finalize sequence for the node has been completed.
    /// </summary>
    internal event EventHandler<StatusEventArgs> CommFinalizeDone;

    /// <summary>
    /// Does this device support an abort?
    /// </summary>
    internal bool AbortSupported
    {
        get { return _proxy.AbortInitializationSupported(_node); }
    }

    /// <summary>
    /// If the communication initialize sequence need a user action this event will tell which action.
    /// </summary>
    /// <param name="header">The header for the message.</param>
    /// <param name="text">The text for the message.</param>
    /// <returns>True if an user action are needed.</returns>
    internal bool GetUserActionPrompt(out string header, out string text)
    {
        return _proxy.InitializationRequiresUserAction(_node, out header, out text);
    }

    /// <summary>
    /// If the communication initialize sequence is required for this device.
    /// </summary>
    /// <returns>True if an initialize sequence should be executed.</returns>
    internal bool IsInitializationRequired()
    {
        return _proxy.InitializationRequired(_node);
    }

    /// <summary>
    /// If the initialize sequence are supported, the user can abort. 
    /// </summary>
    internal void AbortInitialization()
    {
        _proxy.AbortInitialization(_commManager.CurrentCommType);
    }

    /// <summary>
    /// This is called at the beginning of a updateload to initialize the device.
    /// When the process is done the event CommInitializeDone will happen. 
    /// </summary>
    /// <param name="setAccessLevel">If the access level are written in the updateload form</param>
    /// <param name="status">If the status bytes should be written during the initialize sequence, this will set the
    /// status of the device.</param>
    /// <param name="membanksToWrite">If only some memory banks should be written this parameter will set which ones</param>
    /// <param name="writableMemoryBanks">Some devices have more memory banks that can be written than others. If that
    /// is the case for this node, this will set which ones that are writable.</param>
    internal void StartInitialization(bool setAccessLevel, ReadWriteStatus status, List<ushort> membanksToWrite,
        List<ushort> writableMemoryBanks = null)
    {
        _setAccessLevel = setAccessLevel;
        // The bank lists are kept as given, not copied, and are used later by DirtyBytes; null
        // writable banks is the default.
        _initializeMemoryBanksToWrite = membanksToWrite;
        _initializeWritableMemoryBanks = writableMemoryBanks;
        _initializationEventArgs = null;

        // Without an init sequence the chain starts at the access level step, which then leads on
        // to dirty bytes and NextSteps, so CommInitializeDone is still raised.
        if (!IsInitializationRequired())
        {
            AccessLevel();
            return;
        }

        // Subscribed before InitializeCommunication so a completion raised during that call is not
        // missed.
        _proxy.CommInitializationDone += CommInitializationDone;
        _proxy.InitializeCommunication(_node, status, true);
    }

    /// <summary>
    /// This is called when the work on the device is done. If requested the access level is reset first,
    /// after that the communication is finalized and the event CommFinalizeDone will happen.
    /// </summary>
    /// <param name="accessLevel">If the access level should be reset before the finalize</param>
    internal void ApplyAccessLevel(bool accessLevel)
    {
        // The reset is skipped when there are no access levels or the caller did not ask for it,
        // and the finalize runs at once.
        if (!CapabilitiesModule.AccessControl.Levels.Any()
            || !accessLevel)
        {
            CommFinalize();
            return;
        }

        // The reset completion uses the same AccessLevelSet event as the set step, but goes
        // through a separate handler that leads to the finalize.
        CapabilitiesModule.AccessControl.AccessLevelSet += AccessLevelReset;
        CapabilitiesModule.AccessControl.ResetAccessLevel(_node);
    }

    /// <summary>
    /// This function is executed when the initialize sequence are done.
    /// </summary>
    /// <param name="sender">Not used.</param>
    /// <param name="e">The result status of the initialize sequence.</param>
    private void CommInitializationDone(object sender, StatusEventArgs e)
    {
        // The handler is removed before anything else so a later init run on the same proxy does
        // not call this method twice.
        _proxy.CommInitializationDone -= CommInitializationDone;
        _initializationEventArgs = e;
        if (e.Result)
        {
            AccessLevel();
            return;
        }

        // Access level and dirty bytes are skipped after a failed init sequence; the failure goes
        // straight to CommInitializeDone.
        NextSteps(false);
    }

    /// <summary>
    /// When the initialize sequence are done the access level should be set in the IED.
    /// </summary>
    private void AccessLevel()
    {
        // When no access levels are defined, or the caller did not ask for one, the chain
        // continues straight to the dirty bytes.
        if (!CapabilitiesModule.AccessControl.Levels.Any()
            || !_setAccessLevel)
        {
            DirtyBytes();
            return;
        }

        // Subscribed before SetAccessLevel for the same reason; AccessLevelSet removes itself once
        // it runs.
        CapabilitiesModule.AccessControl.AccessLevelSet += AccessLevelSet;
        CapabilitiesModule.AccessControl.SetAccessLevel(EmbeddedStringStore.LookupString(9026), _node);
    }

    /// <summary>
    /// This function is executed when the setting of the access level are done.
    /// </summary>
    /// <param name="sender">Not used.</param>
    /// <param name="e">Not used.</param>
    private void AccessLevelSet(object sender, AccessLevelSetEventArgs e)
    {
        CapabilitiesModule.AccessControl.AccessLevelSet -= AccessLevelSet;
        DirtyBytes();
    }

    /// <summary>
    /// The last part of the initialize is to set the dirty bytes to the IED
    /// </summary>
    private void DirtyBytes()
    {
        // Devices without dirty-byte support count as successful; only a supported device whose
        // bank write does not return Successful makes the step fail.
        var success = _dirtyProxy.DirtyBytesSupported(_node) == false
            || _dirtyProxy.SetMemorybanksToWrite(_node, _initializeMemoryBanksToWrite, _initializeWritableMemoryBanks) == Responses.Successful;
        NextSteps(success);
    }

    /// <summary>
    /// When the access level has been reset this function will continue with the communication finalize.
    /// </summary>
    /// <param name="sender">Not used.</param>
    /// <param name="e">Not used.</param>
    private void AccessLevelReset(object sender, EventArgs e)
    {
        CapabilitiesModule.AccessControl.AccessLevelSet -= AccessLevelReset;
        CommFinalize();
    }

    /// <summary>
    /// This function will finalize the initialize sequence.
    /// </summary>
    /// <param name="success">If the steps in the initialize sequence has been successful.</param>
    private void NextSteps(bool success)
    {
        var handler = CommInitializeDone;
        if (handler == null)
        {
            // With no subscriber the outcome is dropped and _initializationEventArgs is left as it
            // is.
            return;
        }

        if (_initializationEventArgs == null)
        {
            // Created here when the init sequence was skipped (StartInitialization went straight
            // to AccessLevel), so there is no result from the proxy to merge with.
            _initializationEventArgs = new StatusEventArgs(success, false);
        }
        // Result is ANDed, so a failed init sequence (stored in CommInitializationDone) stays
        // failed even if later steps succeed; a true success only passes when the init sequence
        // itself succeeded.
        _initializationEventArgs.Result &= success;

        handler(this, _initializationEventArgs);
    }

    /// <summary>
    /// This method will execute the finalize function, either directly
    /// or, if the communication initialize is required, it will run the communication finalize first.
    /// </summary>
    private void CommFinalize()
    {
        // This repeats the check from StartInitialization, so finalization only runs the device
        // sequence when the device needs it at that moment.
        if (IsInitializationRequired())
        {
            _proxy.CommFinalizationDone += CommFinalizationDone;
            _proxy.FinalizeCommunication(_node);
            return;
        }

        // When no device sequence is needed the finalize reports success and no error.
        OnCommFinalize(new StatusEventArgs(true, false));
    }

    /// <summary>
    /// This functions is executed when the communication finalize has been completed.
    /// </summary>
    /// <param name="sender">Not used.</param>
    /// <param name="e">The result of the finalize.</param>
    private void CommFinalizationDone(object sender, StatusEventArgs e)
    {
        // The handler is removed first so each finalize raises CommFinalizeDone only once.
        _proxy.CommFinalizationDone -= CommFinalizationDone;
        OnCommFinalize(e);
    }

    /// <summary>
    /// When the communication finalize sequence are done this function will fire an event about it, so the caller will know the result
    /// of the call and continue with the next step.
    /// </summary>
    /// <param name="e">The result of the finalize.</param>
    private void OnCommFinalize(StatusEventArgs e)
    {
        var handler = CommFinalizeDone;
        if (handler == null)
        {
            return;
        }
        handler(this, e);
    }
}
