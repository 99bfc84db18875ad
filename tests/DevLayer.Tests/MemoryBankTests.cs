/*
 * Tests the memory bank loader, which writes and reads named fields of a memory map through the
 * communication manager against a simulated driver. The first test covers byte order and the cases
 * where a write or read is refused and sends nothing. The second test covers how a loader switches
 * between a preferred and a custom layout, counting MemoryLayoutChanged events. Writes go out
 * asynchronously, so both tests wait on the simulator's write count before inspecting its bank
 * bytes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommLayer;
using CommLayerInterface;
using DaliBus;
using DeviceLayerInterface;
using NetworkLayout;
using Xunit;

namespace DevLayer.Tests
{
    public class MemoryBankTests : Bench
    {
        /// <summary>
        /// Bank 1 named MB1: Levels is two 2-byte elements at addresses 2 to 5, and Power is one
        /// 4-byte value at 6 to 9, all big-endian, inside the 12-byte bank set up below.
        /// </summary>
        private const string Layout =
            "<MemoryMap BigEndian=\"true\"><DataContainer Name=\"MB1\" Number=\"1\">" +
            "<Field Name=\"Levels\" Address=\"2\" Size=\"2\" Count=\"2\" />" +
            "<Field Name=\"Power\" Address=\"6\" Size=\"4\" Count=\"1\" />" +
            "</DataContainer></MemoryMap>";

        /// <summary>
        /// The assert only shows the read was started; the bytes arrive later through the callback,
        /// so the helper waits until they are set.
        /// </summary>
        private static byte[] ReadBack(MemoryBankLoader loader, NetworkNode node, string field)
        {
            byte[] data = null;
            Assert.True(loader.DataContainerRead(node, "MB1", field, (s, e) => data = e.Message.Data));
            WaitUntil(() => data != null, "the read of " + field);
            return data;
        }

        [Fact]
        public void Fields_of_the_selected_device_are_written_and_read_by_name_in_its_byte_order()
        {
            Catalogue.Product(1, "Driver 40", "1.0", layout: Layout);
            var simulated = Driver("Driver 40", "1.0", 0);
            simulated.MemoryBanks[1] = new byte[12];
            var device = Load(simulated);
            var layer = DeviceLayer.GetInstance;
            // The layer's loader takes its layout from the selected device, so the device is
            // selected before any field is named.
            layer.SetSelectedDevice(device.Node);
            var loader = (MemoryBankLoader)layer.MemBankLoader;
            var node = device.Node;

            Assert.True(loader.DataContainerWrite(node, "MB1", "Levels", new byte[] { 1, 2, 3, 4 }));
            Assert.True(loader.DataContainerWrite(node, "MB1", "Power", new byte[] { 5, 6, 7, 8 }));
            WaitUntil(() => simulated.Writes.Count == 2, "both writes");

            // Big-endian: the array is swapped per element, the single value end to end.
            Assert.Equal(new byte[] { 0, 0, 2, 1, 4, 3, 8, 7, 6, 5, 0, 0 }, simulated.MemoryBanks[1]);
            // Reading undoes the swap: stored 2,1,4,3 come back as 1,2,3,4, and stored 8,7,6,5
            // come back as 5,6,7,8.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, ReadBack(loader, node, "Levels"));
            Assert.Equal(new byte[] { 5, 6, 7, 8 }, ReadBack(loader, node, "Power"));

            // Data of another length than the array's is reversed as a whole.
            Assert.True(loader.DataContainerWrite(node, "MB1", "Levels", new byte[] { 9, 10 }));
            // The array write takes the bytes as they are, and only at the field's exact length.
            Assert.True(loader.DataContainerWriteArray(node, "MB1", "Power", new byte[] { 11, 12, 13, 14 }));
            // Worked result: {9,10} is two bytes, not the four of the array, so it is reversed
            // whole to 10,9 at addresses 2 and 3. The 4,3 at 4 and 5 stay from before, and Power
            // holds 11 to 14 unswapped.
            WaitUntil(() => simulated.Writes.Count == 4, "the last two writes");
            Assert.Equal(new byte[] { 10, 9, 4, 3, 11, 12, 13, 14 }, simulated.MemoryBanks[1].Skip(2).Take(8).ToArray());

            // The array write refuses two bytes for a four-byte field, and an unknown field name
            // is refused by array write, write and read alike.
            Assert.False(loader.DataContainerWriteArray(node, "MB1", "Levels", new byte[] { 1, 2 }));
            Assert.False(loader.DataContainerWriteArray(node, "MB1", "Unknown", new byte[] { 1 }));
            Assert.False(loader.DataContainerWrite(node, "MB1", "Unknown", new byte[] { 1 }));
            Assert.False(loader.DataContainerRead(node, "MB1", "Unknown"));
            // A fresh loader with no layout loaded cannot resolve any field name, so all three
            // calls fail.
            var withoutLayout = new MemoryBankLoader(CommunicationManager.Instance);
            Assert.False(withoutLayout.DataContainerWrite(node, "MB1", "Levels", new byte[] { 1, 2, 3, 4 }));
            Assert.False(withoutLayout.DataContainerWriteArray(node, "MB1", "Levels", new byte[] { 1, 2, 3, 4 }));
            Assert.False(withoutLayout.DataContainerRead(node, "MB1", "Levels"));
            // None of the refused calls reached the bus: the count is still the four accepted
            // writes.
            Assert.Equal(4, simulated.Writes.Count);
        }

        [Fact]
        public void A_custom_layout_answers_once_switched_to_and_each_change_is_announced()
        {
            var simulated = Driver("Driver 40", "1.0", 0);
            simulated.MemoryBanks[1] = new byte[8];
            // Built directly at DALI address 0 without loading devices, so this loader's writes go
            // straight to the simulated driver.
            var node = new NetworkNode(ProtocolType.Dali) { Address = new DaliAddress(0) };
            // The GUID keeps the temporary file name unique across runs; the file is deleted only
            // if every assert before it passes.
            var file = Path.Combine(Path.GetTempPath(), "devlayer-custom-" + System.Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file, "<MemoryMap><DataContainer Name=\"MB1\" Number=\"1\">" +
                                    "<Field Name=\"Level\" Address=\"5\" /><Field Name=\"Custom\" Address=\"6\" />" +
                                    "</DataContainer></MemoryMap>");
            var loader = new MemoryBankLoader(CommunicationManager.Instance);
            var changes = 0;
            loader.MemoryLayoutChanged += (s, e) => changes++;
            var log = new List<string>();

            // Preferred is the current layout here, so this load counts one change, and its Level
            // field sits at address 1.
            loader.LoadMbFileAsPreferred("<MemoryMap><DataContainer Name=\"MB1\" Number=\"1\"><Field Name=\"Level\" Address=\"1\" />" +
                                         "</DataContainer></MemoryMap>", false, MbFileSource.DeviceLayer, true);
            log.Add("preferred " + changes);
            // Loading a custom file while preferred is current counts no change, and writes still
            // resolve through the preferred layout: Custom is unknown, and Level goes to address
            // 1.
            loader.LoadMbFileAsCustom(file, false);
            log.Add("custom loaded " + changes);
            Assert.False(loader.DataContainerWrite(node, "MB1", "Custom", new byte[] { 1 }));
            Assert.True(loader.DataContainerWrite(node, "MB1", "Level", new byte[] { 1 }));

            // The switch counts a change and makes the custom file's fields answer: Level at 5 and
            // Custom at 6.
            loader.CurrentMemoryLayout = MemoryLayoutSwitch.Custom;
            log.Add("switched " + changes);
            Assert.Equal(file, loader.CustomMemoryBankFileName);
            Assert.True(loader.DataContainerWrite(node, "MB1", "Level", new byte[] { 2 }));
            Assert.True(loader.DataContainerWrite(node, "MB1", "Custom", new byte[] { 3 }));
            // Reloading the custom file while it is current counts a change, but the later
            // preferred load counts none.
            loader.LoadMbFileAsCustom(file, false);
            log.Add("custom reloaded " + changes);
            loader.LoadMbFileAsPreferred("<MemoryMap />", false, MbFileSource.DeviceLayer, true);
            log.Add("preferred while custom " + changes);
            // Three writes were accepted, one byte each: 1 at address 1, then 2 at 5 and 3 at 6,
            // giving the bank 0,1,0,0,0,2,3,0.
            WaitUntil(() => simulated.Writes.Count == 3, "the writes");

            Assert.Equal(new[] { "preferred 1", "custom loaded 1", "switched 2", "custom reloaded 3", "preferred while custom 3" }, log);
            Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 2, 3, 0 }, simulated.MemoryBanks[1]);
            File.Delete(file);
        }
    }
}
