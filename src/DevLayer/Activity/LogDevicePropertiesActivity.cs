/*
 * Logs identifying and version details for each physical device from the device layer. Unless only
 * identification is requested, it first refreshes node properties through a NodePropertiesProxy,
 * then completes successfully.
 */
using System;
using System.Collections.Generic;
using ActivitiesInterface;
using CommLayer.InterfaceProxy;
using DeviceLayerInterface;
using Languages;
using NetworkLayout;

namespace DevLayer.Activity {
	public class LogDevicePropertiesActivity : ActivitiesInterface.Activity {
		private readonly ILogDevicePropertiesActivityContent _activityContent;

		public LogDevicePropertiesActivity(ILogDevicePropertiesActivityContent activityContent, bool waitForUserInput) : base(activityContent, waitForUserInput) {
			_activityContent = activityContent;
		}

		public override string Name {
			get { return Strings.UiString14; }
		}

		protected override void ResetActivity() {
			_activityContent.SetCurrentStep(Enum.GetName(typeof(LogDevicePropertiesActivityStep), LogDevicePropertiesActivityStep.LogDeviceProperties));
		}

		protected override void RunActivity() {
			List<IDevice> devices = _activityContent.DevLayer.GetPhysicalDevices();
			// All reads come before any logging, so each device's properties are requested before
			// its details are written out.
			if(_activityContent.IdentifyOnly == false) {
				NodePropertiesProxy proxy = new NodePropertiesProxy(_activityContent.CommunicationManager);
				foreach(IDevice device in devices) {
					proxy.ReadNodeProperties(device.Node);
				}
			}
			foreach(IDevice device in devices) {
				LogProperties(device);
			}
			// Reached whether or not any devices were returned; an empty list just logs nothing.
			InvokeDone(new SuccessPurpose());
		}

		private void LogProperties(IDevice device) {
			// Devices whose NodeInfo is not the concrete NodeInfo type are skipped without any log
			// entry.
			NodeInfo info = device.Node.NodeInfo as NodeInfo;
			if(info != null) {
				InvokeLoggableEvent($"{Strings.DeviceIdentifier}{device.Node.NodeInfo.GetDisplayableDeviceIdentifier()}");
				InvokeLoggableEvent($"{Strings.DeviceVersion}{device.Version}");
				InvokeLoggableEvent($"{Strings.DeviceName}{device.DisplayName}");
				// A missing firmware revision, and on the next line a null or empty release level,
				// log UiString20 in place of the value.
				InvokeLoggableEvent($"{Strings.DeviceFirmwareVersion}{(info.FirmwareRevision?.ToString() ?? Strings.UiString20)}");
				InvokeLoggableEvent($"{Strings.DeviceFirmwareReleaseLevel}{(string.IsNullOrEmpty(info.FirmwareReleaseLevel) ? Strings.UiString20 : info.FirmwareReleaseLevel)}");
				InvokeLoggableEvent($"{Strings.DeviceHardwareVersion}{info.GetDisplayableHardwareVersion()}");
			}
		}

	}
}
