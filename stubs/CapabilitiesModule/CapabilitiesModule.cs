// Stand-in for the maker's CapabilitiesModule: the access level store with the setting of a level on
// the devices of the bus stand-in, the feature results, and the facade that reads an unknown
// product's features and access levels from the device itself.
using System;
using System.Collections.Generic;
using System.Linq;
using CommLayerInterface;
using DaliBus;
using DeviceLayerInterface;
using NetworkLayout;

namespace CapabilitiesModule
{
    public class SimpleAccessLevelPassword
    {
        public SimpleAccessLevelPassword(string encryptedPassword)
        {
        }
    }

    public class AccessLevel
    {
        public AccessLevel(byte reportingCode, string name, SimpleAccessLevelPassword password, bool flag)
        {
            ReportingCode = reportingCode;
            Name = name;
        }

        public AccessLevel(byte reportingCode, SimpleAccessLevelPassword password)
            : this(reportingCode, null, password, false)
        {
        }

        internal byte ReportingCode { get; }

        internal string Name { get; }
    }

    public class AccessLevelSetEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The access levels of the product in use, and the unlocking of a device to one of them. Each
    /// request is answered with AccessLevelSet on the bus thread.
    /// </summary>
    public static class AccessControl
    {
        public static Dictionary<int, AccessLevel> Levels { get; set; } = new Dictionary<int, AccessLevel>();

        public static Dictionary<string, AccessLevel> LevelsByName { get; set; } = new Dictionary<string, AccessLevel>();

        public static event EventHandler<AccessLevelSetEventArgs> AccessLevelSet;

        public static void SetAccessLevel(string name, NetworkNode node)
        {
            LevelsByName.TryGetValue(name, out var level);
            Unlock(node, level);
        }

        public static void SetAccessLevel(int id, NetworkNode node)
        {
            Levels.TryGetValue(id, out var level);
            Unlock(node, level);
        }

        /// <summary>
        /// The default level is the lowest one the product has.
        /// </summary>
        public static void SetDefaultAccessLevel(NetworkNode node)
        {
            Unlock(node, Levels.Values.OrderBy(level => level.ReportingCode).FirstOrDefault());
        }

        public static void ResetAccessLevel(NetworkNode node)
        {
            Answer(node, device => device.CurrentAccessLevel = null);
        }

        public static void ClearAccessLevels()
        {
            Levels = new Dictionary<int, AccessLevel>();
            LevelsByName = new Dictionary<string, AccessLevel>();
        }

        public static void AddLevel(AccessLevel level)
        {
            Levels[level.ReportingCode] = level;
            if (level.Name != null)
            {
                LevelsByName[level.Name] = level;
            }
        }

        private static void Unlock(NetworkNode node, AccessLevel level)
        {
            // An unknown level is not written; the request is answered all the same.
            Answer(node, device =>
            {
                if (level != null) device.CurrentAccessLevel = level.ReportingCode;
            });
        }

        private static void Answer(NetworkNode node, Action<SimulatedDevice> write)
        {
            SimulatedBus.Post(() =>
            {
                SimulatedBus.At(node).ForEach(write);
                AccessLevelSet?.Invoke(null, new AccessLevelSetEventArgs());
            });
        }
    }

    public class FeatureSettings : IFeatureSettings
    {
        public FeatureSettings(string featureId, int featureType, int? featureValue)
        {
            FeatureId = featureId;
            FeatureIdExtension = featureValue;
        }

        public string FeatureId { get; }

        public int? FeatureIdExtension { get; }
    }

    public class FeatureResult
    {
        public FeatureResult(IFeatureSettings featureSettings, string featureScript)
        {
            FeatureSettings = featureSettings;
            FeatureScript = featureScript;
        }

        public IFeatureSettings FeatureSettings { get; }

        public string FeatureScript { get; }
    }

    public enum CapabilitiesMode
    {
        Fast
    }

    /// <summary>
    /// Reads the features and access levels of a product the catalogue lacks from the device.
    /// </summary>
    public class CapabilitiesFacade
    {
        private readonly DeviceNode _node;
        private bool _aborted;

        public CapabilitiesFacade(DeviceNode node, DeviceLayerInterface.DeviceProperties deviceProperties,
            CommLayer.ICommunicationManager communicationManager)
        {
            _node = node;
        }

        public event EventHandler<StatusEventArgs> InitializationDone;

        public List<FeatureResult> Features { get; } = new List<FeatureResult>();

        /// <summary>
        /// The read is answered on the bus thread. After an abort nothing is taken over and the
        /// answer reports the cancellation.
        /// </summary>
        public void Initialize(ReadWriteStatus status, CapabilitiesMode mode)
        {
            SimulatedBus.Post(() =>
            {
                var device = SimulatedBus.At(_node).FirstOrDefault();
                if (!_aborted && device != null)
                {
                    Features.AddRange(device.Features);
                    device.AccessLevels.ForEach(AccessControl.AddLevel);
                }

                InitializationDone?.Invoke(this, new StatusEventArgs(!_aborted && device != null, _aborted));
            });
        }

        public void AbortLoadDevices()
        {
            _aborted = true;
        }
    }
}
