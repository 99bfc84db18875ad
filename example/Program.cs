// The host's part, played on the stand-ins: a catalogue of two products, two drivers on the DALI
// bus, their identification, and a few things the tool does with the first one.
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using ActivityContents;
using DaliBus;
using DatabaseHandler;
using DevLayer;
using DevLayer.Activity;
using DeviceLayerInterface;
using NetworkLayout;

// The memory map stored for Driver 40. It declares data container MB1, number 1, with field Scene
// at address 4; the names passed at the read and write further down match these.
const string Layout = @"<MemoryMap><DataContainer Name=""MB1"" Number=""1""><Field Name=""Scene"" Address=""4"" /></DataContainer></MemoryMap>";

// The catalogue, from the shipped schema.
var file = Path.Combine(Path.GetTempPath(), "devlayer-example.db");
// Starting from an empty file lets the schema script below create its tables afresh on each run.
// File.Delete does nothing when the file does not exist.
File.Delete(file);
using (var connection = new SQLiteConnection("Data Source=" + file))
{
    connection.Open();
    // The whole schema script runs as one command, so Catalogue.sql must sit next to the program.
    new SQLiteCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Catalogue.sql")), connection).ExecuteNonQuery();
    // Values are bound by position: values[0] goes to @p0, values[1] to @p1, and so on. Each SQL
    // text must therefore name its parameters in that order.
    void Insert(string sql, params object[] values)
    {
        var command = new SQLiteCommand(sql, connection);
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
        command.ExecuteNonQuery();
    }
    Insert("INSERT INTO Products (DeviceId, Name, Version, SUBMB) VALUES (@p0, @p1, @p2, @p3)", 1, "Driver 40", "1.0", Layout);
    // Driver 75 gets no SUBMB layout, so only Driver 40 has the MB1 map.
    Insert("INSERT INTO Products (DeviceId, Name, Version) VALUES (@p0, @p1, @p2)", 2, "Driver 75", "2.1");
    // Min and Max are stored as text, not numbers.
    Insert("INSERT INTO FeatureParameters (DeviceId, FeatureID, Name, Value) VALUES (@p0, @p1, @p2, @p3)", 1, "Aoc", "Min", "150");
    Insert("INSERT INTO FeatureParameters (DeviceId, FeatureID, Name, Value) VALUES (@p0, @p1, @p2, @p3)", 1, "Aoc", "Max", "700");
    Insert("INSERT INTO DeviceParameters (DeviceId, Name, Value) VALUES (@p0, @p1, @p2)", 1, "StoreSubmbToNvram", "DaliDevice");
}
// This is set after the using block has closed the connection, so every insert is already in the
// file.
SqliteDatabaseHandler.DatabaseFile = file;

// Two drivers on the DALI bus.
foreach (var (name, version, random) in new[] { ("Driver 40", "1.0", 9u), ("Driver 75", "2.1", 4u) })
{
    // The random addresses differ (9 and 4), and neither driver is given a short address here.
    var driver = new SimulatedDevice(name, version, DeviceType.Led) { RandomAddress = random, InitializationRequired = true };
    driver.MemoryBanks[0] = new byte[27];
    driver.MemoryBanks[1] = new byte[16];
    // The banks must be filled before SimulatedBus.Add, which clones them as the content a
    // movement reset returns to.
    driver.MemoryBanks[0x5600] = new byte[8];
    SimulatedBus.Add(driver);
}

// Identification through the workflow engine.
var layer = DeviceLayer.GetInstance;
var content = new IdentifyDeviceActivityContent { CommissionAll = true };
// With waitForUserInput false, an unsuccessful finish raises a FailurePurpose instead of waiting
// for CompleteInteraction.
var identify = new IdentifyDeviceActivity(content, false, false, ApplicationProfile.Expert);
var ended = new ManualResetEventSlim();
identify.Completed += (sender, purpose) => { Console.WriteLine($"Identification: {purpose.GetType().Name}"); ended.Set(); };
// Reset comes before Run, and it clears any interaction that an earlier run left signalled.
identify.Reset();
identify.Run();
// The result of the wait is ignored, so after ten seconds the program lists devices whether or not
// Completed was raised.
ended.Wait(TimeSpan.FromSeconds(10));
foreach (var found in layer.GetPhysicalDevices())
{
    var properties = (DeviceProperties)found.DeviceProperties;
    Console.WriteLine($"  {found.DisplayName} {found.Version} at {found.Node.Address}: AOC {properties.AocMinCurrent}..{properties.AocMaxCurrent} mA, " +
                      $"store to NVRAM: {properties.StoreSubmbToNvram?.ToString() ?? "No"}");
}

// The first device: a field of its layout by name.
var device = (Device)layer.GetPhysicalDevices().First(d => d.DisplayName == "Driver 40");
layer.SetSelectedDevice(device.Node);
var loader = (MemoryBankLoader)layer.MemBankLoader;
// One AutoResetEvent serves every step that follows. Each callback's Set releases exactly one
// WaitOne, so the steps run one after another.
var step = new AutoResetEvent(false);
// The single byte 42 goes to field Scene of container MB1. The field is located by name through
// the layout, not by a bank number.
loader.DataContainerWrite(device.Node, "MB1", "Scene", new byte[] { 42 }, (s, e) => { Console.WriteLine($"Wrote Scene: {e.Message.Result}"); step.Set(); });
step.WaitOne(TimeSpan.FromSeconds(5));
loader.DataContainerRead(device.Node, "MB1", "Scene", (s, e) => { Console.WriteLine($"Read Scene: {e.Message.Data[0]}"); step.Set(); });
step.WaitOne(TimeSpan.FromSeconds(5));

// Open communication, store to NVRAM, close it.
device.CommInitializationDone += (s, e) => { Console.WriteLine($"Communication opened: {e.Result}"); step.Set(); };
device.InitializeCommunication(CommLayerInterface.ReadWriteStatus.None);
step.WaitOne(TimeSpan.FromSeconds(5));
device.FinalizeMemorybankWriteDone += (s, e) => { Console.WriteLine("Stored to NVRAM"); step.Set(); };
device.FinalizeMemorybankWrite();
step.WaitOne(TimeSpan.FromSeconds(5));
device.CommFinalizationDone += (s, e) => { Console.WriteLine($"Communication closed: {e.Result}"); step.Set(); };
device.FinalizeCommunication();
step.WaitOne(TimeSpan.FromSeconds(5));

// A new short address.
layer.DeviceAddressChanged += (s, e) => { Console.WriteLine($"Address changed: now {e.NetworkNode.Address}"); step.Set(); };
// 7 is the new short address; the DeviceAddressChanged handler prints the address the node ends up
// with.
layer.ChangeAddress(device.Node, 7);
step.WaitOne(TimeSpan.FromSeconds(5));
