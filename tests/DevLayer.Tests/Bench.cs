/*
 * Gives every device layer test the same starting point and the helpers they share. The
 * constructor empties the simulated bus and the DeviceLayer singleton and clears AccessControl's
 * levels. It then creates a Catalogue, whose SQLite file the database handler reads from then on.
 * Driver puts a simulated LED driver on the bus, Load builds a node for it and loads it into the
 * layer, and DeviceAt finds the loaded Device. Run and WaitUntil drive activities to their end,
 * and Settle waits for the bus to catch up. Test parallelization is turned off for the assembly,
 * since all tests share these singletons.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using ActivitiesInterface;
using CapabilitiesModule;
using CommLayer;
using DaliBus;
using DatabaseHandler;
using DevLayer;
using NetworkLayout;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DevLayer.Tests
{
    /// <summary>
    /// The tests share the bus stand-in and the device layer; every test class derives from Bench,
    /// which puts both back to an empty state and gives each test a catalogue of its own.
    /// </summary>
    public abstract class Bench : IDisposable
    {
        /// <summary>
        /// Ten seconds per wait; WaitUntil fails the test when a condition takes longer.
        /// </summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        protected Bench()
        {
            SimulatedBus.Reset();
            var layer = DeviceLayer.GetInstance;
            // ToList takes a copy first, so removing devices cannot disturb the sequence being
            // enumerated.
            foreach (var virtualDevice in layer.GetVirtualDevices().ToList())
            {
                layer.RemoveVirtualdevice((DeviceNode)virtualDevice.Node);
            }

            // ClearDevices is called once with the bus on NFC and once on CAN; CAN is left set, so
            // a test that does not switch runs on CAN.
            SimulatedBus.CommType = CommLayerInterface.CommType.Nfc;
            layer.ClearDevices();
            SimulatedBus.CommType = CommLayerInterface.CommType.CAN;
            layer.ClearDevices();
            layer.ResetSelectedDevice();
            AccessControl.ClearAccessLevels();
            // A new file per test, and its constructor points SqliteDatabaseHandler at it, so rows
            // a test adds are not seen by the next one.
            Catalogue = new Catalogue();
        }

        protected Catalogue Catalogue { get; }

        public void Dispose()
        {
            // Empties the bus after each test as well, since xUnit disposes each test class
            // instance once its test ends.
            SimulatedBus.Reset();
        }

        /// <summary>
        /// Waits until the condition holds; fails the test after the timeout.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, string what)
        {
            // The condition is checked before the deadline, so a condition met on the last poll
            // still passes.
            var end = DateTime.Now + Timeout;
            while (!condition())
            {
                // Assert.Fail throws, which is what ends the loop on timeout.
                if (DateTime.Now > end) Assert.Fail("Timed out waiting for " + what);
                // Polls every 5 ms.
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Waits until the bus has delivered every answer to the requests made so far.
        /// </summary>
        public static void Settle()
        {
            var delivered = false;
            // A read with no node, used only as a marker: it relies on the bus answering requests
            // in order, so once this callback runs every earlier request has been answered.
            CommunicationManager.Instance.DataContainerRead(null, 0, 0, 0, message => delivered = true);
            WaitUntil(() => delivered, "the bus to deliver its answers");
        }

        /// <summary>
        /// Runs an activity the way the host does and returns the purpose it ends with, and its log.
        /// </summary>
        public static Purpose Run(ActivitiesInterface.Activity activity, List<LoggableEventArgs> log = null, Action<ActivitiesInterface.Activity> onInteraction = null)
        {
            Purpose purpose = null;
            // Keeps the first purpose if Completed is raised more than once.
            activity.Completed += (sender, p) => purpose = purpose ?? p;
            // Entries are added under a lock on the list, as Logged may be raised off the test
            // thread.
            if (log != null) activity.Logged += (sender, e) => { lock (log) log.Add(e); };
            if (onInteraction != null) activity.InteractionRequired += (sender, e) => onInteraction(activity);
            // All handlers are attached before Run, so nothing the activity raises early is
            // missed.
            activity.Reset();
            activity.Run();
            WaitUntil(() => purpose != null, activity.GetType().Name + " to end");
            return purpose;
        }

        /// <summary>
        /// An identified DALI node of an LED driver under the root.
        /// </summary>
        protected static DeviceNode Node(NetworkNode root, string name, string version, byte address)
        {
            var node = new DeviceNode(ProtocolType.Dali)
            {
                Name = name,
                Version = version,
                Address = new DaliAddress(address),
                IsIdentificationDone = true,
                DeviceType = { NetworkLayout.DeviceType.Led }
            };
            // Attached through root's Nodes, the list a layout holds its children in.
            root.Nodes.Add(node);
            return node;
        }

        /// <summary>
        /// The loaded physical device of a node.
        /// </summary>
        protected static Device DeviceAt(NetworkNode node)
        {
            // Single throws if no loaded physical device, or more than one, has this node.
            return DeviceLayer.GetInstance.GetPhysicalDevices().Cast<Device>().Single(d => d.Node == node);
        }

        /// <summary>
        /// Loads a simulated device into the device layer the way the host does after identification.
        /// </summary>
        protected static Device Load(SimulatedDevice simulated, ProtocolType type = ProtocolType.Dali)
        {
            // Each call builds a separate root of the same protocol that holds only this device.
            var root = new NetworkNode(type);
            // Address is null when the simulated device has no short address, as for the NFC
            // drivers; NodeInfo carries its identifier and hardware version.
            var node = new DeviceNode(type)
            {
                Name = simulated.ProductName,
                Version = simulated.Version,
                Address = simulated.ShortAddress == null ? null : new DaliAddress(simulated.ShortAddress.Value),
                NodeInfo = new NodeInfo(simulated.DeviceIdentifier, simulated.HardwareVersion),
                IsIdentificationDone = true,
                DeviceType = { NetworkLayout.DeviceType.Led }
            };
            root.Nodes.Add(node);
            // Loaded under the Expert application profile.
            DeviceLayer.GetInstance.LoadDevices(root, DeviceLayerInterface.ApplicationProfile.Expert);
            return DeviceAt(node);
        }

        protected static SimulatedDevice Driver(string name, string version, byte? shortAddress, uint randomAddress = 0)
        {
            // For Driver("Driver 40", "1.0", null, 7): ChipId "CHIP-Driver 40-7" and
            // DeviceIdentifier "0001A2F30007", the random address in four hex digits, so drivers
            // with different random addresses get different identifiers.
            var device = new SimulatedDevice(name, version, DeviceType.Led)
            {
                ShortAddress = shortAddress,
                RandomAddress = randomAddress,
                ChipId = "CHIP-" + name + "-" + randomAddress,
                DeviceIdentifier = "0001A2F3" + randomAddress.ToString("X4"),
                HardwareVersion = "1.2",
                FirmwareRevision = "3.4",
                FirmwareReleaseLevel = "R"
            };
            // Bank 0 starts as 27 zero bytes; ResetDevice is expected to restore this content.
            device.MemoryBanks[0] = new byte[27];
            // On the bus from here on, until SimulatedBus.Remove or Reset.
            SimulatedBus.Add(device);
            return device;
        }
    }

    /// <summary>
    /// A catalogue file of the shipped schema, with rows that a test adds.
    /// </summary>
    public class Catalogue
    {
        public Catalogue()
        {
            // A unique file per catalogue in the temp folder, named with a GUID.
            File = Path.Combine(Path.GetTempPath(), "devlayer-" + Guid.NewGuid().ToString("N") + ".db");
            // The schema comes from Catalogue.sql beside the test binaries and is run as one
            // script.
            Execute(System.IO.File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Catalogue.sql")));
            // A static setting: the catalogue created last is the one the handler reads.
            SqliteDatabaseHandler.DatabaseFile = File;
        }

        public string File { get; }

        /// <summary>
        /// Layout is stored in the SUBMB column, and a null diagnostics file is stored as NULL.
        /// </summary>
        public Catalogue Product(int id, string name, string version, string layout = "", string protocol = "", string diagnostics = null)
        {
            return Insert("Products", ("DeviceId", id), ("Name", name), ("Version", version), ("Protocol", protocol),
                ("SUBMB", layout), ("DiagnosticsFile", diagnostics));
        }

        /// <summary>
        /// Keyed by the product's DeviceId; the password goes into PasswordEnc and defaults to
        /// "pw".
        /// </summary>
        public Catalogue Level(int id, int reportingCode, string name, string password = "pw")
        {
            return Insert("AccessLevels", ("DeviceId", id), ("ReportingCode", reportingCode), ("Name", name), ("PasswordEnc", password));
        }

        public Catalogue Feature(int id, string featureId, int? value = null, string script = "", int? accessLevel = null,
            bool expert = true, bool engineering = true)
        {
            // Expert and Engineering are stored as 1 or 0.
            return Insert("Features", ("DeviceId", id), ("FeatureID", featureId), ("FeatureValue", value), ("Script", script),
                ("AccessLevelID", accessLevel), ("Expert", expert ? 1 : 0), ("Engineering", engineering ? 1 : 0));
        }

        public Catalogue FeatureParameter(int id, string featureId, string name, string value)
        {
            return Insert("FeatureParameters", ("DeviceId", id), ("FeatureID", featureId), ("Name", name), ("Value", value));
        }

        public Catalogue DeviceParameter(int id, string name, string value)
        {
            return Insert("DeviceParameters", ("DeviceId", id), ("Name", name), ("Value", value));
        }

        private Catalogue Insert(string table, params (string Column, object Value)[] values)
        {
            Execute($"INSERT INTO {table} ({string.Join(", ", values.Select(v => v.Column))}) " +
                    $"VALUES ({string.Join(", ", values.Select(v => "@" + v.Column))})", values);
            return this;
        }

        private void Execute(string sql, params (string Column, object Value)[] values)
        {
            // A fresh connection per statement, closed by the using block.
            using (var connection = new SQLiteConnection("Data Source=" + File))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                {
                    foreach (var value in values)
                    {
                        // Null becomes DBNull.Value so the column is written as NULL.
                        command.Parameters.AddWithValue("@" + value.Column, value.Value ?? DBNull.Value);
                    }

                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
