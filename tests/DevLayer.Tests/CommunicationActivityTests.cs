/*
 * Checks the activities that open and close communication with a device, over DALI and over NFC. A
 * simulated driver's flags decide each outcome: Opens, HoldsOpening, ReportsWarning,
 * WriteProtectedBanks and RefusedWrites. RunHeld holds the bus's answers while an activity starts.
 * Each test reuses one content across runs, so later asserts also show which fields a failing run
 * leaves unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using ActivitiesInterface;
using ActivityContents;
using CommLayerInterface;
using DaliBus;
using DevLayer.Activity;
using NetworkLayout;
using Xunit;

namespace DevLayer.Tests
{
    public class CommunicationActivityTests : Bench
    {
        /// <summary>
        /// Runs the activity while the bus holds its answers, so that the activity has subscribed
        /// before the opening is answered; whileHeld runs before the answers flow again.
        /// </summary>
        private static Purpose RunHeld(ActivitiesInterface.Activity activity, List<LoggableEventArgs> log = null,
            System.Action whileHeld = null)
        {
            Purpose purpose = null;
            activity.Completed += (s, p) => purpose = purpose ?? p;
            if (log != null) activity.Logged += (s, e) => { lock (log) log.Add(e); };
            activity.Reset();
            // Set before Run, so no answer can reach the activity before it has subscribed.
            SimulatedBus.HoldAnswers = true;
            activity.Run();
            whileHeld?.Invoke();
            // Released only after whileHeld, so a call made there, such as an abort, comes while
            // the opening is still unanswered.
            SimulatedBus.HoldAnswers = false;
            WaitUntil(() => purpose != null, activity.GetType().Name + " to end");
            return purpose;
        }

        private SimulatedDevice Openable(string parameter = null)
        {
            Catalogue.Product(1, "Driver 40", "1.0");
            // Stored as product 1's StoreSubmbToNvram device parameter.
            if (parameter != null) Catalogue.DeviceParameter(1, "StoreSubmbToNvram", parameter);
            // Short address 0; InitializationRequired makes the initialize activity open the
            // device.
            var simulated = Driver("Driver 40", "1.0", 0);
            simulated.InitializationRequired = true;
            return simulated;
        }

        private SimulatedDevice OnNfc()
        {
            // The bus switches to NFC; the driver's own Bus setting and its null short address
            // match it, so Load gives the node no address.
            SimulatedBus.CommType = CommType.Nfc;
            var simulated = Openable();
            simulated.Bus = CommType.Nfc;
            simulated.ShortAddress = null;
            return simulated;
        }

        [Fact]
        public void Initializing_succeeds_fails_or_is_cancelled_as_the_opening_ends()
        {
            var simulated = Openable();
            var device = Load(simulated);
            var content = new InitializeFinalizeCommunicationActivityContent();

            // Opening answered: success, the device left open and the step recorded.
            Assert.IsType<SuccessPurpose>(RunHeld(new InitializeCommunicationActivity(content, false)));
            Assert.True(simulated.IsOpen);
            Assert.Equal("InitializeCommunication", content.CurrentStep);

            simulated.IsOpen = false;
            // Closed and refusing to open: the run fails with a single warning in the log.
            simulated.Opens = false;
            var log = new List<LoggableEventArgs>();
            Assert.IsType<FailurePurpose>(RunHeld(new InitializeCommunicationActivity(content, false), log));
            Assert.Equal(ExitCode.CommunicationInitializationFailed, content.LastExitCode);
            Assert.Equal("InitializeCommunication", content.StepAndGuiMessage.Item1);
            Assert.Equal(LoggableEventArgs.Levels.Warning, Assert.Single(log).Level);

            simulated.Opens = true;
            // HoldsOpening keeps the opening unanswered; AbortInitialization, called while answers
            // are held, ends the run in CancelPurpose with the device still closed.
            simulated.HoldsOpening = true;
            Assert.IsType<CancelPurpose>(RunHeld(new InitializeCommunicationActivity(content, false), whileHeld: device.AbortInitialization));
            Assert.False(simulated.IsOpen);

            // A device that needs no opening is not opened.
            simulated.InitializationRequired = false;
            Assert.IsType<SuccessPurpose>(RunHeld(new InitializeCommunicationActivity(content, false)));
            Assert.False(simulated.IsOpen);
        }

        [Fact]
        public void Finalizing_stores_to_nvram_before_closing_and_counts_the_device()
        {
            var simulated = Openable("DaliDevice");
            // A five-byte bank 0x5600 for the store, and a device that starts open.
            simulated.MemoryBanks[0x5600] = new byte[5];
            simulated.IsOpen = true;
            var device = Load(simulated);
            device.ProgressEndValue = 3;
            var content = new InitializeFinalizeCommunicationActivityContent { WriteDevice = device, BatchProgress = 1 };
            bool? openAtStore = null;
            // Records whether the device was still open when the store finished.
            device.FinalizeMemorybankWriteDone += (s, e) => openAtStore = simulated.IsOpen;

            Assert.IsType<SuccessPurpose>(RunHeld(new FinalizeCommunicationActivity(content, false)));

            // Open at the store and closed afterwards: the store comes before the closing.
            Assert.Equal(true, openAtStore);
            Assert.False(simulated.IsOpen);
            // Expected trace: three single-byte writes to bank 0x5600, 0xB0, 0x01 and 0x55 in that
            // order, leaving the bank as {0, 0, 0x55, 0, 0x01}.
            Assert.All(simulated.Writes, w => Assert.Equal(0x5600, w.Key));
            Assert.Equal(new byte[] { 0xB0, 0x01, 0x55 }, simulated.Writes.Select(w => w.Value.Single()));
            Assert.Equal(new byte[] { 0, 0, 0x55, 0, 0x01 }, simulated.MemoryBanks[0x5600]);
            Assert.Equal(new[] { simulated.DeviceIdentifier }, content.UniqueDeviceIds);
            // 4 matches the starting BatchProgress of 1 plus the device's ProgressEndValue of 3.
            Assert.Equal(4, content.BatchProgress);
            Assert.Equal("Finalizing", content.CurrentStep);

            // With a warning and no WriteDevice the run fails, and BatchProgress and
            // UniqueDeviceIds keep the first run's values.
            simulated.ReportsWarning = true;
            content.WriteDevice = null;
            Assert.IsType<FailurePurpose>(RunHeld(new FinalizeCommunicationActivity(content, false)));
            Assert.Equal(ExitCode.CommunicationFinalizationFailed, content.LastExitCode);
            Assert.Equal(4, content.BatchProgress);
            Assert.Single(content.UniqueDeviceIds);
        }

        [Fact]
        public void Nfc_write_protected_banks_are_recorded_on_opening_and_fail_the_closing()
        {
            var simulated = OnNfc();
            // Banks 3 and 4 of the NFC device are write protected.
            simulated.WriteProtectedBanks.AddRange(new ushort[] { 3, 4 });
            var device = Load(simulated, ProtocolType.Osp);
            var content = new InitializeFinalizeCommunicationActivityContent { CommunicationType = CommType.Nfc, WriteDevice = device };

            Assert.IsType<SuccessPurpose>(RunHeld(new InitializeNfcCommunicationActivity(content, false)));
            // With a WriteDevice, opening records both banks.
            Assert.Equal(new ushort[] { 3, 4 }, content.InvalidDirtyBitsMemoryBanks);

            // Reading only: no bank is in the way, and the earlier record is cleared.
            content.WriteDevice = null;
            Assert.IsType<SuccessPurpose>(RunHeld(new InitializeNfcCommunicationActivity(content, false)));
            Assert.Empty(content.InvalidDirtyBitsMemoryBanks);

            // A device that refuses to open fails the NFC initialize as well.
            simulated.Opens = false;
            Assert.IsType<FailurePurpose>(RunHeld(new InitializeNfcCommunicationActivity(content, false)));
            Assert.Equal(ExitCode.CommunicationInitializationFailed, content.LastExitCode);

            content.WriteDevice = device;
            // A refused write to bank 3 on closing gives failure, one error log entry and no
            // device counted.
            simulated.RefusedWrites.Add(3);
            var log = new List<LoggableEventArgs>();
            Assert.IsType<FailurePurpose>(RunHeld(new FinalizeNfcCommunicationActivity(content, false), log));
            Assert.Equal(ExitCode.CommunicationFinalizationFailed, content.LastExitCode);
            Assert.Equal("FinalizeCommunication", content.StepAndGuiMessage.Item1);
            Assert.Equal(LoggableEventArgs.Levels.Error, Assert.Single(log).Level);
            Assert.Empty(content.UniqueDeviceIds);
        }

        [Fact]
        public void A_warning_on_closing_fails_the_nfc_finalizing_but_passes_the_basic_read_one()
        {
            var simulated = OnNfc();
            simulated.ReportsWarning = true;
            var device = Load(simulated, ProtocolType.Osp);
            device.ProgressEndValue = 2;
            var content = new InitializeFinalizeCommunicationActivityContent { CommunicationType = CommType.Nfc, WriteDevice = device };

            // ReportsWarning fails the full NFC finalize.
            Assert.IsType<FailurePurpose>(RunHeld(new FinalizeNfcCommunicationActivity(content, false)));
            Assert.Equal(ExitCode.CommunicationFinalizationFailed, content.LastExitCode);

            // Reset to Success, so the next assert shows that the basic read finalize sets no
            // failure code.
            content.LastExitCode = ExitCode.Success;
            Assert.IsType<SuccessPurpose>(RunHeld(new BasicReadFinalizeNfcCommunicationActivity(content, false)));
            Assert.Equal(ExitCode.Success, content.LastExitCode);
            Assert.Equal(new[] { simulated.DeviceIdentifier }, content.UniqueDeviceIds);
            // BatchProgress ends at 2, the device's ProgressEndValue.
            Assert.Equal(2, content.BatchProgress);
        }
    }
}
