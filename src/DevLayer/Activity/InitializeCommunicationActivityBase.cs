/*
 * Provides the shared flow for communication initialization activities. RunActivity asks a
 * CommInitializationProxy whether the layout's root node needs initializing, and either completes
 * at once or subscribes to the proxy's completion and to storage changes before starting. On
 * completion both subscriptions are removed and the subclass decides the outcome.
 */
using System;
using ActivitiesInterface;
using DevLayer.Activity;
using Languages;
using Utility.Types;
using CommLayer.InterfaceProxy;
using NetworkLayout;
using CommLayerInterface;

namespace DevLayer.Activity {

	public abstract class InitializeCommunicationActivityBase : ActivitiesInterface.Activity {
		private CommInitializationProxy _proxy;
		private CancellationToken _cancellationToken;

		protected abstract void OnCommInitializationDone(StatusEventArgs eventArgs);

		protected InitializeCommunicationActivityBase(IInitializeFinalizeCommunicationActivityContent activityContent, bool waitForUserInput) : base(activityContent, waitForUserInput) {
			ActivityContent = activityContent;
		}

		public override string Name {
			get { return Strings.UiString13; }
		}

		protected IInitializeFinalizeCommunicationActivityContent ActivityContent { get; }

		protected override void ResetActivity() {
			ActivityContent.SetCurrentStep(Enum.GetName(typeof(InitializeFinalizeCommunicationActivityStep), InitializeFinalizeCommunicationActivityStep.InitializeCommunication));
		}

		protected override void RunActivity() {
			// A new proxy per run, so the handler removal in CommInitializationDone acts on the
			// proxy this run subscribed to.
			_proxy = new CommInitializationProxy(ActivityContent.CommunicationManager);
			NetworkNode rootNode = ActivityContent.CommunicationManager.GetNetworkLayout(ActivityContent.CommunicationType).Root;
			if (_proxy.InitializationRequired(rootNode) == true) {
				_cancellationToken = new CancellationToken();
				// Handlers are attached before the call starts, so a completion raised synchronously
				// inside InitializeCommunication reaches them.
				_proxy.CommInitializationDone += CommInitializationDone;
				ActivityContent.StorageChangedEvent += HandleStorageChangedEvent;
				// The last argument is true only when a write device is set.
				_proxy.InitializeCommunication(rootNode, ReadWriteStatus.None, ActivityContent.WriteDevice != null);
			} else {
				InvokeDone(new SuccessPurpose());
			}
		}

		protected void CommInitializationDone(object sender, StatusEventArgs eventArgs) {
			// Both handlers are detached before the subclass runs, so a later completion or
			// storage change does not reach this finished run.
			_proxy.CommInitializationDone -= CommInitializationDone;
			ActivityContent.StorageChangedEvent -= HandleStorageChangedEvent;
			OnCommInitializationDone(eventArgs);
		}

		private void HandleStorageChangedEvent(object sender, EventArgs e) {
			// Only a SettingsChanged user action sets the token's cancellation flag; other storage
			// changes are ignored.
			if (ActivityContent.UserAction == UserAction.SettingsChanged) {
				_cancellationToken.IsCancellationRequested = true;
			}
		}

	}
}
