/*
 * Tests that the values named in a product's diagnostics file are read from the device's memory
 * bank through the field layout, and that a product without such a file yields an empty structure.
 * GetDiagnosticsStructure returns the entries, LoadDiagnosticsValues fills their Data in place,
 * and DiagnosticsReadDone fires once per value.
 */
using System.Collections.Generic;
using System.Linq;
using CommLayerInterface;
using Xunit;

namespace DevLayer.Tests
{
    public class DiagnosticsTests : IdentifiedDevicesBench
    {
        /// <summary>
        /// Bank 1 ("MB1") is laid out as OperatingTime in bytes 0 to 3 and StartCount in bytes 4
        /// and 5.
        /// </summary>
        private const string Layout =
            "<MemoryMap><DataContainer Name=\"MB1\" Number=\"1\">" +
            "<Field Name=\"OperatingTime\" Address=\"0\" Size=\"4\" />" +
            "<Field Name=\"StartCount\" Address=\"4\" Size=\"2\" />" +
            "</DataContainer></MemoryMap>";

        private const string DiagnosticsFile =
            "<Diagnostics>" +
            "<Value Name=\"Operating hours\" DataContainer=\"MB1\" Field=\"OperatingTime\" />" +
            "<Value Name=\"Starts\" DataContainer=\"MB1\" Field=\"StartCount\" />" +
            "</Diagnostics>";

        [Fact]
        public void Diagnostics_values_are_read_from_the_device_and_a_product_without_file_has_none()
        {
            Catalogue.Product(1, "Driver 40", "1.0", layout: Layout, diagnostics: DiagnosticsFile)
                .Product(2, "Driver 75", "2.1", layout: Layout);
            // The device without diagnostics comes first on the bus, so a read that missed the
            // device's address would answer with its bytes.
            Driver("Driver 75", "2.1", null, 3).MemoryBanks[1] = new byte[] { 9, 9, 9, 9, 9, 9 };
            Driver("Driver 40", "1.0", null, 7).MemoryBanks[1] = new byte[] { 1, 2, 3, 4, 5, 6 };
            Identify();
            var device = Loaded("Driver 40");
            DeviceLayer.GetInstance.SetSelectedDevice(device.Node);

            var structure = device.GetDiagnosticsStructure();

            Assert.Equal(new[] { "Operating hours", "Starts" }, structure.Select(v => v.Name));
            var reads = new List<DataChangedEventArgs>();
            // The list is locked because handlers add to it while WaitUntil polls its count.
            device.DiagnosticsReadDone += (s, e) => { lock (reads) reads.Add(e); };
            device.LoadDiagnosticsValues(structure);
            WaitUntil(() => reads.Count == 2, "DiagnosticsReadDone for both values");
            // From the bank {1, 2, 3, 4, 5, 6}, bytes 0 to 3 give {1, 2, 3, 4} and bytes 4 to 5
            // give {5, 6}. No 9 may appear, which would come from the other device.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, structure[0].Data);
            Assert.Equal(new byte[] { 5, 6 }, structure[1].Data);
            Assert.Equal(new[] { structure[0].Data, structure[1].Data }, reads.Select(e => e.Message.Data));

            Assert.Empty(Loaded("Driver 75").GetDiagnosticsStructure());
        }
    }
}
