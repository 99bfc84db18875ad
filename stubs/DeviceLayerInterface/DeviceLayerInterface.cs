// Stand-in for the maker's DeviceLayerInterface module: the device and device layer interfaces
// that DevLayer implements, the properties a device gets from the catalogue, the feature sets that
// key the catalogue's feature parameters, and the event data of the device layer.
using System;
using System.Collections.Generic;
using NetworkLayout;

namespace DeviceLayerInterface
{
    public interface IDevice : ICloneable, IDisposable
    {
        event EventHandler DeviceInitializedEvent;

        event EventHandler FinalizeMemorybankWriteDone;

        NetworkNode Node { get; }

        string DisplayName { get; }

        string Version { get; }

        string MbContent { get; }

        IDeviceProperties DeviceProperties { get; }

        int ProgressEndValue { get; }

        void LoadDeviceValues(bool isAborted);

        void AbortLoadDevices();

        void SetAccessLevelsInAccessControl();

        void SetDeviceNode(DeviceNode node);

        bool FinalizeMemorybankWriteRequired();

        void FinalizeMemorybankWrite();
    }

    public interface IDeviceLayer
    {
        event EventHandler DevicesLoaded;

        List<IDevice> GetPhysicalDevices();

        void ClearDevices();

        void LoadDevices(NetworkNode rootNode, ApplicationProfile applicationType);
    }

    public interface IDeviceProperties
    {
        bool AccessLevelRequired { get; }

        bool SupportsWriteProtectionError { get; }

        StoreSubmbToNvram? StoreSubmbToNvram { get; }
    }

    public interface IFeatureSettings
    {
        string FeatureId { get; }

        int? FeatureIdExtension { get; }
    }

    public interface IMemoryBankLoader
    {
        void LoadDefaultMb0();

        void LoadMbFileAsPreferred(string fileContent, bool isEncrypted, MbFileSource source, bool fireEvents);

        bool DataContainerRead(NetworkNode node, string dc, string fieldName,
            EventHandler<CommLayerInterface.DataChangedEventArgs> handler = null,
            EventHandler<CommLayerInterface.TransactionIdAssignedEventArgs> transactionAssignedEventHandler = null);
    }

    public class DeviceProperties : IDeviceProperties
    {
        public bool AccessLevelRequired { get; set; }
        public bool SupportsWriteProtectionError { get; set; }
        public StoreSubmbToNvram? StoreSubmbToNvram { get; set; }
        public bool IsHidDevice { get; set; }
        public bool IsControlDevice { get; set; }
        public bool IsLedDevice { get; set; }
        public bool IsLegacyOutdoor { get; set; }
        public bool SupportsZentevikTraceability { get; set; }
        public bool SupportsOemReadoutProtection { get; set; }
        public bool FirmwareUpdateUsingUuFileEnabled { get; set; }
        public int MinimumDimLevel { get; set; }
        public int AloValueMin { get; set; }
        public int AloValueMax { get; set; }
        public int AocMinCurrent { get; set; }
        public int AocMaxCurrent { get; set; }
        public AocEnablingMode AocEnablingMode { get; set; }
        public AocDefaultMode AocDefaultMode { get; set; }
        public int AocPwmNumberOfPoints { get; set; }
        public int AocPwmCurrentPoint1 { get; set; }
        public int AocPwmPulseWidthPoint1 { get; set; }
        public int AocPwmCurrentPoint2 { get; set; }
        public int AocPwmPulseWidthPoint2 { get; set; }
        public int AocPwmCurrentPoint3 { get; set; }
        public int AocPwmPulseWidthPoint3 { get; set; }
        public int AocPwmCurrentPoint4 { get; set; }
        public int AocPwmPulseWidthPoint4 { get; set; }
        public int MultiChannelMaxNumberOfChannels { get; set; }
        public int MultiChannelAocMinCurrentSum { get; set; }
        public int MultiChannelAocMaxCurrentSum { get; set; }
        public int MultiChannelAocMinCurrentChannel1 { get; set; }
        public int MultiChannelAocMaxCurrentChannel1 { get; set; }
        public int MultiChannelAocMinCurrentChannel2 { get; set; }
        public int MultiChannelAocMaxCurrentChannel2 { get; set; }
        public int MultiChannelAocMinCurrentChannel3 { get; set; }
        public int MultiChannelAocMaxCurrentChannel3 { get; set; }
        public int MultiChannelAocMinCurrentChannel4 { get; set; }
        public int MultiChannelAocMaxCurrentChannel4 { get; set; }
        public int MultiChannelAocMinCurrentChannel5 { get; set; }
        public int MultiChannelAocMaxCurrentChannel5 { get; set; }
        public int MultiChannelAocMinCurrentChannel6 { get; set; }
        public int MultiChannelAocMaxCurrentChannel6 { get; set; }
        public CctMode CctMode { get; set; }
        public int CctTotalList { get; set; }
        public int CctValue1 { get; set; }
        public int CctValue2 { get; set; }
        public int CctValue3 { get; set; }
        public int CctValue4 { get; set; }
        public int CctValue5 { get; set; }
        public int CctValue6 { get; set; }
        public int CctValue7 { get; set; }
        public int CctValue8 { get; set; }
        public int CctValue9 { get; set; }
        public int CctValue10 { get; set; }
        public int BurninHoursClipInterval { get; set; }
        public int MaxPowerLevel { get; set; }
        public List<string> AvailableInterfaces { get; set; }
        public DynadimTimeBased ShowTimeBased { get; set; }
        public bool ShowOverride { get; set; }
        public bool ShowFadeTime { get; set; }
        public int DynadimMaxNumberOfScenes { get; set; }
        public bool ClipToMinDimLevel { get; set; }
        public int NtcResistance { get; set; }
        public int NtcBeta { get; set; }
        public byte NrOfDmxPersonalities { get; set; }
        public bool HideEnable { get; set; }
        public bool DtlHideShutdown { get; set; }
        public bool DtlHideStopDim { get; set; }
        public int MaxStartDim { get; set; }
        public int MaxStopDim { get; set; }
        public int MaxShutDown { get; set; }
        public bool EmergencyAllowDimmingAvailable { get; set; }
        public int EmergencyMin { get; set; }
        public int EmergencyMax { get; set; }
        public EmergencyLevelUnit EmergencyLevelUnit { get; set; }
        public bool AutoResetEnergyConsumedEnabled { get; set; }
        public bool LineSwitchHasEnabled { get; set; }
        public bool LineSwitchShowNote2 { get; set; }
        public int LineSwitchNote1HighVoltageMaxValue { get; set; }
        public bool LineSwitchShowFadeOptions { get; set; }
        public bool LineSwitchHasLevelTwo { get; set; }
        public List<byte> LptTestIdMask { get; set; }
        public int MinLumen { get; set; }
        public int MaxLumen { get; set; }
        public int StepSize { get; set; }
        public int MinDimLvl1To10VMin { get; set; }
        public int MinDimLvl1To10VMax { get; set; }
        public bool MinDimLvl1To10VHasEnabled { get; set; }
        public bool MinDimLvl1To10VCurveSelection { get; set; }
        public bool MinDimLvl1To10VCurvedSelectable { get; set; }
        public bool MinDimLvl1To8VLinearSelectable { get; set; }
        public bool MinDimLvl1To8VLogSelectable { get; set; }
        public bool MinDimLvl1To9VLinearSelectable { get; set; }
        public bool MinDimLvl1To9VReversedLinearSelectable { get; set; }
        public bool MinDimLvl0To5VReversedLinearSelectable { get; set; }
        public bool HasDimToOff { get; set; }
        public bool ShutdownTemperatureMtpConfigurable { get; set; }
        public int DimStartStopDelta { get; set; }
        public bool HasLedLightEngines { get; set; }
        public bool Ntc1Selectable { get; set; }
        public bool Ntc2Selectable { get; set; }
        public bool Ntc3Selectable { get; set; }
        public bool Ntc4Selectable { get; set; }
        public bool Ntc5Selectable { get; set; }
        public bool MtpEnabled { get; set; }
        public int LedSetMinResistorValue { get; set; }
        public int LedSetMaxResistorValue { get; set; }
        public bool ShowNtcOnLedSetWarningOnAocTab { get; set; }
        public bool ShowAocWarningOnNtcOnLedSetTab { get; set; }
        public int SelfContainedEmergencyBatteryType { get; set; }
        public bool SelfContainedEmergencyBatteryTypeConfigurable { get; set; }
        public int SrbMaxPowerLimit { get; set; }
        public bool HasSrPsuCurrentSelect { get; set; }
        public bool HasSrPsuAutoDisable { get; set; }
        public bool HasSrPsuHeartBeat { get; set; }
        public bool HasSrPsuLastGasp { get; set; }
        public bool SrPsuEnabled { get; set; }
        public bool SrPsuCurrentSelect { get; set; }
        public bool SrPsuAutoDisable { get; set; }
        public bool SrPsuHBEnable { get; set; }
        public bool SrPsuLastGaspEnable { get; set; }
        public int MinimumAstValue { get; set; }
        public int MaximumAstValue { get; set; }
        public int BiMinDimLevel { get; set; }
        public int BiMaxDimLevel { get; set; }
        public int TriLine1MinDimLevel { get; set; }
        public int TriLine1MaxDimLevel { get; set; }
        public int TriLine2MinDimLevel { get; set; }
        public int TriLine2MaxDimLevel { get; set; }
        public bool StepDimmingHasEnabled { get; set; }
        public ushort CctMinimumAoc { get; set; }
        public ushort CctMaximumAoc { get; set; }
        public byte CctLightOutputControlOptions { get; set; }
        public ushort PowerOnTc { get; set; }
        public ushort CoolAoc { get; set; }
        public ushort WarmAoc { get; set; }
        public ushort SystemFailureTc { get; set; }
        public ushort CoolX { get; set; }
        public ushort CoolY { get; set; }
        public int TcPhysicalCoolest { get; set; }
        public int CoolRatedLm { get; set; }
        public int CoolRatedCurrent { get; set; }
        public ushort WarmX { get; set; }
        public ushort WarmY { get; set; }
        public int TcPhysicalWarmest { get; set; }
        public int WarmRatedLm { get; set; }
        public int WarmRatedCurrent { get; set; }
    }

    public static class FeatureSet
    {
        public static class Alo
        {
            public static string FeatureId { get; } = "Alo";
        }

        public static class Aoc
        {
            public static string FeatureId { get; } = "Aoc";
        }

        public static class AocMultiChannel
        {
            public static string FeatureId { get; } = "AocMultiChannel";
        }

        public static class Cct
        {
            public static string FeatureId { get; } = "Cct";
        }

        public static class Clo
        {
            public static string FeatureId { get; } = "Clo";
        }

        public static class ControlsInterfaceSelection
        {
            public static string FeatureId { get; } = "ControlsInterfaceSelection";
        }

        public static class Dali102
        {
            public static string FeatureId { get; } = "Dali102";
        }

        public static class DiagnosticsLed
        {
            public static string FeatureId { get; } = "DiagnosticsLed";
        }

        public static class DriverAddressing
        {
            public static string FeatureId { get; } = "DriverAddressing";
        }

        public static class DriverTemperatureProtection
        {
            public static string FeatureId { get; } = "DriverTemperatureProtection";
        }

        public static class Dynadim
        {
            public static string FeatureId { get; } = "Dynadim";
        }

        public static class DynadimLed
        {
            public static string FeatureId { get; } = "DynadimLed";
        }

        public static class Emergency
        {
            public static string FeatureId { get; } = "Emergency";
        }

        public static class EnergyMeter
        {
            public static string FeatureId { get; } = "EnergyMeter";
        }

        public static class LineSwitch
        {
            public static string FeatureId { get; } = "LineSwitch";
        }

        public static class Lpt
        {
            public static string FeatureId { get; } = "Lpt";
        }

        public static class LumenSelection
        {
            public static string FeatureId { get; } = "LumenSelection";
        }

        public static class MinDimLevelOneToTenVolt
        {
            public static string FeatureId { get; } = "MinDimLevelOneToTenVolt";
        }

        public static class MtpIndoor
        {
            public static string FeatureId { get; } = "MtpIndoor";
        }

        public static class MtpOutdoor
        {
            public static string FeatureId { get; } = "MtpOutdoor";
        }

        public static class NtcOnLedSet
        {
            public static string FeatureId { get; } = "NtcOnLedSet";
        }

        public static class SelfContainedEmergency
        {
            public static string FeatureId { get; } = "SelfContainedEmergency";
        }

        public static class SrBridgeLoadSpecification
        {
            public static string FeatureId { get; } = "SrBridgeLoadSpecification";
        }

        public static class SrPowerSupply
        {
            public static string FeatureId { get; } = "SrPowerSupply";
        }

        public static class StartUpFadeTime
        {
            public static string FeatureId { get; } = "StartUpFadeTime";
        }

        public static class StepDimming
        {
            public static string FeatureId { get; } = "StepDimming";
        }

        public static class TunableWhite
        {
            public static string FeatureId { get; } = "TunableWhite";
        }
    }

    public enum ApplicationProfile
    {
        Expert,
        Engineering
    }

    public enum DeviceInitStatus
    {
        None,
        Identified
    }

    public enum DeviceState
    {
        Ok,
        NoDriver
    }

    public enum StoreSubmbToNvram
    {
        No,
        DaliDevice,
        SlcDevice
    }

    public enum MbFileSource
    {
        WmDefault,
        DeviceLayer
    }

    public enum MemoryLayoutSwitch
    {
        Preferred,
        Custom
    }

    public enum AocEnablingMode
    {
    }

    public enum AocDefaultMode
    {
    }

    public enum CctMode
    {
    }

    public enum DynadimTimeBased
    {
    }

    public enum EmergencyLevelUnit
    {
    }

    public class AddressSetEventArgs : EventArgs
    {
        public NetworkNode NetworkNode { get; set; }
    }

    public class DeviceEventArgs : EventArgs
    {
        public IDevice PreviousDevice { get; set; }

        public ProtocolType CommType { get; set; }
    }

    public class VirtualDeviceEventArgs : EventArgs
    {
        public IDevice VirtualDevice { get; set; }
    }
}
