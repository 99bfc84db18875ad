using ActivitiesInterface;
using CommLayer;
using System;
using CommLayer.InterfaceProxy;
using CommLayerInterface;
using DeviceLayerInterface;
namespace DevLayer.Activity
{
    /// <summary>
    /// Finalizes the communication with device(s) towards DALI2 or NFC.
    /// Supports finalization of devices with or without an address.
    /// </summary>
    public abstract class FinalizeCommunicationActivityBase : ActivitiesInterface.Activity
    {
        #region Fields
        /// <summary>
        /// The <see cref="CommInitializationProxy"/> used for the operation.
        /// </summary>
        private CommInitializationProxy _proxy;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructs an instance of
        /// <see cref="FinalizeCommunicationActivityBase"/>.
        /// </summary>
        /// <param name="activityContent">
        /// Reference to <see cref="ActivityContents.InitializeFinalizeCommunicationActivityContent"/>.
        /// </param>
        /// <param name="waitForUserInput">
        /// If <see cref="true"/>, the activity will wait for the user(GUI)
        /// to initiate transition from one step to the next.
        /// </param>
        protected FinalizeCommunicationActivityBase(IInitializeFinalizeCommunicationActivityContent activityContent, bool waitForUserInput)
                : base(activityContent, waitForUserInput)
        {
            // The content is stored here so derived classes reach it typed through
            // ActivityContent.
            ActivityContent = activityContent;
        }
        #endregion

        #region Properties
        /// <inheritdoc />
        public override string Name => Strings.UiString05;

        /// <summary>
        /// Gets a reference to <see cref="IInitializeFinalizeCommunicationActivityContent"/>.
        /// </summary>
        protected IInitializeFinalizeCommunicationActivityContent ActivityContent { get; }
        #endregion

        #region Protected Method Overrides
        /// <inheritdoc />
        protected override void ResetActivity()
        {
            ActivityContent.SetCurrentStep(
                    nameof(InitializeFinalizeCommunicationActivityStep.Finalizing)
            );
        }

        /// <inheritdoc />
        protected override void RunActivity()
        {
            // A new proxy is made on each run, so handlers on an earlier proxy are never shared
            // with this one.
            _proxy = new CommInitializationProxy(ActivityContent.CommunicationManager);

            // The memory bank write has to finish before communication is finalized; the
            // completion event continues the chain.
            if (ActivityContent.WriteDevice != null
                && ActivityContent.WriteDevice.FinalizeMemorybankWriteRequired())
            {
                // The handler is attached before the write starts so a write that completes
                // immediately is not missed.
                ActivityContent.WriteDevice.FinalizeMemorybankWriteDone += FinalizeMemorybankWriteFinished;

                ActivityContent.WriteDevice.FinalizeMemorybankWrite();
            }
            else
            {
                // If there is no write device, or no final write is needed, finalization starts at
                // once.
                FinalizeCommunication();
            }
        }
        #endregion

        #region Abstract Method
        /// <summary>
        /// Method to be overriden in derived classed.
        /// </summary>
        protected abstract void OnCommFinalizationDone(StatusEventArgs eventArgs);
        #endregion

        #region Protected Methods
        /// <summary>
        /// Stop with an error message.
        /// </summary>
        /// <param name="step">
        /// The last step before the error occured.
        /// </param>
        /// <param name="code">
        /// The <see cref="ActivitiesInterface.ExitCode"/>
        /// of the occured error.
        /// </param>
        /// <param name="logMessage">
        /// The message which is logged informing about
        /// the occured error.
        /// </param>
        protected void FinishAsUnsuccessful(InitializeFinalizeCommunicationActivityStep step, ActivitiesInterface.ExitCode code, string logMessage)
        {
            ActivityContent.LastExitCode = code;
            ActivityContent.StepAndGuiMessage = Tuple.Create(step.ToString(), logMessage);

            FinishAsUnsuccessful();
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Finalizes alls active interfaces towards DALI2 and NFC devices.
        /// </summary>
        private void FinalizeCommunication()
        {
            // The root of the layout for the current communication type is passed in, so the proxy
            // covers the whole layout.
            var rootNode = ActivityContent.CommunicationManager.GetNetworkLayout(ActivityContent.CommunicationType).Root;

            // When no initialization is required there is nothing to finalize, and the activity
            // succeeds without raising OnCommFinalizationDone, so no device id or progress is
            // recorded.
            if (_proxy.InitializationRequired(rootNode))
            {
                // The handler is subscribed before finalization starts so a completion raised at
                // once is still caught.
                _proxy.CommFinalizationDone += OnCommFinalizationDone;
                _proxy.FinalizeCommunication(rootNode);
            }
            else
            {
                InvokeDone(new ActivitiesInterface.SuccessPurpose());
            }
        }
        #endregion

        #region Event handling methods
        /// <summary>
        /// Called when writing the finalization memory bank operation has
        /// been performed.
        /// </summary>
        /// <param name="sender">The sender of this method</param>
        /// <param name="e">The event arguments as <see cref="EventArgs"/>.</param>
        private void FinalizeMemorybankWriteFinished(object sender, EventArgs e)
        {
            // Unsubscribing first means a second run on the same device does not call this handler
            // twice.
            ActivityContent.WriteDevice.FinalizeMemorybankWriteDone -= FinalizeMemorybankWriteFinished;

            FinalizeCommunication();
        }

        /// <summary>
        /// Called when the <see cref="CommInitializationProxy"/> has emitted the
        /// <see cref="CommInitializationProxy.CommFinalizationDone"/> event.
        /// </summary>
        /// <param name="sender">The sender of this method</param>
        /// <param name="e">The <see cref="StatusEventArgs"/>.</param>
        private void OnCommFinalizationDone(object sender, StatusEventArgs e)
        {
            // Detaching from the proxy means one finalization result reaches the derived handler
            // only once.
            _proxy.CommFinalizationDone -= OnCommFinalizationDone;

            OnCommFinalizationDone(e);
        }
        #endregion
    }
}
