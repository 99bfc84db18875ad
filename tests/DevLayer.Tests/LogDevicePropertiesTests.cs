/*
 * Checks that the log-device-properties activity logs six labelled lines for each physical device,
 * and that with IdentifyOnly the firmware revision and release level show the
 * communication-failure text instead of the values read from the device. Two simulated drivers are
 * catalogued and identified. The activity then runs once in each mode, and its logged messages are
 * compared with lines built from the same resource texts, in the layer's physical-device order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using ActivitiesInterface;
using ActivityContents;
using DevLayer.Activity;
using Xunit;

namespace DevLayer.Tests
{
    public class LogDevicePropertiesTests : IdentifiedDevicesBench
    {
        /// <summary>
        /// Loaded once from the device layer's own assembly, so the expected labels are the same
        /// resource texts the activity uses.
        /// </summary>
        private static readonly ResourceManager Texts = new ResourceManager("DevLayer.Strings", typeof(DeviceLayer).Assembly);

        [Fact]
        public void The_six_properties_of_every_device_are_logged_read_from_the_device_unless_identify_only()
        {
            Catalogue.Product(1, "Driver 40", "1.0").Product(2, "Driver 75", "2.1");
            // Driver 40 keeps the simulator's own firmware and hardware values, which the expected
            // lines below spell out; Driver 75 gets its values set explicitly.
            Driver("Driver 40", "1.0", null, 7);
            var second = Driver("Driver 75", "2.1", null, 3);
            second.FirmwareRevision = "5.0";
            second.FirmwareReleaseLevel = "B";
            second.HardwareVersion = "2.0";
            Identify();
            // Identification does not read the firmware revision and release level.
            var none = Texts.GetString("SYS_COMMUNICATION_WITH_ADDRESS_FAILED");
            // An empty resource would make each "none" line equal to its bare label, so the
            // identify-only check could not tell a missing value from an empty one.
            Assert.False(string.IsNullOrEmpty(none));
            // Keyed by display name so Expected can put the lines in the order the layer lists its
            // devices; identifiers end in the number given to each Driver call (7 and 3).
            var identified = new Dictionary<string, string[]>
            {
                ["Driver 40"] = Lines("0001-A2F3-0007", "1.0", "Driver 40", none, none, "HW 1.2"),
                ["Driver 75"] = Lines("0001-A2F3-0003", "2.1", "Driver 75", none, none, "HW 2.0")
            };
            var read = new Dictionary<string, string[]>
            {
                ["Driver 40"] = Lines("0001-A2F3-0007", "1.0", "Driver 40", "3.4", "R", "HW 1.2"),
                ["Driver 75"] = Lines("0001-A2F3-0003", "2.1", "Driver 75", "5.0", "B", "HW 2.0")
            };

            Assert.Equal(Expected(identified), Log(identifyOnly: true));
            Assert.Equal(Expected(read), Log(identifyOnly: false));
        }

        /// <summary>
        /// Runs the activity on a fresh log, requires it to end with success, and returns the
        /// messages in the order they were logged.
        /// </summary>
        private static List<string> Log(bool identifyOnly)
        {
            var log = new List<LoggableEventArgs>();
            var content = new LogDevicePropertiesActivityContent { IdentifyOnly = identifyOnly };
            Assert.IsType<SuccessPurpose>(Run(new LogDevicePropertiesActivity(content, false), log));
            return log.Select(e => e.Message).ToList();
        }

        private static List<string> Expected(Dictionary<string, string[]> linesByName)
        {
            // Follows GetPhysicalDevices' order, so the comparison also fixes the order in which
            // devices are logged; a display name missing from the dictionary throws
            // KeyNotFoundException.
            return DeviceLayer.GetInstance.GetPhysicalDevices().SelectMany(d => linesByName[d.DisplayName]).ToList();
        }

        /// <summary>
        /// Each line is the label followed directly by the value, with nothing between; the order
        /// of the six must match the order the activity logs them.
        /// </summary>
        private static string[] Lines(string identifier, string version, string name, string firmware, string releaseLevel, string hardware)
        {
            return new[]
            {
                Texts.GetString("DeviceIdentifier") + identifier,
                Texts.GetString("DeviceVersion") + version,
                Texts.GetString("DeviceName") + name,
                Texts.GetString("DeviceFirmwareVersion") + firmware,
                Texts.GetString("DeviceFirmwareReleaseLevel") + releaseLevel,
                Texts.GetString("DeviceHardwareVersion") + hardware
            };
        }
    }
}
