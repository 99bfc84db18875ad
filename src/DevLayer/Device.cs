namespace DevLayer
{
    using System.Data;
    using System.Data.SQLite;
    using System.Linq;
    using System.IO;
    using System.Collections.Generic;
    using System;

    using Utility;
    using DatabaseHandler;
    using DeviceLayerInterface;

    using FeatureDiagnostics;

    using CommLayerInterface;
    using CommLayer;
    using CapabilitiesModule;

    /// <summary>
    /// Implementation of IDevice. Is used to communicate with "real" device.
    /// </summary>
    public partial class Device : IDevice
    {
        #region Public events

        /// <inheritdoc />
        public event EventHandler DeviceInitializedEvent;

        /// <inheritdoc />
        public event EventHandler<DataChangedEventArgs> DiagnosticsReadDone;

        /// <inheritdoc />
        public event EventHandler AccessLevelSet;

        /// <inheritdoc />
        public event EventHandler<StatusEventArgs> CommInitializationDone;

        /// <inheritdoc />
        public event EventHandler<StatusEventArgs> CommFinalizationDone;

        /// <inheritdoc />
        public event EventHandler FinalizeMemorybankWriteDone;

        #endregion
        #region Private fields

        private readonly SqliteDatabaseHandler _databaseHandler;
        private readonly DiagnosticsLegacyReader _diagnosticsLegacyReader;
        private readonly ICommunicationManager _commManager;
        private readonly IMemoryBankLoader _memoryBankLoader;
        private readonly Dictionary<string, int> _featureAccessLevels;
        private readonly DeviceProperties _deviceProperties;
        private readonly ApplicationProfile _applicationType;

        private NetworkLayout.DeviceNode _deviceNode;
        private CapabilitiesFacade _capabilitiesFacade;
        private DeviceInitializer _commInit;
        private List<FeatureResult> _features;
        private DeviceInitStatus _initStatus;
        private Dictionary<string, Dictionary<string, string>> _featureParameters;
        private string[] _deviceGroup;
        private Dictionary<int, AccessLevel> _levels;
        private Dictionary<string, AccessLevel> _levelsByName;
        private ProtocolHandlerBase _storeToEepromStrategy;

        private bool _isInstantlyAborted;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="Device"/> class.
        /// </summary>
        /// <param name="deviceNode">Device to use.</param>
        /// <param name="commManager">The communication manager.</param>
        /// <param name="loader">The loader to use when loading memory banks.</param>
        /// <param name="applicationType">The application expert or engineering.</param>
        /// <param name="isVirtualDevice">If device is virtual true else false</param>
        public Device(NetworkLayout.DeviceNode deviceNode, ICommunicationManager commManager, IMemoryBankLoader loader, ApplicationProfile applicationType, bool isVirtualDevice = false)
        {
            _deviceNode = deviceNode;
            // Set before anything else reads the node, so the capabilities reader and initializer
            // built below see the virtual flag.
            _deviceNode.IsVirtualDevice = isVirtualDevice;
            // Assigning through the property instead of the field lets its setter mark HidDevice
            // groups as NoDriver at once.
            DeviceGroups = deviceNode.DeviceType.Select(x => x.ToString()).ToArray();
            _commManager = commManager;
            _memoryBankLoader = loader;

            try
            {
                // A missing database file surfaces here as FileNotFoundException. It is rewrapped
                // so callers only have to handle DatabaseException for every database failure.
                _databaseHandler = SqliteDatabaseHandler.Instance;
            }
            catch (FileNotFoundException e)
            {
                throw new DatabaseException(Languages.TranslationSource.Instance.GetTranslation("StringDbConnectionError"), e.InnerException);
            }

            _diagnosticsLegacyReader = new DiagnosticsLegacyReader(_memoryBankLoader);
            // Subscribed for the lifetime of the reader. The private copy constructor shares this
            // reader, so a clone's own DiagnosticsReadDone is never raised by it; only the
            // instance that subscribed forwards reads.
            _diagnosticsLegacyReader.ReadDone += DiagnosticsLegacyReader_ReadDone;

            _deviceProperties = new DeviceProperties();

            // The facade and the initializer both capture the current node. SetDeviceNode rebuilds
            // them whenever the node is replaced.
            _capabilitiesFacade = new CapabilitiesFacade(_deviceNode, _deviceProperties, _commManager);
            
            _commInit = new DeviceInitializer(_deviceNode, _commManager);

            _features = new List<FeatureResult>();

            _featureAccessLevels = new Dictionary<string, int>();

            _applicationType = applicationType;
            this.IsVirtualDevice = isVirtualDevice;
            this.DisplayName = ((NetworkLayout.NetworkNode)_deviceNode).Name;
            this.Version = _deviceNode.Version;
            // Starts out equal to Version. It is kept as a separate property so the version used
            // for database lookups can be changed on its own.
            this.DatabaseQueryVersion = this._deviceNode.Version;

            // Must run after DisplayName is assigned, because the legacy outdoor check reads the
            // name.
            this.SetDeviceProperties(_deviceProperties, deviceNode.DeviceType, this.DisplayName);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Device"/> class.
        /// </summary>
        /// <param name="device">Device to copy.</param>
        private Device(Device device)
        {
            // Shallow copy. The clone shares the node, database handler, reader, initializer,
            // capabilities facade, feature list and level dictionaries with the source, so
            // changing one of those objects shows up in both. Disposing either instance disposes
            // the shared database handler.
            this._databaseHandler = device._databaseHandler;
            _deviceNode = device._deviceNode;
            this.DeviceId = device.DeviceId;
            this.DisplayName = device.DisplayName;
            this.DatabaseQueryVersion = device.DatabaseQueryVersion;
            this.MbContent = device.MbContent;
            _diagnosticsLegacyReader = device._diagnosticsLegacyReader;
            _levels = device._levels;
            this.Version = device.Version;
            _levelsByName = device._levelsByName;
            _deviceGroup = device._deviceGroup;
            _deviceProperties = device._deviceProperties;
            _commInit = device._commInit;
            this.DiagnosticsFileContent = device.DiagnosticsFileContent;
            _featureAccessLevels = device._featureAccessLevels;
            this.IdentificationAborted = device.IdentificationAborted;
            this.State = device.State;
            _commManager = device._commManager;
            _featureParameters = device._featureParameters;
            this.IsVirtualDevice = device.IsVirtualDevice;
            _capabilitiesFacade = device._capabilitiesFacade;
            _initStatus = device._initStatus;
            _memoryBankLoader = device._memoryBankLoader;
            _features = device._features;
            _applicationType = device._applicationType;
        }

        #region Public properties

        /// <summary>
        /// Gets a value indicating whether the device is virtual
        /// </summary>
        public bool IsVirtualDevice { get; private set; }

        /// <inheritdoc />
        public NetworkLayout.NetworkNode Node
        {
            get
            {
                return _deviceNode;
            }
        }

        /// <inheritdoc />
        public DeviceInitStatus InitStatus
        {
            get
            {
                return _initStatus;
            }
        }

        /// <inheritdoc />
        public int DeviceId { get; set; }

        /// <inheritdoc />
        public string[] DeviceGroups
        {
            get
            {
                return _deviceGroup;
            }

            set
            {
                _deviceGroup = value;
                // Any group named HidDevice forces State to NoDriver. The state is never reset
                // when a later assignment no longer contains that group.
                if (_deviceGroup.Any(d => d == "HidDevice"))
                {
                    this.State = DeviceState.NoDriver;
                }
            }
        }

        /// <inheritdoc />
        public bool IdentificationAborted { get; set; }

        /// <inheritdoc />
        public string DisplayName { get; set; }

        /// <inheritdoc />
        public string Version { get; set; }

        /// <inheritdoc />
        public string DatabaseQueryVersion { get; set; }

        /// <inheritdoc />
        public AccessLevel DiagnosticsAccessLevel { get; set; }

        /// <inheritdoc />
        public AccessLevel EnergyMeterAccessLevel { get; set; }

        /// <inheritdoc />
        public AccessLevel FirmwareUpdateAccessLevel { get; set; }

        /// <inheritdoc />
        public AccessLevel CustomAccessLevel { get; set; }

        /// <inheritdoc />
        public string MbContent { get; set; }

        /// <inheritdoc />
        public List<IFeatureSettings> Features
        {
            get
            {
                // Builds a new list on every call, so adding to or removing from the result does
                // not change the device's own feature list.
                return _features.Select(feature => feature.FeatureSettings).ToList();
            }
        }

        /// <inheritdoc />
        public string DiagnosticsFileContent { get; set; }

        /// <inheritdoc />
        public DeviceState State { get; set; }

        /// <inheritdoc />
        public IDeviceProperties DeviceProperties
        {
            get
            {
                return _deviceProperties;
            }
        }

        /// <inheritdoc />
        public int ProgressEndValue { get; set; }

        /// <inheritdoc />
        public bool AbortInitializationSupported
        {
            get
            {
                return _commInit.AbortSupported;
            }
        }

        #endregion

        /// <inheritdoc />
        public void AbortLoadDevices()
        {
            _isInstantlyAborted = true;
            // The flag is set first, so a capabilities read that completes after the abort still
            // raises DeviceInitialized but leaves the node marked as not initialized.
            _capabilitiesFacade.AbortLoadDevices();
        }

        /// <inheritdoc />
        public void SetDeviceNode(NetworkLayout.DeviceNode node)
        {
            _deviceNode = node;
            // Rebuilt because both objects captured the previous node. The capabilities facade
            // also gets a fresh Features list, and _isInstantlyAborted is not reset.
            _capabilitiesFacade = new CapabilitiesFacade(_deviceNode, _deviceProperties, _commManager);
            _commInit = new DeviceInitializer(_deviceNode, _commManager);
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return this._deviceNode.ToString();
        }

        /// <inheritdoc />
        public object Clone()
        {
            return new Device(this);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Disposes the shared handler instance. Clones and other devices holding the same
            // handler are affected as well.
            this._databaseHandler.Dispose();
        }

        /// <inheritdoc />
        public bool HasFeature(string featureId, int? featureIdExtension)
        {
            // Both parts must match. A null extension only matches features whose extension is
            // also null.
            return _features.Any(f => f.FeatureSettings.FeatureId == featureId && f.FeatureSettings.FeatureIdExtension == featureIdExtension);
        }

        /// <inheritdoc />
        public string GetFeatureScriptId(string featureId, int? featureIdExtension)
        {
            if (!HasFeature(featureId, featureIdExtension))
            {
                // IOException is the type existing callers catch for a missing feature.
                throw new IOException(string.Format("Device does not have feature {0}.", featureId));
            }

            return _features.First(f => f.FeatureSettings.FeatureId == featureId && f.FeatureSettings.FeatureIdExtension == featureIdExtension).FeatureScript;
        }

        /// <summary>
        /// Gets the diagnostics structure from the current active device.
        /// </summary>
        /// <returns>List of the DiagnosticsLegacyValue in the structure.</returns>
        [Obsolete("Only used for legacy diagnostics")]
        public IList<DiagnosticsLegacyValue> GetDiagnosticsStructure()
        {
            if (string.IsNullOrEmpty(DiagnosticsFileContent))
            {
                // No diagnostics file means an empty structure rather than a parse of empty XML.
                return new List<DiagnosticsLegacyValue>();
            }

            return _diagnosticsLegacyReader.GetDiagnosticsStructureFromXml(DiagnosticsFileContent);
        }

        /// <summary>
        /// Loads the diagnostics values of the parser. Sends an message in same time master to all nodes to read.
        /// Replace identifiers with diagnostics values. Sends diagnostics values to database handler.
        /// Catch SQL event, check if matching string exist in database, if it then gets index from dictionary with identifier and sets enum.
        /// </summary>
        /// <param name="structure">Structure to fill with values.</param>
        [Obsolete("Only used for legacy diagnostics")]
        public void LoadDiagnosticsValues(IList<DiagnosticsLegacyValue> structure)
        {
            _diagnosticsLegacyReader.ReadDiagnosticsValuesFromDriver(structure, this._deviceNode);
        }

        ///<inheritdoc />
        public Dictionary<string, string> GetFeatureParameters(string featureName)
        {
            if (_featureParameters == null)
            {
                return null;
            }

            // Returns null both when nothing has been loaded and when the feature has no entry.
            // Use HasFeatureParameters to tell the two apart.
            return _featureParameters.ContainsKey(featureName) ? _featureParameters[featureName] : null;
        }

        /// <inheritdoc />
        public bool HasFeatureParameters(string featureName)
        {
            return _featureParameters == null ? false : _featureParameters.ContainsKey(featureName);
        }

        /// <inheritdoc />
        public void SetAccessLevelsInAccessControl()
        {
            // Pushes this device's snapshot back into the static AccessControl. The levels there
            // are shared, so this undoes whatever another device loaded last.
            AccessControl.Levels = _levels;
            AccessControl.LevelsByName = _levelsByName;
        }

        /// <inheritdoc />
        public void SetDefaultAccessLevel()
        {
            // One-shot subscription. LocalAccessLevelSet unsubscribes when it fires, so repeated
            // calls only stay balanced if each call is followed by a completion event.
            AccessControl.AccessLevelSet += this.LocalAccessLevelSet;
            AccessControl.SetDefaultAccessLevel(this._deviceNode);
        }

        /// <inheritdoc />
        public void SetAccessLevel(int id)
        {
            AccessControl.AccessLevelSet += this.LocalAccessLevelSet;
            AccessControl.SetAccessLevel(id, this._deviceNode);
        }

        /// <inheritdoc />
        public void SetAccessLevel(string name)
        {
            AccessControl.AccessLevelSet += this.LocalAccessLevelSet;
            AccessControl.SetAccessLevel(name, this._deviceNode);
        }

        /// <inheritdoc />
        public void LoadDeviceValues(bool isAborted = false)
        {
            // Set as soon as loading starts, whether or not the device is found in the database.
            this._initStatus = DeviceInitStatus.Identified;

            // Known device: capabilities come from the database and DeviceInitialized is raised
            // synchronously. Unknown device: the method falls through to read capabilities from
            // the device itself, and the event is raised later.
            if (this.SetCapabilities())
            {
                var featureParameters = this.GetFeatureParameters();
                var deviceParameters = this.GetDeviceParameters(); 

                // Feature parameters are applied before device parameters, so a key present in
                // both ends with the device-level value.
                if (featureParameters != null)
                {
                    DeviceFeatureMapper.ApplyDeviceParameters(featureParameters, _deviceProperties);
                }

                if (deviceParameters != null)
                {
                    DeviceFeatureMapper.ApplyDeviceParameters(deviceParameters, _deviceProperties);
                }

                this._deviceNode.IsInitialized = true;
                this.OnDeviceInitialized();
                return;
            }

            // An aborted unknown device still raises DeviceInitialized so waiting callers are
            // released. IsInitialized stays false and no access levels are read.
            if (isAborted)
            {
                this.OnDeviceInitialized();
                return;
            }

            // Clears the levels left by the previous device before the device read fills them
            // again. The snapshots taken right afterwards are therefore empty until the read
            // finishes.
            AccessControl.ClearAccessLevels();

            this._levels = new Dictionary<int, AccessLevel>(AccessControl.Levels);
            this._levelsByName = new Dictionary<string, AccessLevel>(AccessControl.LevelsByName);

            this.AddAccessLevels();
        }

        /// <inheritdoc />
        public List<FeatureResult> GetFeaturesFromDatabase()
        {
            DataTable deviceFeaturesAndScripts = null;
            var deviceIdAndDataContainer = this.GetDeviceIdAndDataContainerFile();
            // Without a database match, DeviceId is not updated and the method returns an empty
            // list.
            if (deviceIdAndDataContainer != null && deviceIdAndDataContainer.Rows.Count > 0)
            {
                this.DeviceId = (int)deviceIdAndDataContainer.Rows[0]["DeviceId"];
                deviceFeaturesAndScripts = this.GetFeaturesForDevice();
            }

            List<FeatureResult> featureResults = new List<FeatureResult>();

            foreach (var rowFeatures in this.GetFeatures(deviceFeaturesAndScripts))
            {
                featureResults.Add(new FeatureResult(rowFeatures.FeatureSettings, rowFeatures.FeatureScript));
            }

            return featureResults;
        }

        /// <inheritdoc />
        public bool InitializationRequiresUserAction(out string header, out string text)
        {
            return _commInit.GetUserActionPrompt(out header, out text);
        }

        /// <inheritdoc />
        public bool InitializationRequired()
        {
            return _commInit.IsInitializationRequired();
        }

        /// <inheritdoc />
        public void InitializeCommunication(ReadWriteStatus status, List<ushort> featuresToWrite = null, List<ushort> writableMemoryBanks = null)
        {
            _commInit.CommInitializeDone += CommInit_InitializationDone;

            // The required access level is only known after SetCapabilities or the device read has
            // run, so LoadDeviceValues should be called first.
            _commInit.StartInitialization(_deviceProperties.AccessLevelRequired, status, featuresToWrite, writableMemoryBanks);
        }

        /// <inheritdoc />
        public void FinalizeCommunication()
        {
            _commInit.CommFinalizeDone += CommInit_FinalizationDone;

            // Finalization re-applies the access level. Completion is reported through
            // CommFinalizeDone.
            _commInit.ApplyAccessLevel(_deviceProperties.AccessLevelRequired);
        }

        /// <inheritdoc />
        public void FinalizeMemorybankWrite()
        {
            // A null store setting counts as No. A new protocol object is created on every call
            // and is held in a field until it reports completion.
            this._storeToEepromStrategy = ProtocolFactory.CreateProtocolForNode(this._deviceNode, this.DeviceProperties.StoreSubmbToNvram ?? StoreSubmbToNvram.No);
            this._storeToEepromStrategy.StoreDataToEepromCompleted += this.FinalizeMemorybankWrite_Done;
            this._storeToEepromStrategy.Start(this._deviceNode);
        }

        /// <inheritdoc />
        public bool FinalizeMemorybankWriteRequired()
        {
            // Relies on the enum order: any value greater than No needs a commit to non-volatile
            // memory.
            return (this._deviceProperties.StoreSubmbToNvram ?? StoreSubmbToNvram.No) > StoreSubmbToNvram.No;
        }

        /// <inheritdoc />
        public void AbortInitialization()
        {
            _commInit.AbortInitialization();
        }

        #region Private methods

        /// <summary>
        /// Sets capabilities for a device.
        /// </summary>
        /// <param name="properties">Holds all the devices properties.</param>
        /// <param name="deviceType">Type of device.</param>
        /// <param name="displayName">Device generic name.</param>
        private void SetDeviceProperties(DeviceProperties properties, List<NetworkLayout.DeviceType> deviceType, string displayName)
        {
            // These flags are only ever set to true here, never cleared, so the method is meant to
            // run once against freshly created properties.
            if (deviceType.Contains(NetworkLayout.DeviceType.Lcp))
            {
                properties.IsHidDevice = true;
            }

            if (deviceType.Contains(NetworkLayout.DeviceType.Cmp))
            {
                properties.IsControlDevice = true;
            }

            if (deviceType.Contains(NetworkLayout.DeviceType.Led))
            {
                properties.IsLedDevice = true;
            }

            // Case-sensitive substring match on the display name.
            if (displayName.Contains("Vario"))
            {
                properties.IsLegacyOutdoor = true;
            }
        }

        private void FinalizeMemorybankWrite_Done(object sender, EventArgs e)
        {
            // Unsubscribes before raising the event, so a handler that starts another write does
            // not get a duplicate callback from this strategy.
            this._storeToEepromStrategy.StoreDataToEepromCompleted -= this.FinalizeMemorybankWrite_Done;
            this.FinalizeMemorybankWriteDone?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Sets the capabilities for a device.
        /// </summary>
        /// <returns>If initialization is identified or not.</returns>
        private bool SetCapabilities()
        {
            DataTable accessResult, featuresAndScripts;

            DataTable deviceProperties = this.GetDeviceIdAndDataContainerFile();

            // A missing or empty result marks the device unknown. The caller then reads its
            // capabilities from the device.
            if (deviceProperties == null || deviceProperties.Rows.Count <= 0)
            {
                this.State = DeviceState.NoDriver;
                this.MbContent = null;
                ((NetworkLayout.NetworkNode)this._deviceNode).SupportStatus = NetworkLayout.SupportStatus.NotSupported;

                return false;
            }

            this.MbContent = (string)deviceProperties.Rows[0]["SUBMB"];
            this.DeviceId = (int)deviceProperties.Rows[0]["DeviceId"];
            // FamilyTypeId may be NULL in the database, and a NULL becomes null rather than
            // failing the int cast.
            this._deviceNode.FamilyType = deviceProperties.Rows[0]["FamilyTypeId"] == DBNull.Value ? (int?)null : (int)deviceProperties.Rows[0]["FamilyTypeId"];

            this.GetDevicePropertiesCapability();

            accessResult = this.GetAccesslevelsByDeviceId();

            // Levels are cleared before adding, so AccessControl holds only this device's levels.
            // Convert.ToByte throws OverflowException for a reporting code outside 0..255.
            AccessControl.ClearAccessLevels();

            foreach (DataRow row in accessResult.Rows)
            {
                var reportingCode = Convert.ToByte((int)row["ReportingCode"]);
                var accessLevel = new AccessLevel(reportingCode, (string)row["Name"], new SimpleAccessLevelPassword((string)row["PasswordEnc"]), false);
                AccessControl.AddLevel(accessLevel);
            }

            // The access level is required only when at least one level row exists for the device.
            this._deviceProperties.AccessLevelRequired = accessResult.Rows.Count > 0;

            // Copies are taken so that later clears of the static AccessControl do not empty this
            // device's own dictionaries.
            this._levels = new Dictionary<int, AccessLevel>(AccessControl.Levels);
            this._levelsByName = new Dictionary<string, AccessLevel>(AccessControl.LevelsByName);

            featuresAndScripts = this.GetFeaturesForDevice();

            this._features = this.GetFeatures(featuresAndScripts);

            // Must run after the levels above are added, because features only receive a level ID
            // that AccessControl already knows. The already loaded table is passed in to avoid a
            // second query.
            this.AddAccessLevelsFromFeature(featuresAndScripts);

            this.DiagnosticsFileContent = this.GetDiagFile();

            this._featureParameters = this.GetFeatureParameters();

            ((NetworkLayout.NetworkNode)this._deviceNode).SupportStatus = NetworkLayout.SupportStatus.Supported;

            return true;
        }

        private List<FeatureResult> GetFeatures(DataTable deviceFeaturesAndScripts)
        {
            var features = new List<FeatureResult>();

            if (deviceFeaturesAndScripts != null)
            {
                foreach (DataRow feature in deviceFeaturesAndScripts.Rows)
                {
                    int? featureValue = null;
                    // A NULL FeatureValue becomes null. Any other column that is NULL would make
                    // its cast throw.
                    if (feature["FeatureValue"] != DBNull.Value)
                    {
                        featureValue = (int)feature["FeatureValue"];
                    }

                    features.Add(new FeatureResult(new FeatureSettings((string)feature["FeatureID"],
                        (int)feature["FeatureType"], featureValue),
                        (string)feature["Script"]));
                }
            }

            return features;
        }

        private void AddAccessLevelsFromFeature(DataTable deviceFeaturesAndScripts = null)
        {
            // Queries the database only when the caller did not pass a table.
            DataTable featuresAndScripts = deviceFeaturesAndScripts ?? this.GetFeaturesForDevice();
            // Cleared first, so a later load of the same device starts from its current features.
            this._featureAccessLevels.Clear();
            foreach (DataRow feat in featuresAndScripts.Rows)
            {
                // A DBNull AccessLevelID converts to an empty string, which skips the row before
                // the int cast.
                if (!string.IsNullOrEmpty(feat["AccessLevelID"].ToString()))
                {
                    if (AccessControl.Levels.ContainsKey((int)feat["AccessLevelID"]))
                    {
                        // The key is FeatureID, a space and FeatureValue; a NULL value gives "ID
                        // ". Dictionary.Add throws on a duplicate key, so two rows with the same ID
                        // and value fail.
                        this._featureAccessLevels.Add(string.Format("{0} {1}", feat["FeatureID"], feat["FeatureValue"]), (int)feat["AccessLevelID"]);
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribes from AccessControl and throws the AccessLevelSet event.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <param name="e">Not used.</param>
        private void LocalAccessLevelSet(object sender, EventArgs e)
        {
            // Unsubscribes first so that the next AccessLevelSet from the static AccessControl,
            // perhaps for another device, is not forwarded by this instance.
            AccessControl.AccessLevelSet -= this.LocalAccessLevelSet;

            this.OnAccessLevelSet(new EventArgs());
        }

        /// <summary>
        /// Used to throw event of DiagnosticsLegacyReader to OnDiagnosticsReadDone event.
        /// </summary>
        /// <param name="e">Data to throw in DiagnosticsLegacyReader event.</param>
        private void OnDiagnosticsReadDone(DataChangedEventArgs e)
        {
            var handler = this.DiagnosticsReadDone;
            if (handler == null)
            {
                return;
            }

            handler(this, e);
        }

        /// <summary>
        /// Listens on DiagnosticsLegacyReader ReadDone event and throws it to OnDiagnosticsReadDone.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <param name="e">Data to throw in DiagnosticsReadDone event.</param>
        private void DiagnosticsLegacyReader_ReadDone(object sender, DataChangedEventArgs e)
        {
            this.OnDiagnosticsReadDone(e);
        }

        /// <summary>
        /// Retreves the deviceId and the Datacontainer (filename) from the Database.
        /// </summary>
        /// <returns>Datatable with deviceId and Datacontainer.</returns>
        private DataTable GetDeviceIdAndDataContainerFile()
        {
            try
            {
                // Lookup by display name, the version used for database queries and protocol string.
                return _databaseHandler.GetDeviceIdAndDataContainerFile(DisplayName, DatabaseQueryVersion, GetProtocolString());
            }
            catch (SQLiteException e)
            {
                throw new DatabaseException(Languages.TranslationSource.Instance.GetTranslation("StringDbConnectionError"), e.InnerException);
            }
        }

        /// <summary>
        /// Gets the properties of the device.
        /// Gets the firmware update access level and sets it when available.
        /// </summary>
        private void GetDevicePropertiesCapability()
        {
            bool supTrace = false, obsolete = false, supUUFile = false, hasFirmwareAccessLevel = false;
            int accesslevel = 0;
            string password = string.Empty;

            try
            {
                this._databaseHandler.GetDeviceProperties(DeviceId, ref supTrace, ref obsolete, ref supUUFile);
                if (supUUFile)
                {
                    // The firmware update access level is only looked up when the device supports
                    // UU file updates.
                    hasFirmwareAccessLevel = this._databaseHandler.GetFirmwareUpdateAccessLevel(DeviceId, ref accesslevel, ref password);
                }
            }
            catch (SQLiteException e)
            {
                throw new DatabaseException(Languages.TranslationSource.Instance.GetTranslation("StringDbConnectionError"), e.InnerException);
            }

            // The database flag named obsolete is what drives SupportsOemReadoutProtection.
            this._deviceProperties.SupportsZentevikTraceability = supTrace;
            this._deviceProperties.SupportsOemReadoutProtection = obsolete;
            this._deviceProperties.FirmwareUpdateUsingUuFileEnabled = supUUFile;
            if (supUUFile && hasFirmwareAccessLevel)
            {
                // Convert.ToByte throws OverflowException when the stored level is outside 0..255.
                this.FirmwareUpdateAccessLevel = new AccessLevel(Convert.ToByte(accesslevel), new SimpleAccessLevelPassword(password));
            }
        }

        /// <summary>
        /// Gets the protocol String used to separate devices into different Databases.
        /// </summary>
        /// <returns>String with protocol use.</returns>
        private string GetProtocolString()
        {
            switch (this._deviceNode.Type)
            {
                // The translated string is used as a database column key, so changing that
                // translation entry changes which rows the queries match.
                case NetworkLayout.ProtocolType.Osp: /*OSP*/
                    return Languages.TranslationSource.Instance.GetTranslation("StringDatabaseColumnHardcodeOsp");
                case NetworkLayout.ProtocolType.Uns: /*UNS*/
                    return Languages.TranslationSource.Instance.GetTranslation("StringDatabaseColumnHardcodeUns");
                case NetworkLayout.ProtocolType.Egis: /*EGIS*/
                    return Languages.TranslationSource.Instance.GetTranslation("StringDatabaseColumnHardcodeEgis");
                case NetworkLayout.ProtocolType.Pwrm: /*PWRM*/
                    return Languages.TranslationSource.Instance.GetTranslation("StringDatabaseColumnHardcodePwrm");
                default:
                    // Any other protocol passes an empty string to the queries.
                    return string.Empty;
            }
        }

        /// <summary>
        /// Gets the features for a device.
        /// </summary>
        /// <returns>Datatable with all the features of current device.</returns>
        private DataTable GetFeaturesForDevice()
        {
            try
            {
                // Every profile other than Engineering uses the expert query.
                switch (this._applicationType)
                {
                    case ApplicationProfile.Engineering:
                        return _databaseHandler.GetFeaturesForDeviceEngineering(DeviceId, GetProtocolString());
                    default:
                        return _databaseHandler.GetFeaturesForDeviceExpert(DeviceId, GetProtocolString());
                }
            }
            catch (SQLiteException e)
            {
                throw new DatabaseException(Languages.TranslationSource.Instance.GetTranslation("StringDbConnectionError"), e.InnerException);
            }
        }

        /// <summary>
        /// Retreves the Diagnostics to learn about and update the current device.
        /// </summary>
        /// <returns>Diagnostics file for current device.</returns>
        private string GetDiagFile()
        {
            try
            {
                return _databaseHandler.GetDiagnosticsFileForDevice(DeviceId);
            }
            catch (SQLiteException e)
            {
                throw new DatabaseException(Languages.TranslationSource.Instance.GetTranslation("StringDbConnectionError"), e.InnerException);
            }
        }

        /// <summary>
        /// Gets the accesslevels (encrypted passwords) for current device.
        /// </summary>
        /// <returns>All the access levels for current device.</returns>
        private DataTable GetAccesslevelsByDeviceId()
        {
            try
            {
                return _databaseHandler.GetAccessLevelsForDevice(DeviceId);
            }
            catch (SQLiteException e)
            {
                throw new DatabaseException(Languages.TranslationSource.Instance.GetTranslation("StringDbConnectionError"), e.InnerException);
            }
        }

        /// <summary>
        /// Gets the device settings.
        /// </summary>
        /// <returns>A <see cref="Dictionary{T,T}"/> device settings.</returns>
        private Dictionary<string, string> GetDeviceParameters()
        {
            try
            {
                return this._databaseHandler.GetDeviceParameters(DeviceId);
            }
            catch (SQLiteException e)
            {
                throw new DatabaseException(Languages.TranslationSource.Instance.GetTranslation("StringDbConnectionError"), e.InnerException);
            }
        }

        /// <summary>
        /// Gets the feature properties.
        /// </summary>
        /// <returns>
        /// A <see cref="Dictionary{T,T}"/> with Features of the current device.
        /// </returns>
        private Dictionary<string, Dictionary<string, string>> GetFeatureParameters()
        {
            try
            {
                return this._databaseHandler.GetFeatureParameters(DeviceId);
            }
            catch (SQLiteException e)
            {
                throw new DatabaseException(Languages.TranslationSource.Instance.GetTranslation("StringDbConnectionError"), e.InnerException);
            }
        }

        /// <summary>
        /// Starts an initialization of the capabilities to see what AccessLevels we can do for current device.
        /// </summary>
        private void AddAccessLevels()
        {
            this._capabilitiesFacade.InitializationDone += this.AccessControl_InitializationDone;
            // Asynchronous read-only fast scan. AccessControl_InitializationDone completes the
            // load.
            this._capabilitiesFacade.Initialize(ReadWriteStatus.ReadOnly, CapabilitiesMode.Fast);
        }

        /// <summary>
        /// Takes over the values read by the capabilities initialization.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <param name="eventArgs">EventArgs for current event.</param>
        private void AccessControl_InitializationDone(object sender, StatusEventArgs eventArgs)
        {
            // One-shot: the subscription is removed as soon as the event fires, so the next
            // AddAccessLevels call starts from a clean subscription.
            this._capabilitiesFacade.InitializationDone -= this.AccessControl_InitializationDone;

            // Unlike the database path, these are references to the static dictionaries, not
            // copies; ClearAccessLevels replaces those dictionaries, so they stay this device's.
            this._levelsByName = CapabilitiesModule.AccessControl.LevelsByName;
            this._levels = CapabilitiesModule.AccessControl.Levels;
            this._features = _capabilitiesFacade.Features;

            // DeviceId was not updated for an unknown device, so these lookups use whatever value
            // it already held.
            this.DiagnosticsFileContent = this.GetDiagFile();

            this._featureParameters = this.GetFeatureParameters();

            ((NetworkLayout.NetworkNode)_deviceNode).SupportStatus = NetworkLayout.SupportStatus.NotSupported;

            // Only the flag is guarded. DeviceInitialized is raised even when aborted, so
            // listeners are always released.
            if (!_isInstantlyAborted)
            {
                this._deviceNode.IsInitialized = true;
            }

            this.OnDeviceInitialized();
        }

        /// <summary>
        /// Used to throw CommInitializationDone event.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <param name="e">Data to throw.</param>
        private void CommInit_InitializationDone(object sender, StatusEventArgs e)
        {
            // One-shot subscription: it is removed first, so each InitializeCommunication call
            // produces exactly one forwarded event.
            this._commInit.CommInitializeDone -= this.CommInit_InitializationDone;
            OnInitializationDone(e);
        }

        /// <summary>
        /// Used to throw CommInitializationFinalizationDone event.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <param name="e">Data to throw.</param>
        private void CommInit_FinalizationDone(object sender, StatusEventArgs e)
        {
            // Same one-shot pattern as initialization: each FinalizeCommunication call forwards
            // one event.
            this._commInit.CommFinalizeDone -= this.CommInit_FinalizationDone;
            OnFinalizationDone(e);
        }

        /// <summary>
        /// Used to throw DeviceInitializedEvent event.
        /// </summary>
        private void OnDeviceInitialized()
        {
            this.DeviceInitializedEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Used to throw AccessLevelSet event.
        /// </summary>
        /// <param name="e">Data to throw.</param>
        private void OnAccessLevelSet(EventArgs e)
        {
            var handler = this.AccessLevelSet;
            if (handler == null)
            {
                return;
            }

            handler(this, e);
        }

        /// <summary>
        /// Used to throw CommInitializationDone event.
        /// </summary>
        /// <param name="e">Data to throw.</param>
        private void OnInitializationDone(StatusEventArgs e)
        {
            // Copied to a local so that a handler removed on another thread between the check and
            // the call does not cause a NullReferenceException.
            EventHandler<StatusEventArgs> handler = CommInitializationDone;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Used to throw CommFinalizationDone event.
        /// </summary>
        /// <param name="e">Data to throw.</param>
        private void OnFinalizationDone(StatusEventArgs e)
        {
            this.CommFinalizationDone?.Invoke(this, e);
        }

        #endregion
    }
}
