// Stand-in for the maker's Languages module: the translations and component texts that DevLayer
// asks for, as plain English texts of this replacement.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;

namespace Languages
{
    public static class Languages
    {
        /// <summary>
        /// Puts the error number of a component text in front of it, e.g. "E1002: No device found.";
        /// a text without a number stays as it is.
        /// </summary>
        public static string PrefixWithErrorNumber(string message)
        {
            var number = Resources.ComponentStrings.ErrorNumberOf(message);
            return number == null ? message : $"E{number}: {message}";
        }
    }

    public static class MISC
    {
        public static string NOT_IMPLEMENTED_YET => "Not implemented yet.";
    }

    public class TranslationSource
    {
        private static readonly Dictionary<string, string> _translations = new Dictionary<string, string>
        {
            { "StringDbConnectionError", "The connection to the catalogue failed." },
            { "StringDatabaseColumnHardcodeOsp", "OSP" },
            { "StringDatabaseColumnHardcodeUns", "UNS" },
            { "StringDatabaseColumnHardcodeEgis", "EGIS" },
            { "StringDatabaseColumnHardcodePwrm", "PWRM" }
        };

        public static TranslationSource Instance { get; } = new TranslationSource();

        /// <summary>
        /// The translation of a key; the key itself when there is none.
        /// </summary>
        public string GetTranslation(string key)
        {
            return _translations.TryGetValue(key, out var translation) ? translation : key;
        }
    }
}

namespace Languages.Resources
{
    /// <summary>
    /// A resource manager over a fixed table of texts, the same for every culture.
    /// </summary>
    internal class TableResourceManager : ResourceManager
    {
        private readonly Dictionary<string, string> _texts;

        internal TableResourceManager(Dictionary<string, string> texts)
        {
            _texts = texts;
        }

        public override string GetString(string name)
        {
            return GetString(name, null);
        }

        /// <summary>
        /// The culture argument is ignored here, so every culture gets the same text from the
        /// table. The GetString of the .NET ResourceManager instead looks for the resource in that
        /// culture's resource set and falls back through the parent cultures to the neutral
        /// resources.
        /// </summary>
        public override string GetString(string name, CultureInfo culture)
        {
            return _texts.TryGetValue(name, out var text) ? text : null;
        }
    }

    public class ComponentStrings
    {
        /// <summary>
        /// The error texts with their numbers.
        /// </summary>
        private static readonly Dictionary<string, int> _errorNumbers = new Dictionary<string, int>
        {
            { "DeviceLayer_Activity_CheckIfDevicePresentActivity_NoDeviceFound", 1001 },
            { "DeviceLayer_Activity_FinalizeCommunicationActivity_Failed", 1002 },
            { "DeviceLayer_Activity_IdentifyDeviceActivity_NoDeviceFound", 1003 },
            { "DeviceLayer_Activity_InitializeCommunicationActivity_Failure", 1004 },
            { "DeviceLayer_Activity_ResetShortAddressActivity_ResetFailure", 1005 },
            { "IdenticalDeviceComparison_Activity_DevicesNotTheSame", 1006 }
        };

        private static readonly Dictionary<string, string> _texts = new Dictionary<string, string>
        {
            { "DeviceLayer_Activity_CheckIfDevicePresentActivity_NoDeviceFound", "No device answers." },
            { "DeviceLayer_Activity_FinalizeCommunicationActivity_Failed", "Closing the communication failed." },
            { "DeviceLayer_Activity_IdenticalDeviceComparisonActivity_CompareDevicesFailed", "The devices differ." },
            { "DeviceLayer_Activity_IdentifyDeviceActivity_NoDeviceFound", "No device found." },
            { "DeviceLayer_Activity_InitializeCommunicationActivity_Failure", "Opening the communication failed." },
            { "DeviceLayer_Activity_ResetShortAddressActivity_ResetFailure", "Resetting the short address failed." },
            { "DevLayer_Activity_SetAccessLevelActivity_SystemOwner", "SystemOwner" },
            { "DeviceLayer_Activity_InitializeCommunicationActivity_ReadMemoryBankFailedNonTranslated", "Reading a memory bank failed." },
            { "ES_AddressingDevicesPresent", "{0} device(s) present." },
            { "ES_AddressingDeviceInfo", "Address {0}: {1}" },
            { "ES_DatabaseCorrupted", "The catalogue is corrupted." },
            { "ES_DeviceNotSupportedV2", "{0} version {1} is not supported." },
            { "ES_DeviceNotSupported", "The device is not supported." },
            { "ES_IdentifyDeviceNoDevicesFound", "No devices found." },
            { "ES_IdentifyDeviceManyDevicesFound", "More than one device found." },
            { "ES_WarningIgnored", "The warning was not accepted." },
            { "WARN_2", "The communication could not be opened." },
            { "IdenticalDeviceComparison_Activity_DevicesNotTheSame", "The devices are not the same." },
            { "NFC_InitializationFailed", "The NFC communication could not be opened: " },
            { "NFC_BankWriteProtectedException", "A memory bank is write-protected." }
        };

        public static ResourceManager ResourceManager { get; } = new TableResourceManager(_texts);

        public static string DeviceLayer_Activity_CheckIfDevicePresentActivity_NoDeviceFound => Text();

        public static string DeviceLayer_Activity_FinalizeCommunicationActivity_Failed => Text();

        public static string DeviceLayer_Activity_IdenticalDeviceComparisonActivity_CompareDevicesFailed => Text();

        public static string DeviceLayer_Activity_IdentifyDeviceActivity_NoDeviceFound => Text();

        public static string DeviceLayer_Activity_InitializeCommunicationActivity_Failure => Text();

        public static string DeviceLayer_Activity_ResetShortAddressActivity_ResetFailure => Text();

        public static string DevLayer_Activity_SetAccessLevelActivity_SystemOwner => Text();

        public static string DeviceLayer_Activity_InitializeCommunicationActivity_ReadMemoryBankFailedNonTranslated => Text();

        public static string ES_AddressingDevicesPresent => Text();

        public static string ES_AddressingDeviceInfo => Text();

        internal static string Text([System.Runtime.CompilerServices.CallerMemberName] string key = null)
        {
            return ResourceManager.GetString(key);
        }

        internal static int? ErrorNumberOf(string text)
        {
            var key = _texts.FirstOrDefault(entry => entry.Value == text).Key;
            return key != null && _errorNumbers.TryGetValue(key, out var number) ? number : (int?)null;
        }
    }

    public class Strings
    {
        public static string NFC_InitializationFailed => ComponentStrings.Text();

        public static string NFC_BankWriteProtectedException => ComponentStrings.Text();
    }

    public class WorkflowStrings
    {
        public static string IdenticalDeviceComparison_Activity_DevicesNotTheSame => ComponentStrings.Text();
    }
}
