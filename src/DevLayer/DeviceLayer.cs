using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommLayer;
using CommLayerInterface;
using DatabaseHandler;
using DeviceLayerInterface;
using Languages;
using NetworkLayout;
using Utility;

namespace DevLayer
{
	/// <summary>
	/// class for the default implementation of the device layer.
	/// </summary>
	public class DeviceLayer : IDeviceLayer
	{
		#region Private Fields

		/// <summary>
		/// the sync object to avoid synchronize instance creation.
		/// </summary>
		static readonly object _lockObject = new object();

		/// <summary>
		/// communication manager.
		/// </summary>
		readonly ICommunicationManager _commManager;

		/// <summary>
		/// physical devices list.
		/// </summary>
		readonly Dictionary<CommType, Dictionary<NetworkNode, IDevice>> _physicalDevices;

		/// <summary>
		/// virtual devices list.
		/// </summary>
		readonly Dictionary<CommType, Dictionary<NetworkNode, IDevice>> _virtualDevices;

		/// <summary>
		/// information about the device selected from a number of devices including virtual and physical.
		/// </summary>
		readonly Dictionary<CommType, IDevice> _selectedDevice;

		/// <summary>
		/// memory bank loader.
		/// </summary>
		readonly IMemoryBankLoader _mbLoader;

		/// <summary>
		/// physical devices list to make sure the device stays in the original list even when it is being loaded.
		/// </summary>
		Queue<IDevice> _physicalDevicesToLoad;

		/// <summary>
		/// indicates the previous device
		/// </summary>
		private IDevice _previousDevice;

		private readonly ShortAddressAssigner _shortAddressHandler;

		#endregion //Private Fields

		/// <summary>
		/// Creates the device layer on the communication manager that the protocols use as well.
		/// </summary>
		private DeviceLayer()
		{
			_commManager = CommunicationManager.Instance;
			_mbLoader = new MemoryBankLoader(_commManager);
			_shortAddressHandler = new ShortAddressAssigner(_commManager);
			_physicalDevices = new Dictionary<CommType, Dictionary<NetworkNode, IDevice>>();
			_virtualDevices = new Dictionary<CommType, Dictionary<NetworkNode, IDevice>>();
			foreach (CommType commType in Enum.GetValues(typeof(CommType)))
			{
				_physicalDevices[commType] = new Dictionary<NetworkNode, IDevice>();
				_virtualDevices[commType] = new Dictionary<NetworkNode, IDevice>();
			}
			_selectedDevice = new Dictionary<CommType, IDevice>();
			_fireEvents = Constants.CTRUE;
		}

		#region Events

		/// <summary>
		/// event for when a virtual device is added.
		/// </summary>
		public event EventHandler<VirtualDeviceEventArgs> VirtualDeviceAdded;

		/// <summary>
		/// event for when the Device identification is done.
		/// </summary>
		public event EventHandler NewIdentificationDoneEvent;

		/// <summary>
		/// event for when the device is selected
		/// </summary>
		public event EventHandler<DeviceEventArgs> DeviceSelectedEvent;

		/// <summary>
		/// event for when all devices are loaded
		/// </summary>
		public event EventHandler DevicesLoaded;

		/// <summary>
		/// event for when all devices are cleared
		/// </summary>
		public event EventHandler DevicesCleared;

		/// <summary>
		/// event for when the address of a device is changed
		/// </summary>
		public event EventHandler<AddressSetEventArgs> DeviceAddressChanged;
		#endregion //Events

		#region Private Flags
		/// <summary>
		/// provides flag to indicate abort of device load immediately or not.
		/// true: device load is immediately aborted.
		/// false: device load is not aborted immediately.
		/// </summary>
		bool _isAborted;
		#endregion //Private Flags

		#region Properties
		/// <summary>
		/// indicates whether fire events
		/// </summary>
		private bool _fireEvents;

		/// <summary>
		/// provides the instance of DeviceLayer class.
		/// </summary>
		private static volatile DeviceLayer _devLayer;

		/// <summary>
		/// property to retrieve the current instance of the DeviceLayer If the instance is not available,
		/// create a new DeviceLayer instance and return that new instance.
		/// </summary>
		/// <returns>returns the device layer instance.</returns>
		public static DeviceLayer GetInstance
		{
			// This is double-checked locking. The field is volatile so the first check, made
			// without the lock, never sees a partly built instance.
			get
			{
				if (_devLayer != null) return _devLayer;

				bool onceLocked = false;
				try
				{
					Monitor.Enter(_lockObject, ref onceLocked);
					if (_devLayer == null)
					{
						_devLayer = new DeviceLayer();
					}
				}
				finally
				{
					// The lock is released only if Monitor.Enter actually took it. Enter sets
					// onceLocked through the ref argument.
					if (onceLocked == Constants.CTRUE) Monitor.Exit(_lockObject);
				}
				return _devLayer;
			}
		}

		/// <summary>
		/// Getter for the MemBankLoader field.
		/// </summary>
		public IMemoryBankLoader MemBankLoader => _mbLoader;

		/// <summary>
		/// Gets currently selected device. This is the device, which should be displayed
		/// in gui and depending on the device the gui should be adjusted.
		/// Also memory banks based on the device application should be looked up.
		/// </summary>
		public IDevice SelectedDevice
		{
			get
			{
				// A null result means no device has been selected for the current CommType yet.
				return !_selectedDevice.ContainsKey(_commManager.CurrentCommType)
					? null
					: _selectedDevice[_commManager.CurrentCommType];
			}

			private set
			{
				// Selection is kept per CommType. Setting it here affects only the current
				// communication type.
				_selectedDevice[_commManager.CurrentCommType] = value;
				if (_selectedDevice[_commManager.CurrentCommType] != null)
				{
					_selectedDevice[_commManager.CurrentCommType].SetAccessLevelsInAccessControl();
				}
			}
		}

		/// <summary>
		/// Getter for the CommManager Field.
		/// </summary>
		public ICommunicationManager CommManager => _commManager;

		/// <summary>
		/// Suspends events
		/// </summary>
		[Obsolete("MONE-1609 Patch to prevent events to generate too many user objects")]
		public void SuspendEvents()
		{
			_fireEvents = Constants.CFALSE;
		}

		/// <summary>
		/// Resumes events
		/// </summary>
		[Obsolete("MONE-1609 Patch to prevent events to generate too many user objects")]
		public void ResumeEvents()
		{
			_fireEvents = Constants.CTRUE;
		}

		#endregion //Properties

		#region Methods Exposed

		/// <summary>
		/// Determines whether the specified address exists.
		/// </summary>
		/// <param name="address">The address.</param>
		/// <returns>
		///   <c>true</c> if the specified address exists; otherwise, <c>false</c>.
		/// </returns>
		public bool ShortAddressExists(byte address)
		{
			// This assumes every physical node's Address is a DaliAddress. Any other address type
			// makes the cast throw.
			return _physicalDevices[_commManager.CurrentCommType].Keys.Any(node => ((DaliAddress)node.Address).Address == address);
		}

		/// <summary>
		/// Method to abort the ongoing process of loading of devices.
		/// </summary>
		/// <param name="isInstantlyAborted">provides a value that determines whether device load should be aborted immediately.</param>
		public void AbortLoadDevices(bool isInstantlyAborted)
		{
			// The flag is set in both cases. Without an instant abort, each physical device is
			// also told to stop its own loading.
			_isAborted = Constants.CTRUE;
			if (!isInstantlyAborted)
			{
				var devices = GetPhysicalDevices();
				foreach (var device in devices)
				{
					device.AbortLoadDevices();
				}
			}
		}

		/// <summary>
		/// Method to reset selected device to null.
		/// </summary>
		public void ResetSelectedDevice()
		{
			// When nothing is selected, this returns early, so the default memory bank is not
			// reloaded.
			if (SelectedDevice == null) return;

			SelectedDevice = null;
			_previousDevice = null;
			LoadDefaultMB();
		}

		/// <summary>
		/// Method to set the appropriate device of the corresponding address as a selected
		/// device in the order of physical devices, virtual devices if both sides have devices of similar node.
		/// </summary>
		/// <param name="node">address of the required selected device.</param>
		public void SetSelectedDevice(NetworkNode node)
		{
			if (node == null) return;

			IDevice selectedDevice = null;
			// virtual devices and physical devices can have same addresses.
			// in case the device selection is done for both virtual and physical side,
			// select device should retain the priority order and always set
			// the physical device as selected device, in case the device exists in physical devices
			// else set the virtual device as selected device.
			if (_physicalDevices[_commManager.CurrentCommType].ContainsKey(node))
			{
				selectedDevice = _physicalDevices[_commManager.CurrentCommType][node];
			}
			else if (_virtualDevices[_commManager.CurrentCommType].ContainsKey(node))
			{
				selectedDevice = _virtualDevices[_commManager.CurrentCommType][node];
			}

			// Set the selected device only if 
			//1. New device is found
			//2. Device list refresh(Previous and New selected device)
			if (selectedDevice != _previousDevice)
			{
				// Set Selected device
				SelectedDevice = selectedDevice;
				if (SelectedDevice != null)
				{
					SelectedDevice.SetAccessLevelsInAccessControl();
					// An empty or null MbContent falls back to the default bank 0. Otherwise the
					// device's own content is loaded, and _fireEvents is passed on so the loader
					// follows the same suspension.
					if (string.IsNullOrEmpty(SelectedDevice.MbContent))
					{
						_mbLoader.LoadDefaultMb0();
					}
					else
					{
						_mbLoader.LoadMbFileAsPreferred(SelectedDevice.MbContent, Constants.CTRUE, MbFileSource.DeviceLayer, _fireEvents);
					}
				}
				// fire the events
				OnDeviceSelectedEvent();
				// _previousDevice is updated only after the event, so handlers receive the device
				// that was selected before this change as PreviousDevice.
				_previousDevice = selectedDevice;
			}
		}

		/// <summary>
		/// For identification purpose the address of the devices will
		/// be altered.
		/// </summary>
		/// <param name="node">the corresponding node will be moved to a 
		/// new address</param>
		/// <param name="newShortAddress">the new address of the device</param>
		public void ChangeAddress(NetworkNode node, byte newShortAddress)
		{
			// The address is set through the assigner, which reports asynchronously through
			// AddressSetChanged. The node is marked uncommissioned right away, before that report
			// arrives.
			InvokeSetShortAddress(node, newShortAddress);
			if (node is DeviceNode devNode)
			{
				devNode.IsCommissioned = Constants.CFALSE;
			}
		}

		public void DeviceAddressReset(NetworkNode node)
		{
			// A reset moves the node to a fixed short address from Constants and marks it
			// uncommissioned.
			InvokeSetShortAddress(node, Constants.MovementDevicePreviousShortAddress);
			if (node is DeviceNode devNode)
			{
				devNode.IsCommissioned = Constants.CFALSE;
			}
		}

		/// <summary>
		/// Method to load devices.
		/// </summary>
		/// <param name="rootNode">parent network node, from which the device load should happen.</param>
		/// <param name="applicationType">application type of the devices to load.</param>
		public void LoadDevices(NetworkNode rootNode, ApplicationProfile applicationType)
		{
			InvokeLoadDevices(rootNode, applicationType);
		}

		/// <summary>
		/// Method to clear all the devices
		/// </summary>
		public void ClearDevices()
		{
			//Clear the devices list
			_physicalDevices[_commManager.CurrentCommType].Clear();

			//Reset the selected device
			ResetSelectedDevice();

			RaiseDevicesClearedEvent();
		}

		/// <summary>
		/// Method to add new virtual device.
		/// </summary>
		/// <param name="node">the network node information of virtual device.</param>
		/// <param name="applicationType">the application type of virtual device.</param>
		public void AddVirtualDevice(DeviceNode node, ApplicationProfile applicationType)
		{
			var virtualDevice = new Device(node, _commManager, _mbLoader, applicationType, Constants.CTRUE);

			// add the virtual device to the list of virtual device.
			_virtualDevices[_commManager.CurrentCommType].Add(node, virtualDevice);
			// Virtual devices are loaded at once, without the queue and never aborted, and they
			// are not tracked for DeviceInitializedEvent.
			virtualDevice.LoadDeviceValues(Constants.CFALSE);
			OnVirtualDeviceAdded(new VirtualDeviceEventArgs { VirtualDevice = virtualDevice });
		}

		/// <summary>
		/// Method to remove the existing virtual device from the list of virtual devices.
		/// </summary>
		/// <param name="node">the network node information of virtual device.</param>
		public void RemoveVirtualdevice(DeviceNode node)
		{
			if (!_virtualDevices[_commManager.CurrentCommType].ContainsKey(node)) return;

			_virtualDevices[_commManager.CurrentCommType].Remove(node);
			// The selection is reset even if the removed device was not the selected one.
			ResetSelectedDevice();
		}

		/// <summary>
		/// Loads the default memory bank.
		/// </summary>
		public void LoadDefaultMB()
		{
			_mbLoader.LoadDefaultMb0();
		}

		/// <summary>
		/// Method to obtain virtual devices available in the device layer.
		/// </summary>
		/// <returns>List of virtual devices available in the device layer.</returns>
		public IList<IDevice> GetVirtualDevices()
		{
			return _virtualDevices[_commManager.CurrentCommType].Values.ToList();
		}

		/// <summary>
		/// Method to obtain physical devices available in the device layer.
		/// </summary>
		/// <returns>List of physical devices available in the device layer.</returns>
		public List<IDevice> GetPhysicalDevices()
		{
			return _physicalDevices[_commManager.CurrentCommType].Values.ToList();
		}

		/// <summary>
		/// Resets the device.
		/// </summary>
		/// <param name="selectedNode">The selected node.</param>
		public void ResetDevice(NetworkNode selectedNode)
		{
			_commManager.CmdWrite(selectedNode, new[] { Constants.MovementBankLocation },
				new[] { (byte)Constants.MovementDeviceResetData });
		}

		#endregion //Methods Exposed

		#region Methods Support

		/// <summary>
		/// Handles the DeviceInitialized event of the Device.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="eventArgs">The <see cref="System.EventArgs"/> instance containing the event data.</param>
		void DeviceInitialized(object sender, EventArgs eventArgs)
		{
			// This reads the indexer directly, so it throws KeyNotFoundException if no selection
			// was ever stored for the current CommType.
			if (_selectedDevice[_commManager.CurrentCommType] != null)
			{
				SetSelectedDevice(_selectedDevice[_commManager.CurrentCommType].Node);
			}
		}

		void InvokeSetShortAddress(object sender, AddressSetEventArgs args)
		{
			// This handler unsubscribes itself on the first notification, so each
			// AssignShortAddress call produces at most one DeviceAddressChanged and one
			// DeviceSelectedEvent.
			_shortAddressHandler.AddressSetChanged -= InvokeSetShortAddress;

			OnShortAddressSet(args);
			OnDeviceSelectedEvent();
		}

		void InvokeSetShortAddress(NetworkNode node, byte shortAddress)
		{
			//Sanity check
			if (node == null) return;

			// Removed before it is added, so two address changes started before the first one
			// reports hold one subscription between them.
			_shortAddressHandler.AddressSetChanged -= InvokeSetShortAddress;
			_shortAddressHandler.AddressSetChanged += InvokeSetShortAddress;
			_shortAddressHandler.AssignShortAddress(node, shortAddress);
		}

		/// <summary>
		/// Method to load devices.
		/// </summary>
		/// <param name="rootNode">parent network node, from which the device load should happen.</param>
		/// <param name="applicationType">application type of the devices to load.</param>
		void InvokeLoadDevices(NetworkNode rootNode, ApplicationProfile applicationType)
		{
			CollectDevices(rootNode, applicationType);

			// extract a copy of physical devices.
			_physicalDevicesToLoad = new Queue<IDevice>(_physicalDevices[_commManager.CurrentCommType].Values);
			// Loading is chained rather than looped: each device is dequeued only after the
			// previous one raises DeviceInitializedEvent, whose handler calls LoadNextDevice
			// again. A device that never raises the event stalls the rest of the queue, and
			// DevicesLoaded is then never raised.
			LoadNextDevice();

		}

		/// <summary>
		/// Loads the next device.
		/// </summary>
		void LoadNextDevice()
		{
			if (_physicalDevicesToLoad.Any())
			{
				// retrieve the device and load the which all associated devices.
				var dev = _physicalDevicesToLoad.Dequeue();
				// The handler is attached before loading, because LoadDeviceValues may raise the
				// initialized event before it returns. It is detached again in the handler or on a
				// database failure, so a device never holds more than one subscription.
				dev.DeviceInitializedEvent += Dev_DeviceInitializedEvent;
				try
				{
					dev.LoadDeviceValues(_isAborted);
				}
				catch (DatabaseException ex)
				{
					dev.DeviceInitializedEvent -= Dev_DeviceInitializedEvent;
					// Only the inner exception is carried over. The queue keeps its remaining
					// devices, so the chain stops here until LoadDevices is called again.
					throw new DatabaseException(Resources.InternalStatic_UnableToRetrieveData, ex.InnerException);
				}
			}
			else
			{
				RaiseDevicesLoadedEvent();
				// The abort flag is cleared only when the queue runs empty, so an abort requested
				// during loading is passed to every remaining LoadDeviceValues call.
				_isAborted = Constants.CFALSE;
			}
		}

		/// <summary>
		/// Called when [device selected].
		/// </summary>
		void OnDeviceSelectedEvent()
		{
			var selectedDeviceEventHandler = DeviceSelectedEvent;
			if (selectedDeviceEventHandler == null)
			{
				return;
			}

			//checking application preferences to decide whether to fire events or suppress them. 
			//(was needed earlier to disable events when devices were loaded, this is no longer required, since we logout before loading devices)
			if (!_fireEvents) return;

			selectedDeviceEventHandler(this,
				(_previousDevice == null
					? new DeviceEventArgs()
					: new DeviceEventArgs()
					{
						PreviousDevice = _previousDevice,
						CommType = _previousDevice.Node.Type
					}));
		}

		/// <summary>
		/// Called when [device address changed].
		/// </summary>
		/// <param name="args">The <see cref="AddressSetEventArgs"/> instance containing the event data.</param>
		void OnShortAddressSet(AddressSetEventArgs args)
		{
			EventHandler<AddressSetEventArgs> handler = DeviceAddressChanged;
			if (handler == null)
			{
				return;
			}

			//checking application preferences to decide whether to fire events or suppress them. 
			//(was needed earlier to disable events when devices were loaded, this is no longer required, since we logout before loading devices)
			if (!_fireEvents) return;

			handler(this, args);
		}

		/// <summary>
		/// Called when [device load complete].
		/// </summary>
		private void RaiseDevicesLoadedEvent()
		{
			EventHandler handler = DevicesLoaded;
			if (handler == null)
			{
				return;
			}
			
			//checking application preferences to decide whether to fire events or suppress them. 
			//(was needed earlier to disable events when devices were loaded, this is no longer required, since we logout before loading devices)
			if (!_fireEvents) return;

			handler(this, new EventArgs());
		}

		/// <summary>
		/// Called when [devices cleared].
		/// </summary>
		private void RaiseDevicesClearedEvent()
		{
			EventHandler handler = DevicesCleared;
			if (handler == null)
			{
				return;
			}

			//checking application preferences to decide whether to fire events or suppress them. 
			//(was needed earlier to disable events when devices were loaded, this is no longer required, since we logout before loading devices)
			if (!_fireEvents) return;
			handler(this, new EventArgs());
		}

		/// <summary>
		/// Raises the event when a virtual device is added.
		/// </summary>
		/// <param name="e">The event data.</param>
		void OnVirtualDeviceAdded(VirtualDeviceEventArgs e)
		{
			EventHandler<VirtualDeviceEventArgs> handler = VirtualDeviceAdded;
			if (handler == null)
			{
				return;
			}

			handler(this, e);
		}

		void Dev_DeviceInitializedEvent(object sender, EventArgs e)
		{
			var dev = sender as Device;
			if (dev != null)
			{
				// remove the event afterwards
				dev.DeviceInitializedEvent -= Dev_DeviceInitializedEvent;
			}
			LoadNextDevice();
		}

		/// <summary>
		/// Method to load the devices.
		/// </summary>
		/// <param name="node">parent network node, from which the device load should happen.</param>
		/// <param name="applicationType">application type of the devices to load.</param>
		void CollectDevices(NetworkNode node, ApplicationProfile applicationType)
		{
			Device device = null;
			var dev = node as DeviceNode;
			if (dev != null)
			{
				// A node is added only once per CommType, and only after identification is done.
				// Unidentified nodes are skipped, but their children are still walked.
				if (!_physicalDevices[_commManager.CurrentCommType].ContainsKey(dev)
					&& dev.IsIdentificationDone)
				{
					// The last argument marks the device as physical; virtual devices are created
					// with true.
					device = new Device(dev, _commManager, _mbLoader, applicationType, Constants.CFALSE);
					_physicalDevices[_commManager.CurrentCommType].Add(dev, device);
				}
			}

			if (node.Nodes.Count() != 0)
			{
				foreach (NetworkNode childNode in node.Nodes)
				{
					try
					{
						CollectDevices(childNode, applicationType);
					}
					catch (System.IO.FileNotFoundException fnfe)
					{
						// The exception is rethrown with just the message and file name, so the
						// inner exception and original stack trace are lost.
						throw new System.IO.FileNotFoundException(fnfe.Message, fnfe.FileName);
					}
				}
			}
		}
		#endregion //Support Methods
	}
}
