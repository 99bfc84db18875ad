/*
 * Tests opening and closing communication with one simulated driver, and storing written memory
 * banks to non-volatile memory. Each test registers products in the catalogue, puts simulated
 * drivers on the bus and loads them as devices. It then starts an asynchronous operation, waits
 * for its completion event and checks the simulated device's state. Handlers added to a device are
 * never removed, so each later call on that device adds one more subscriber.
 */
using System.Collections.Generic;
using System.Linq;
using CommLayerInterface;
using DaliBus;
using Xunit;

namespace DevLayer.Tests
{
    public class CommunicationTests : Bench
    {
        /// <summary>
        /// Subscribes before calling InitializeCommunication, so a completion raised at once is
        /// still captured. It then blocks until the event arrives and returns its arguments. A null
        /// writable list is passed through unchanged.
        /// </summary>
        private static StatusEventArgs Open(Device device, List<ushort> banks, List<ushort> writable = null)
        {
            StatusEventArgs done = null;
            device.CommInitializationDone += (s, e) => done = e;
            device.InitializeCommunication(ReadWriteStatus.None, banks, writable);
            WaitUntil(() => done != null, "CommInitializationDone");
            return done;
        }

        /// <summary>
        /// Registers product 1 with access levels 2 and 4. Returns a driver at address 0 that needs
        /// an opening sequence and supports dirty bytes, which is what the opening tests below
        /// depend on.
        /// </summary>
        private SimulatedDevice Openable()
        {
            Catalogue.Product(1, "Driver 40", "1.0").Level(1, 2, "S9026").Level(1, 4, "Owner");
            var simulated = Driver("Driver 40", "1.0", 0);
            simulated.InitializationRequired = true;
            simulated.DirtyBytesSupported = true;
            return simulated;
        }

        [Fact]
        public void Opening_unlocks_the_device_and_marks_its_banks_and_closing_locks_it_again()
        {
            var simulated = Openable();
            var device = Load(simulated);

            // Both banks to write, 1 and 2, lie inside the writable list {1, 2, 3}, so the opening
            // succeeds and exactly {1, 2} are marked.
            var opened = Open(device, new List<ushort> { 1, 2 }, new List<ushort> { 1, 2, 3 });

            Assert.True(opened.Result);
            Assert.True(simulated.IsOpen);
            Assert.Equal((byte)2, simulated.CurrentAccessLevel);
            Assert.Equal(new ushort[] { 1, 2 }, simulated.BanksToWrite);

            // Closing follows the same pattern as opening: subscribe first, call, then wait for
            // the event.
            StatusEventArgs closed = null;
            device.CommFinalizationDone += (s, e) => closed = e;
            device.FinalizeCommunication();
            WaitUntil(() => closed != null, "CommFinalizationDone");

            Assert.True(closed.Result);
            Assert.False(simulated.IsOpen);
            // A successful close clears the access level that the opening set.
            Assert.Null(simulated.CurrentAccessLevel);
        }

        [Fact]
        public void A_refused_opening_or_dirty_bytes_fail_and_an_aborted_opening_is_cancelled()
        {
            var simulated = Openable();
            var device = Load(simulated);

            // A refused opening must leave no access level and mark no bank.
            simulated.Opens = false;
            Assert.False(Open(device, new List<ushort> { 1 }).Result);
            Assert.Null(simulated.CurrentAccessLevel);
            Assert.Empty(simulated.BanksToWrite);

            simulated.Opens = true;
            // Bank 2 is not in the writable list {1}, so marking the dirty bytes fails and no bank
            // is recorded.
            Assert.False(Open(device, new List<ushort> { 1, 2 }, new List<ushort> { 1 }).Result);
            Assert.Empty(simulated.BanksToWrite);

            // Without an opening sequence the result of one run must not carry over to the next.
            simulated.InitializationRequired = false;
            // Bank 2 against writable {1} fails; the next run with bank 1 alone must still succeed
            // and mark only {1}.
            Assert.False(Open(device, new List<ushort> { 2 }, new List<ushort> { 1 }).Result);
            Assert.True(Open(device, new List<ushort> { 1 }).Result);
            Assert.Equal(new ushort[] { 1 }, simulated.BanksToWrite);

            simulated.InitializationRequired = true;
            simulated.HoldsOpening = true;
            simulated.AbortSupported = true;
            simulated.CurrentAccessLevel = null;
            Assert.True(device.AbortInitializationSupported);
            StatusEventArgs aborted = null;
            // The handlers added by earlier Open calls still run, but each writes only its own
            // local variable.
            device.CommInitializationDone += (s, e) => aborted = e;
            device.InitializeCommunication(ReadWriteStatus.None, new List<ushort> { 3 });
            device.AbortInitialization();
            WaitUntil(() => aborted != null, "the aborted opening");

            Assert.True(aborted.Cancelled);
            Assert.False(aborted.Result);
            Assert.Null(simulated.CurrentAccessLevel);
        }

        [Fact]
        public void An_slc_device_stores_to_nvram_through_the_generic_command_and_others_need_no_store()
        {
            // Product 1 stores through the SLC path ("SlcDevice"); product 2 ("No") needs no
            // store.
            Catalogue.Product(1, "Slc", "1.0").DeviceParameter(1, "StoreSubmbToNvram", "SlcDevice")
                .Product(2, "Plain", "1.0").DeviceParameter(2, "StoreSubmbToNvram", "No");
            var slc = Driver("Slc", "1.0", 0);
            // Twenty bytes give room for the stores at offsets 2, 12 and 13 that are checked
            // below.
            slc.MemoryBanks[0xC802] = new byte[20];
            var plain = Driver("Plain", "1.0", 1);
            var slcDevice = Load(slc);
            var plainDevice = Load(plain);

            Assert.True(slcDevice.FinalizeMemorybankWriteRequired());
            Assert.False(plainDevice.FinalizeMemorybankWriteRequired());

            // The plain device raises its done event before FinalizeMemorybankWrite returns,
            // because no wait is used here.
            var plainDone = false;
            plainDevice.FinalizeMemorybankWriteDone += (s, e) => plainDone = true;
            plainDevice.FinalizeMemorybankWrite();
            Assert.True(plainDone);

            int? writesAtDone = null;
            // Records the write count at the moment the done event fires, which shows that all
            // five writes come before completion.
            slcDevice.FinalizeMemorybankWriteDone += (s, e) => writesAtDone = slc.Writes.Count;
            slcDevice.FinalizeMemorybankWrite();
            WaitUntil(() => writesAtDone != null, "FinalizeMemorybankWriteDone");

            Assert.Equal(5, writesAtDone);
            Assert.All(slc.Writes, w => Assert.Equal(0xC802, w.Key));
            // The five payloads must arrive in this order, all to bank 0xC802.
            Assert.Equal(new[] { new byte[] { 0xB0 }, new byte[16], new byte[] { 0x0C }, new byte[] { 0xF4 }, new byte[] { 0x55 } },
                slc.Writes.Select(w => w.Value));
            // After the writes, offset 2 holds the last payload, and offsets 12 and 13 hold the
            // third and fourth.
            Assert.Equal(new byte[] { 0x55, 0x0C, 0xF4 }, new[] { slc.MemoryBanks[0xC802][2], slc.MemoryBanks[0xC802][12], slc.MemoryBanks[0xC802][13] });
            Assert.Empty(plain.Writes);
        }
    }
}
