/*
 * Copies configuration values, held as text in nested string dictionaries, onto a DeviceProperties
 * object. The overload that takes features runs a fixed sequence of per-feature extractors. Each
 * extractor looks up its feature id in the outer dictionary and returns early when that id is
 * absent; otherwise it parses only the keys that are present, so a missing key leaves its property
 * as it was. The second overload reads two flat device-level keys. A parse failure throws and
 * stops the sequence part-way, and extractors that write the same property depend on call order,
 * with the later one winning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceLayerInterface;
using Utility;

/// <summary>
/// Holds no mutable state. Its only static field is the battery-type table, filled once when the
/// type is initialized, and every method writes only to the DeviceProperties instance it is given.
/// </summary>
internal static class DeviceFeatureMapper
{
     #region constants

     /// <summary>
     /// Several groups below reuse the same key text, such as Min, Max and HasEnabled. They do not
     /// clash because each group is only ever looked up inside its own feature's parameter
     /// dictionary.
     /// </summary>
     private const string ALO_MIN = "Min";
     private const string ALO_MAX = "Max";

     private const string AOC_MIN = "Min";
     private const string AOC_MAX = "Max";
     private const string AOC_ENABLING_MODE = "EnablingMode";
     private const string AOC_DEFAULT_MODE = "DefaultMode";

     /// <summary>
     /// The clip interval is parsed as an int and then checked against zero, which makes extraction
     /// throw; the maximum power level is not range-checked.
     /// </summary>
     private const string CLO_CLIP_INTERVAL = "BurningHoursClipInterval";
     private const string CLO_MAX_POWER_LEVEL = "MaxPowerLevel";

     /// <summary>
     /// Both dimmer extractors read these keys. Only ExtractDynadimFeatures reads the
     /// clip-to-min-dim-level key.
     /// </summary>
     private const string DYNADIMMER_CLIP_TO_MIN_DIM_LEVEL = "ClipToMinDimLevel";
     private const string DYNADIMMER_SHOW_TIME_BASED = "ShowTimeBased";
     private const string DYNADIMMER_SHOW_OVERRIDE = "ShowOverride";
     private const string DYNADIMMER_SHOW_FADETIME = "ShowFadeTime";
     private const string DYNADIMMER_MAX_NUMBER_OF_SCENES = "MaxNumberOfScenes";

     /// <summary>
     /// Min and Max are parsed as ints. Every other key in this group is parsed with bool.Parse, so
     /// each value must be the text True or False, in any letter case.
     /// </summary>
     private const string MIN_DIM_LEVEL_1_TO_10_V_MIN = "Min";
     private const string MIN_DIM_LEVEL_1_TO_10_V_MAX = "Max";
     private const string MIN_DIM_LEVEL_1_TO_10_V_HAS_ENABLED = "HasEnabled";
     private const string MIN_DIM_LEVEL_1_TO_10_V_CURVE_SELECTION = "HasCurveSelection";
     private const string MIN_DIM_LEVEL_1_TO_10_V_CURVED_SELECTABLE = "OneToTenVoltCurvedSelectable";
     private const string MIN_DIM_LEVEL_1_TO_8_V_LINEAR_SELECTABLE = "OneToEightVoltLinearSelectable";
     private const string MIN_DIM_LEVEL_1_TO_8_V_LOG_SELECTABLE = "OneToEightVoltLogSelectable";
     private const string MIN_DIM_LEVEL_1_TO_9_V_LINEAR_SELECTABLE = "OneToNineVoltLinearSelectable";
     private const string MIN_DIM_LEVEL_1_TO_9_V_REVERSED_LINEAR_SELECTABLE = "OneToNineVoltReversedLinearSelectable";
     private const string MIN_DIM_LEVEL_0_TO_5_V_REVERSED_LINEAR_SELECTABLE = "ZeroToFiveVoltReversedLinearSelectable";
     private const string MIN_DIM_LEVEL_1_TO_10_V_HAS_DIM_TO_OFF = "HasDimToOff";

     /// <summary>
     /// The indoor and outdoor extractors share MTP_HAS_LED_LIGHT_ENGINES and MTP_ENABLED. The
     /// shutdown, delta and NTC-list keys are only read for the indoor feature.
     /// </summary>
     private const string MTP_HAS_LED_LIGHT_ENGINES = "HasLedLightEngines";
     private const string MTP_INDOOR_SHUTDOWN_CONFIGURABLE = "ShutdownTemperatureMtpConfigurable";
     private const string MTP_INDOOR_DIM_START_STOP_DELTA = "DimStartStopDelta";
     private const string MTP_AVAILABLE_NTCS = "AvailableNtcs";
     private const string MTP_ENABLED = "MtpEnabled";

     /// <summary>
     /// Read from the start-up fade time feature into MinimumAstValue and MaximumAstValue.
     /// </summary>
     private const string AST_MIN = "Min";
     private const string AST_MAX = "Max";

     /// <summary>
     /// Every key in this group is parsed as a bool except the note-1 high-voltage maximum, which
     /// is parsed as an int.
     /// </summary>
     private const string LINESWITCH_HAS_ENABLED = "HasEnabled";
     private const string LINESWITCH_SHOW_NOTE_2 = "ShowNote2";
     private const string LINESWITCH_NOTE_1_HIGH_VOLTAGE_MAX_VALUE = "Note1HighVoltageMaxValue";
     private const string LINESWITCH_SHOW_FADE_OPTIONS = "ShowFadeOptions";
     private const string LINESWITCH_HAS_LEVEL_TWO = "HasLevelTwo";

     /// <summary>
     /// The level unit is parsed into the EmergencyLevelUnit enum by member name; the other keys
     /// become a bool and two ints.
     /// </summary>
     private const string EMERGENCY_ALLOW_DIMMING_AVAILABLE = "AllowDimmingAvailable";
     private const string EMERGENCY_MIN = "Min";
     private const string EMERGENCY_MAX = "Max";
     private const string EMERGENCY_LEVEL_UNIT = "LevelUnit";

     /// <summary>
     /// Flat device-level keys read by the second ApplyDeviceParameters overload. MIN_DIM_LEVEL is
     /// also looked up inside the Dali102 feature's parameters.
     /// </summary>
     private const string STORE_SUBMB_TO_NVRAM = "StoreSubmbToNvram";
     private const string MIN_DIM_LEVEL = "MinDimLevel";

     /// <summary>
     /// Read from the diagnostics LED feature into NtcResistance and NtcBeta as ints.
     /// </summary>
     private const string DIAGNOSTICSLED_NTCR = "NtcR";
     private const string DIAGNOSTICSLED_BETA = "NtcBeta";

     /// <summary>
     /// Lumen range and step are parsed independently, with no check that the step fits the range
     /// or is non-zero.
     /// </summary>
     private const string LUMEN_MIN = "MinLumen";
     private const string LUMEN_MAX = "MaxLumen";
     private const string LUMEN_STEPSIZE = "StepSize";

     private const string AVAILABLE_INTERFACES = "AvailableInterfaces";

     /// <summary>
     /// These CCT keys contain spaces and must match the stored parameter names exactly, spaces
     /// included. Items 1 to 10 are read independently of the total-count key.
     /// </summary>
     private const string CCT_MODE = "CctMode";
     private const string CCT_TOTAL_LIST = "Total Number of CCT List";
     private const string CCT_LIST_ITEM_1 = "CCT List Item 1 Value";
     private const string CCT_LIST_ITEM_2 = "CCT List Item 2 Value";
     private const string CCT_LIST_ITEM_3 = "CCT List Item 3 Value";
     private const string CCT_LIST_ITEM_4 = "CCT List Item 4 Value";
     private const string CCT_LIST_ITEM_5 = "CCT List Item 5 Value";
     private const string CCT_LIST_ITEM_6 = "CCT List Item 6 Value";
     private const string CCT_LIST_ITEM_7 = "CCT List Item 7 Value";
     private const string CCT_LIST_ITEM_8 = "CCT List Item 8 Value";
     private const string CCT_LIST_ITEM_9 = "CCT List Item 9 Value";
     private const string CCT_LIST_ITEM_10 = "CCT List Item 10 Value";

     /// <summary>
     /// Parsed with Convert.ToBoolean rather than bool.Parse.
     /// </summary>
     private const string ENERGY_METER_AUTO_RESET_ENERGY_CONSUMED_ENABLED = "AutoResetEnergyConsumedEnabled";

     /// <summary>
     /// Six dim-level bounds, two for the bi-level mode and two each for two tri-level lines, all
     /// parsed as ints. HasEnabled is the only bool in the group.
     /// </summary>
     private const string STEPDIMMING_BI_DIM_LEVEL_MIN = "BiMin";
     private const string STEPDIMMING_BI_DIM_LEVEL_MAX = "BiMax";
     private const string STEPDIMMING_TRILINE1_DIM_LEVEL_MIN = "TriLine1Min";
     private const string STEPDIMMING_TRILINE1_DIM_LEVEL_MAX = "TriLine1Max";
     private const string STEPDIMMING_TRILINE2_DIM_LEVEL_MIN = "TriLine2Min";
     private const string STEPDIMMING_TRILINE2_DIM_LEVEL_MAX = "TriLine2Max";
     private const string STEPDIMMING_HAS_ENABLED = "HasEnabled";

     /// <summary>
     /// Resistor limits are ints; the two warning switches are bools that decide on which tab a
     /// cross-warning is shown.
     /// </summary>
     private const string NTC_ON_LED_SET_MIN_RESISTOR = "MinResistor";
     private const string NTC_ON_LED_SET_MAX_RESISTOR = "MaxResistor";
     private const string NTC_ON_LED_SET_SHOW_LEDSET_WARNING_ON_AOC_TAB = "ShowLedSetWarningOnAocTab";
     private const string NTC_ON_LED_SET_SHOW_AOC_WARNING_ON_LEDSET_TAB = "ShowAocWarningOnLedSetTab";
     
     /// <summary>
     /// The three Hide keys are parsed with bool.Parse and the three Max keys with int.Parse.
     /// </summary>
     private const string DTP_HIDE_ENABLED = "HideEnabled";
     private const string DTP_HIDE_SHUTDOWN = "HideShutdown";
     private const string DTP_HIDE_STOP_DIM = "HideStopDim";
     private const string DTP_MAX_START_DIM = "MaxStartDim";
     private const string DTP_MAX_STOP_DIM = "MaxStopDim";
     private const string DTP_MAX_SHUTDOWN = "MaxShutdown";

     /// <summary>
     /// Read from the bridge load specification feature into SrbMaxPowerLimit.
     /// </summary>
     private const string SRB_MAX_POWER_LIMIT = "MaxPowerLimit";

     /// <summary>
     /// The channel count, the two sum limits and the six per-channel min/max pairs are all parsed
     /// independently. Nothing checks that the channel count matches the channel keys supplied, or
     /// that the per-channel values add up to the sum limits.
     /// </summary>
     private const string AOCMC_MAX_NUMBER_OF_CHANNELS = "MultiChannelMaxNumberOfChannels";
     private const string AOCMC_MIN_SUM_CHANNELS = "MultiChannelAocMinCurrentSum";
     private const string AOCMC_MAX_SUM_CHANNELS = "MultiChannelAocMaxCurrentSum";

     private const string AOCMC_MIN_CHANNEL1 = "MultiChannelAocMinCurrentChannel1";
     private const string AOCMC_MAX_CHANNEL1 = "MultiChannelAocMaxCurrentChannel1";
     private const string AOCMC_MIN_CHANNEL2 = "MultiChannelAocMinCurrentChannel2";
     private const string AOCMC_MAX_CHANNEL2 = "MultiChannelAocMaxCurrentChannel2";
     private const string AOCMC_MIN_CHANNEL3 = "MultiChannelAocMinCurrentChannel3";
     private const string AOCMC_MAX_CHANNEL3 = "MultiChannelAocMaxCurrentChannel3";
     private const string AOCMC_MIN_CHANNEL4 = "MultiChannelAocMinCurrentChannel4";
     private const string AOCMC_MAX_CHANNEL4 = "MultiChannelAocMaxCurrentChannel4";
     private const string AOCMC_MIN_CHANNEL5 = "MultiChannelAocMinCurrentChannel5";
     private const string AOCMC_MAX_CHANNEL5 = "MultiChannelAocMaxCurrentChannel5";
     private const string AOCMC_MIN_CHANNEL6 = "MultiChannelAocMinCurrentChannel6";
     private const string AOCMC_MAX_CHANNEL6 = "MultiChannelAocMaxCurrentChannel6";

     /// <summary>
     /// These PWM keys are read from the Aoc feature's own parameter dictionary, not from a feature
     /// of their own.
     /// </summary>
     private const string AOCPWM_NUMBER_OF_POINTS = "AocPwmNumberOfPoints";
     private const string AOCPWM_CURRENT_POINT1 = "AocPwmCurrentPoint1";
     private const string AOCPWM_PULSE_WIDTH_POINT1 = "AocPwmPulseWidthPoint1";
     private const string AOCPWM_CURRENT_POINT2 = "AocPwmCurrentPoint2";
     private const string AOCPWM_PULSE_WIDTH_POINT2 = "AocPwmPulseWidthPoint2";
     private const string AOCPWM_CURRENT_POINT3 = "AocPwmCurrentPoint3";
     private const string AOCPWM_PULSE_WIDTH_POINT3 = "AocPwmPulseWidthPoint3";
     private const string AOCPWM_CURRENT_POINT4 = "AocPwmCurrentPoint4";
     private const string AOCPWM_PULSE_WIDTH_POINT4 = "AocPwmPulseWidthPoint4";

     /// <summary>
     /// The battery-type value is not parsed as a number; it is translated through _batteryTypes.
     /// </summary>
     private const string TRUSTSIGHT_EMERGENCY_BATTERY_TYPE = "BatteryType";
     private const string TRUSTSIGHT_EMERGENCY_BATTERY_TYPE_CONFIGURABLE = "BatteryTypeConfigurable";

     /// <summary>
     /// Maps a battery-type text to the integer stored in SelfContainedEmergencyBatteryType. The
     /// three keys come from the embedded string store when the class is first used. A value that
     /// is not one of these keys makes the indexer at the battery-type read throw
     /// KeyNotFoundException. If two lookups ever returned equal text, the initializer's Add would
     /// throw and the type would fail to initialize.
     /// </summary>
     private static readonly Dictionary<string, int> _batteryTypes = new Dictionary<string, int>
     {
          {EmbeddedStringStore.LookupString(10434), 2},
          {EmbeddedStringStore.LookupString(10459), 0},
          {EmbeddedStringStore.LookupString(10462), 1}
     };

     /// <summary>
     /// The mask is parsed as an int and stored as its four bytes.
     /// </summary>
     private const string LPT_TEST_ID_MASK = "LuminaireProductionTestTestIdMask";

     /// <summary>
     /// Parsed with byte.Parse, so only 0 to 255 is accepted.
     /// </summary>
     private const string NR_OF_DMX_PERSONALITIES = "NrOfDmxPersonalities";

     /// <summary>
     /// All nine keys in this group are parsed with bool.Parse into properties of matching names.
     /// </summary>
     private const string HAS_SR_PSU_CURRENT_SELECT = "HasSrPsuCurrentSelect";
     private const string HAS_SR_PSU_AUTO_DISABLE = "HasSrPsuAutoDisable";
     private const string HAS_SR_PSU_HEART_BEAT = "HasSrPsuHeartBeat";
     private const string HAS_SR_PSU_LAST_GASP = "HasSrPsuLastGasp";
     private const string SR_PSU_ENABLED = "SrPsuEnabled";
     private const string SR_PSU_CURRENT_SELECT = "SrPsuCurrentSelect";
     private const string SR_PSU_AUTO_DISABLE = "SrPsuAutoDisable";
     private const string SR_PSU_HEARTBEAT_ENABLE = "SrPsuHBEnable";
     private const string SR_PSU_LAST_GASP_ENABLE = "SrPsuLastGaspEnable";

     /// <summary>
     /// Minimum and maximum AOC, power-on Tc, cool and warm AOC, system-failure Tc and the
     /// chromaticity coordinates are parsed as ushort, and the light output control options as
     /// byte. Physical Tc limits, rated lumens and rated currents are parsed as int.
     /// </summary>
     private const string TW_CCT_MINIMUM_AOC = "CctMinimumAoc";
     private const string TW_CCT_MAXIMUM_AOC = "CctMaximumAoc";
     private const string TW_CCT_LIGHT_OUTPUT_CONTROL_OPTIONS = "CctLightOutputControlOptions";
     private const string TW_COOL_X = "CoolX";
     private const string TW_COOL_Y = "CoolY";
     private const string TW_TC_PHYSICAL_COOLEST = "TcPhysicalCoolest";
     private const string TW_COOL_RATED_LM = "CoolRatedLm";
     private const string TW_COOL_RATED_CURRENT = "CoolRatedCurrent";
     private const string TW_WARM_X = "WarmX";
     private const string TW_WARM_Y = "WarmY";
     private const string TW_TC_PHYSICAL_WARMEST = "TcPhysicalWarmest";
     private const string TW_WARM_RATED_LM = "WarmRatedLm";
     private const string TW_WARM_RATED_CURRENT = "WarmRatedCurrent";
     private const string TW_POWER_ON_TC = "PowerOnTc";
     private const string TW_COOL_AOC = "CoolAoc";
     private const string TW_WARM_AOC = "WarmAoc";
     private const string TW_SYSTEM_FAILURE_TC = "SystemFailureTc";

     #endregion

     #region publics

     /// <summary>
     /// Runs every extractor in a fixed order against one DeviceProperties. The outer key is a
     /// feature id taken from FeatureSet, and the inner dictionary holds that feature's named
     /// parameters. An exception from any parse or check propagates immediately: properties set by
     /// earlier extractors stay set, and later extractors do not run. An empty features dictionary
     /// changes nothing, because every extractor returns early.
     /// </summary>
     public static void ApplyDeviceParameters(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          ExtractAloFeatures(features, deviceProperties);
          ExtractAocFeatures(features, deviceProperties);
          ExtractAocMultiChannelFeatures(features, deviceProperties);
          ExtractCctFeatures(features, deviceProperties);
          // If the clip interval parses to 0, this call throws after the ALO, AOC, multi-channel
          // and CCT values have already been written, and every extractor below is skipped.
          ExtractCloFeatures(features, deviceProperties);
          // Writes MinimumDimLevel, the same property the flat overload writes from MIN_DIM_LEVEL.
          // Whichever of the two is called last decides the value.
          ExtractDali102(features, deviceProperties);
          ExtractControlsInterfaceSelection(features, deviceProperties);
          ExtractDiagnosticsLedFeatures(features, deviceProperties);
          ExtractDriverAddressing(features, deviceProperties);
          ExtractDriverTemperatureProtection(features, deviceProperties);
          // Both dimmer extractors write ShowTimeBased, ShowOverride, ShowFadeTime and
          // DynadimMaxNumberOfScenes. When both features are present, the LED variant runs second
          // and its values overwrite the first; ClipToMinDimLevel comes only from the first.
          ExtractDynadimFeatures(features, deviceProperties);
          ExtractDynadimLedFeatures(features, deviceProperties);
          ExtractEmergencyFeatures(features, deviceProperties);
          ExtractEnergyMeter(features, deviceProperties);
          ExtractLineSwitchFeatures(features, deviceProperties);
          ExtractLptFeatures(features, deviceProperties);
          ExtractLumenSelectionFeatures(features, deviceProperties);
          ExtractMinDimLevelOneToTenVoltFeatures(features, deviceProperties);
          // Indoor and outdoor both write HasLedLightEngines and MtpEnabled. Outdoor runs later,
          // so its values win when both features carry these keys.
          ExtractMtpIndoorFeatures(features, deviceProperties);
          ExtractMtpOutdoorFeatures(features, deviceProperties);
          ExtractNtcOnLedSet(features, deviceProperties);
          ExtractSelfContainedEmergencyFeatures(features, deviceProperties);
          ExtractSrBridgeLoadSpecification(features, deviceProperties);
          ExtractSrPowerSupply(features, deviceProperties);
          ExtractStartUpFadeTime(features, deviceProperties);
          ExtractStepDimmingFeatures(features, deviceProperties);
          ExtractTunableWhiteFeatures(features, deviceProperties);
     }

     /// <summary>
     /// Reads device-level settings from a flat dictionary and changes only the properties whose
     /// keys are present. An empty dictionary changes nothing.
     /// </summary>
     public static void ApplyDeviceParameters(Dictionary<string, string> deviceParameters, DeviceProperties deviceProperties)
     {
          // Enum.Parse matches member names case-sensitively by default and also accepts numeric
          // text, even text whose number matches no defined member. A name it cannot match throws
          // ArgumentException.
          if (deviceParameters.ContainsKey(STORE_SUBMB_TO_NVRAM))
               deviceProperties.StoreSubmbToNvram =
                    (StoreSubmbToNvram) Enum.Parse(typeof(StoreSubmbToNvram), deviceParameters[STORE_SUBMB_TO_NVRAM]);
          // int.Parse accepts surrounding whitespace and a leading sign, so " -3 " gives -3. Text
          // such as "1.5" throws FormatException, and a value outside the int range throws
          // OverflowException.
          if (deviceParameters.ContainsKey(MIN_DIM_LEVEL))
               deviceProperties.MinimumDimLevel = int.Parse(deviceParameters[MIN_DIM_LEVEL]);
     }

     #endregion

     #region private

     /// <summary>
     /// Parses the ALO minimum and maximum independently. Nothing checks that the minimum is at
     /// most the maximum, and a feature without either key leaves both properties untouched.
     /// </summary>
     static void ExtractAloFeatures(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.Alo.FeatureId))
               return;
          var parameters = features[FeatureSet.Alo.FeatureId];

          if (parameters.ContainsKey(ALO_MIN))
               deviceProperties.AloValueMin = int.Parse(parameters[ALO_MIN]);
          if (parameters.ContainsKey(ALO_MAX))
               deviceProperties.AloValueMax = int.Parse(parameters[ALO_MAX]);
     }

     /// <summary>
     /// Reads the AOC current range and the two mode enums, then passes the same parameter
     /// dictionary on for PWM calibration points.
     /// </summary>
     static void ExtractAocFeatures(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.Aoc.FeatureId))
               return;
          var parameters = features[FeatureSet.Aoc.FeatureId];

          if (parameters.ContainsKey(AOC_MIN))
               deviceProperties.AocMinCurrent = int.Parse(parameters[AOC_MIN]);
          if (parameters.ContainsKey(AOC_MAX))
               deviceProperties.AocMaxCurrent = int.Parse(parameters[AOC_MAX]);
          // Both mode values must be enum member names or numbers; any other text throws
          // ArgumentException from Enum.Parse.
          if (parameters.ContainsKey(AOC_ENABLING_MODE))
               deviceProperties.AocEnablingMode =
                    (AocEnablingMode) Enum.Parse(typeof(AocEnablingMode), parameters[AOC_ENABLING_MODE]);
          if (parameters.ContainsKey(AOC_DEFAULT_MODE))
               deviceProperties.AocDefaultMode =
                    (AocDefaultMode) Enum.Parse(typeof(AocDefaultMode), parameters[AOC_DEFAULT_MODE]);
          // Runs whenever the Aoc feature exists, even if none of the PWM keys are present; in
          // that case it changes nothing.
          ExtractAocPwmFeatures(deviceProperties, parameters);
     }

     /// <summary>
     /// Copies up to four current/pulse-width point pairs plus a point count. Each key is read
     /// independently, so with a point count of "2" and point-3 keys present, point 3 is still
     /// stored. Point values stay untouched when their keys are absent.
     /// </summary>
     static void ExtractAocPwmFeatures(DeviceProperties deviceProperties, Dictionary<string, string> featureParameters)
     {
          if (featureParameters.ContainsKey(AOCPWM_NUMBER_OF_POINTS))
               deviceProperties.AocPwmNumberOfPoints = int.Parse(featureParameters[AOCPWM_NUMBER_OF_POINTS]);

          if (featureParameters.ContainsKey(AOCPWM_CURRENT_POINT1))
               deviceProperties.AocPwmCurrentPoint1 = int.Parse(featureParameters[AOCPWM_CURRENT_POINT1]);
          if (featureParameters.ContainsKey(AOCPWM_PULSE_WIDTH_POINT1))
               deviceProperties.AocPwmPulseWidthPoint1 = int.Parse(featureParameters[AOCPWM_PULSE_WIDTH_POINT1]);

          if (featureParameters.ContainsKey(AOCPWM_CURRENT_POINT2))
               deviceProperties.AocPwmCurrentPoint2 = int.Parse(featureParameters[AOCPWM_CURRENT_POINT2]);
          if (featureParameters.ContainsKey(AOCPWM_PULSE_WIDTH_POINT2))
               deviceProperties.AocPwmPulseWidthPoint2 = int.Parse(featureParameters[AOCPWM_PULSE_WIDTH_POINT2]);

          if (featureParameters.ContainsKey(AOCPWM_CURRENT_POINT3))
               deviceProperties.AocPwmCurrentPoint3 = int.Parse(featureParameters[AOCPWM_CURRENT_POINT3]);
          if (featureParameters.ContainsKey(AOCPWM_PULSE_WIDTH_POINT3))
               deviceProperties.AocPwmPulseWidthPoint3 = int.Parse(featureParameters[AOCPWM_PULSE_WIDTH_POINT3]);

          if (featureParameters.ContainsKey(AOCPWM_CURRENT_POINT4))
               deviceProperties.AocPwmCurrentPoint4 = int.Parse(featureParameters[AOCPWM_CURRENT_POINT4]);
          if (featureParameters.ContainsKey(AOCPWM_PULSE_WIDTH_POINT4))
               deviceProperties.AocPwmPulseWidthPoint4 = int.Parse(featureParameters[AOCPWM_PULSE_WIDTH_POINT4]);
     }

     /// <summary>
     /// Copies the multi-channel AOC limits: the channel count, the limits on the sum of channel
     /// currents, and a min/max pair for each of six channels.
     /// </summary>
     static void ExtractAocMultiChannelFeatures(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.AocMultiChannel.FeatureId))
               return;
          var parameters = features[FeatureSet.AocMultiChannel.FeatureId];

          if (parameters.ContainsKey(AOCMC_MAX_NUMBER_OF_CHANNELS))
               deviceProperties.MultiChannelMaxNumberOfChannels = int.Parse(parameters[AOCMC_MAX_NUMBER_OF_CHANNELS]);

          if (parameters.ContainsKey(AOCMC_MIN_SUM_CHANNELS))
               deviceProperties.MultiChannelAocMinCurrentSum = int.Parse(parameters[AOCMC_MIN_SUM_CHANNELS]);
          if (parameters.ContainsKey(AOCMC_MAX_SUM_CHANNELS))
               deviceProperties.MultiChannelAocMaxCurrentSum = int.Parse(parameters[AOCMC_MAX_SUM_CHANNELS]);

          if (parameters.ContainsKey(AOCMC_MIN_CHANNEL1))
               deviceProperties.MultiChannelAocMinCurrentChannel1 = int.Parse(parameters[AOCMC_MIN_CHANNEL1]);
          if (parameters.ContainsKey(AOCMC_MAX_CHANNEL1))
               deviceProperties.MultiChannelAocMaxCurrentChannel1 = int.Parse(parameters[AOCMC_MAX_CHANNEL1]);

          if (parameters.ContainsKey(AOCMC_MIN_CHANNEL2))
               deviceProperties.MultiChannelAocMinCurrentChannel2 = int.Parse(parameters[AOCMC_MIN_CHANNEL2]);
          if (parameters.ContainsKey(AOCMC_MAX_CHANNEL2))
               deviceProperties.MultiChannelAocMaxCurrentChannel2 = int.Parse(parameters[AOCMC_MAX_CHANNEL2]);

          if (parameters.ContainsKey(AOCMC_MIN_CHANNEL3))
               deviceProperties.MultiChannelAocMinCurrentChannel3 = int.Parse(parameters[AOCMC_MIN_CHANNEL3]);
          if (parameters.ContainsKey(AOCMC_MAX_CHANNEL3))
               deviceProperties.MultiChannelAocMaxCurrentChannel3 = int.Parse(parameters[AOCMC_MAX_CHANNEL3]);

          if (parameters.ContainsKey(AOCMC_MIN_CHANNEL4))
               deviceProperties.MultiChannelAocMinCurrentChannel4 = int.Parse(parameters[AOCMC_MIN_CHANNEL4]);
          if (parameters.ContainsKey(AOCMC_MAX_CHANNEL4))
               deviceProperties.MultiChannelAocMaxCurrentChannel4 = int.Parse(parameters[AOCMC_MAX_CHANNEL4]);

          if (parameters.ContainsKey(AOCMC_MIN_CHANNEL5))
               deviceProperties.MultiChannelAocMinCurrentChannel5 = int.Parse(parameters[AOCMC_MIN_CHANNEL5]);
          if (parameters.ContainsKey(AOCMC_MAX_CHANNEL5))
               deviceProperties.MultiChannelAocMaxCurrentChannel5 = int.Parse(parameters[AOCMC_MAX_CHANNEL5]);

          if (parameters.ContainsKey(AOCMC_MIN_CHANNEL6))
               deviceProperties.MultiChannelAocMinCurrentChannel6 = int.Parse(parameters[AOCMC_MIN_CHANNEL6]);
          if (parameters.ContainsKey(AOCMC_MAX_CHANNEL6))
               deviceProperties.MultiChannelAocMaxCurrentChannel6 = int.Parse(parameters[AOCMC_MAX_CHANNEL6]);
     }

     /// <summary>
     /// Reads the CCT mode and up to ten list values into separately named properties.
     /// </summary>
     static void ExtractCctFeatures(Dictionary<string, Dictionary<string, string>> features, DeviceProperties deviceProperties)
     {
          if(!features.ContainsKey(FeatureSet.Cct.FeatureId))
               return;
          var parameters = features[FeatureSet.Cct.FeatureId];

          // Unrecognised mode text throws ArgumentException from Enum.Parse before any list value
          // is read.
          if (parameters.ContainsKey(CCT_MODE))
               deviceProperties.CctMode = (CctMode)Enum.Parse(typeof(CctMode), parameters[CCT_MODE]);

          // The total is stored as given and is not compared with the item keys. A total of 3 with
          // items 1 to 5 present still stores all five values.
          if(parameters.ContainsKey(CCT_TOTAL_LIST))
               deviceProperties.CctTotalList = int.Parse(parameters[CCT_TOTAL_LIST]);

          if(parameters.ContainsKey(CCT_LIST_ITEM_1))
               deviceProperties.CctValue1 = int.Parse(parameters[CCT_LIST_ITEM_1]);
          if (parameters.ContainsKey(CCT_LIST_ITEM_2))
               deviceProperties.CctValue2 = int.Parse(parameters[CCT_LIST_ITEM_2]);
          if (parameters.ContainsKey(CCT_LIST_ITEM_3))
               deviceProperties.CctValue3 = int.Parse(parameters[CCT_LIST_ITEM_3]);
          if (parameters.ContainsKey(CCT_LIST_ITEM_4))
               deviceProperties.CctValue4 = int.Parse(parameters[CCT_LIST_ITEM_4]);
          if(parameters.ContainsKey(CCT_LIST_ITEM_5))
               deviceProperties.CctValue5 = int.Parse(parameters[CCT_LIST_ITEM_5]);
          if(parameters.ContainsKey(CCT_LIST_ITEM_6))
               deviceProperties.CctValue6 = int.Parse(parameters[CCT_LIST_ITEM_6]);
          if(parameters.ContainsKey(CCT_LIST_ITEM_7))
               deviceProperties.CctValue7 = int.Parse(parameters[CCT_LIST_ITEM_7]);
          if (parameters.ContainsKey(CCT_LIST_ITEM_8))
               deviceProperties.CctValue8 = int.Parse(parameters[CCT_LIST_ITEM_8]);
          if(parameters.ContainsKey(CCT_LIST_ITEM_9))
               deviceProperties.CctValue9 = int.Parse(parameters[CCT_LIST_ITEM_9]);
          if(parameters.ContainsKey(CCT_LIST_ITEM_10))
               deviceProperties.CctValue10 = int.Parse(parameters[CCT_LIST_ITEM_10]);
     }

     /// <summary>
     /// Reads the burn-in clip interval and the maximum power level. A zero interval is rejected.
     /// </summary>
     static void ExtractCloFeatures(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.Clo.FeatureId))
               return;
          var parameters = features[FeatureSet.Clo.FeatureId];
          if (parameters.ContainsKey(CLO_CLIP_INTERVAL))
          {
               // The value is assigned before the check, so when the check throws, the property
               // already holds 0. Callers that catch the exception see that state.
               deviceProperties.BurninHoursClipInterval = int.Parse(parameters[CLO_CLIP_INTERVAL]);
               // The exception message comes from the embedded string store.
               if (deviceProperties.BurninHoursClipInterval == 0)
                    throw new InvalidOperationException(EmbeddedStringStore.LookupString(10103));
          }
          if (parameters.ContainsKey(CLO_MAX_POWER_LEVEL))
               deviceProperties.MaxPowerLevel = int.Parse(parameters[CLO_MAX_POWER_LEVEL]);
     }

     /// <summary>
     /// Turns a semicolon-separated interface list into a trimmed List&lt;string&gt;. It returns
     /// without changes when either the feature or its AvailableInterfaces key is missing.
     /// </summary>
     static void ExtractControlsInterfaceSelection(Dictionary<string, Dictionary<string, string>> features, DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.ControlsInterfaceSelection.FeatureId))
               return;
          var parameters = features[FeatureSet.ControlsInterfaceSelection.FeatureId];
          if (!parameters.ContainsKey(AVAILABLE_INTERFACES))
               return;
          // Split keeps empty entries. For example, "A; B ;" splits into "A", " B " and "", which
          // the loop trims to "A", "B" and "".
          var interfaces = parameters[AVAILABLE_INTERFACES].Split(';');
          // A fresh list replaces whatever AvailableInterfaces held before, so values from an
          // earlier call are not merged in.
          deviceProperties.AvailableInterfaces = new List<string>();
          for (var index = 0; index < interfaces.Length; index++)
          {
               deviceProperties.AvailableInterfaces.Add(interfaces[index].Trim());
          }
     }

     /// <summary>
     /// Reads the dimmer display options, the scene limit and the clip-to-min-dim-level flag.
     /// </summary>
     static void ExtractDynadimFeatures(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.Dynadim.FeatureId))
               return;
          var parameters = features[FeatureSet.Dynadim.FeatureId];
          // ShowTimeBased is an enum, not a bool, so it goes through Enum.Parse and fails on text
          // that is not a member name or number.
          if (parameters.ContainsKey(DYNADIMMER_SHOW_TIME_BASED))
               deviceProperties.ShowTimeBased =
                    (DynadimTimeBased) Enum.Parse(typeof(DynadimTimeBased), parameters[DYNADIMMER_SHOW_TIME_BASED]);
          // Convert.ToBoolean gives false for a null value, while bool.Parse would throw
          // ArgumentNullException. Any text other than True or False throws FormatException in
          // both.
          if (parameters.ContainsKey(DYNADIMMER_SHOW_OVERRIDE))
               deviceProperties.ShowOverride = Convert.ToBoolean(parameters[DYNADIMMER_SHOW_OVERRIDE]);
          if (parameters.ContainsKey(DYNADIMMER_SHOW_FADETIME))
               deviceProperties.ShowFadeTime = Convert.ToBoolean(parameters[DYNADIMMER_SHOW_FADETIME]);
          if (parameters.ContainsKey(DYNADIMMER_MAX_NUMBER_OF_SCENES))
               deviceProperties.DynadimMaxNumberOfScenes = int.Parse(parameters[DYNADIMMER_MAX_NUMBER_OF_SCENES]);
          if (parameters.ContainsKey(DYNADIMMER_CLIP_TO_MIN_DIM_LEVEL))
               deviceProperties.ClipToMinDimLevel = Convert.ToBoolean(parameters[DYNADIMMER_CLIP_TO_MIN_DIM_LEVEL]);
     }

     /// <summary>
     /// Same reads as ExtractDynadimFeatures, minus ClipToMinDimLevel, taken from the LED feature's
     /// parameters. It runs second and overwrites the shared properties.
     /// </summary>
     static void ExtractDynadimLedFeatures(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.DynadimLed.FeatureId))
               return;
          var parameters = features[FeatureSet.DynadimLed.FeatureId];
          if (parameters.ContainsKey(DYNADIMMER_SHOW_TIME_BASED))
               deviceProperties.ShowTimeBased =
                    (DynadimTimeBased) Enum.Parse(typeof(DynadimTimeBased), parameters[DYNADIMMER_SHOW_TIME_BASED]);
          if (parameters.ContainsKey(DYNADIMMER_SHOW_OVERRIDE))
               deviceProperties.ShowOverride = Convert.ToBoolean(parameters[DYNADIMMER_SHOW_OVERRIDE]);
          if (parameters.ContainsKey(DYNADIMMER_SHOW_FADETIME))
               deviceProperties.ShowFadeTime = Convert.ToBoolean(parameters[DYNADIMMER_SHOW_FADETIME]);
          if (parameters.ContainsKey(DYNADIMMER_MAX_NUMBER_OF_SCENES))
               deviceProperties.DynadimMaxNumberOfScenes = int.Parse(parameters[DYNADIMMER_MAX_NUMBER_OF_SCENES]);
     }

     /// <summary>
     /// Copies the minimum dim level from the Dali102 feature.
     /// </summary>
     static void ExtractDali102(Dictionary<string, Dictionary<string, string>> features, DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.Dali102.FeatureId)) return;
          var parameters = features[FeatureSet.Dali102.FeatureId];
          if (parameters.ContainsKey(MIN_DIM_LEVEL))
               deviceProperties.MinimumDimLevel = int.Parse(parameters[MIN_DIM_LEVEL]);
     }

     /// <summary>
     /// Copies the NTC resistance and beta values as ints.
     /// </summary>
     static void ExtractDiagnosticsLedFeatures(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.DiagnosticsLed.FeatureId)) return;
          var parameters = features[FeatureSet.DiagnosticsLed.FeatureId];
          if (parameters.ContainsKey(DIAGNOSTICSLED_NTCR))
               deviceProperties.NtcResistance = int.Parse(parameters[DIAGNOSTICSLED_NTCR]);
          if (parameters.ContainsKey(DIAGNOSTICSLED_BETA))
               deviceProperties.NtcBeta = int.Parse(parameters[DIAGNOSTICSLED_BETA]);
     }

     /// <summary>
     /// Copies the number of DMX personalities.
     /// </summary>
     static void ExtractDriverAddressing(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.DriverAddressing.FeatureId)) return;
          var parameters = features[FeatureSet.DriverAddressing.FeatureId];
          // byte.Parse throws OverflowException for values outside 0 to 255, for example "256" or
          // "-1".
          if (parameters.ContainsKey(NR_OF_DMX_PERSONALITIES))
               deviceProperties.NrOfDmxPersonalities = byte.Parse(
                    parameters[NR_OF_DMX_PERSONALITIES]);
     }

     /// <summary>
     /// Reads three visibility flags and three temperature limits. The bools use bool.Parse, so a
     /// null value throws rather than giving false.
     /// </summary>
     static void ExtractDriverTemperatureProtection(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.DriverTemperatureProtection.FeatureId)) return;
          var parameters = features[FeatureSet.DriverTemperatureProtection.FeatureId];
          // The key is HideEnabled, and the property written is HideEnable.
          if (parameters.ContainsKey(DTP_HIDE_ENABLED))
               deviceProperties.HideEnable = bool.Parse(parameters[DTP_HIDE_ENABLED]);
          if (parameters.ContainsKey(DTP_HIDE_SHUTDOWN))
               deviceProperties.DtlHideShutdown = bool.Parse(parameters[DTP_HIDE_SHUTDOWN]);
          if (parameters.ContainsKey(DTP_HIDE_STOP_DIM))
               deviceProperties.DtlHideStopDim = bool.Parse(parameters[DTP_HIDE_STOP_DIM]);

          // The start-dim, stop-dim and shutdown limits are parsed independently, with no ordering
          // check between them.
          if (parameters.ContainsKey(DTP_MAX_START_DIM))
               deviceProperties.MaxStartDim = int.Parse(parameters[DTP_MAX_START_DIM]);
          if (parameters.ContainsKey(DTP_MAX_STOP_DIM))
               deviceProperties.MaxStopDim = int.Parse(parameters[DTP_MAX_STOP_DIM]);
          if (parameters.ContainsKey(DTP_MAX_SHUTDOWN))
               deviceProperties.MaxShutDown = int.Parse(parameters[DTP_MAX_SHUTDOWN]);
     }

     /// <summary>
     /// Reads the emergency dimming availability, the level range and the level unit.
     /// </summary>
     static void ExtractEmergencyFeatures(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.Emergency.FeatureId)) return;
          var parameters = features[FeatureSet.Emergency.FeatureId];
          if (parameters.ContainsKey(EMERGENCY_ALLOW_DIMMING_AVAILABLE))
               deviceProperties.EmergencyAllowDimmingAvailable =
                    bool.Parse(parameters[EMERGENCY_ALLOW_DIMMING_AVAILABLE]);
          if (parameters.ContainsKey(EMERGENCY_MIN))
               deviceProperties.EmergencyMin = int.Parse(parameters[EMERGENCY_MIN]);
          if (parameters.ContainsKey(EMERGENCY_MAX))
               deviceProperties.EmergencyMax = int.Parse(parameters[EMERGENCY_MAX]);
          // The unit text must name an EmergencyLevelUnit member or be a number; other text throws
          // ArgumentException.
          if (parameters.ContainsKey(EMERGENCY_LEVEL_UNIT))
               deviceProperties.EmergencyLevelUnit =
                    (EmergencyLevelUnit) Enum.Parse(typeof(EmergencyLevelUnit), parameters[EMERGENCY_LEVEL_UNIT]);
     }

     /// <summary>
     /// Copies the automatic energy-consumed reset flag.
     /// </summary>
     static void ExtractEnergyMeter(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.EnergyMeter.FeatureId)) return;
          var parameters = features[FeatureSet.EnergyMeter.FeatureId];
          if (parameters.ContainsKey(ENERGY_METER_AUTO_RESET_ENERGY_CONSUMED_ENABLED))
               deviceProperties.AutoResetEnergyConsumedEnabled =
                    Convert.ToBoolean(parameters[ENERGY_METER_AUTO_RESET_ENERGY_CONSUMED_ENABLED]);
     }

     /// <summary>
     /// Reads the line-switch flags and the note-1 high-voltage maximum.
     /// </summary>
     static void ExtractLineSwitchFeatures(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.LineSwitch.FeatureId)) return;
          var parameters = features[FeatureSet.LineSwitch.FeatureId];
          if (parameters.ContainsKey(LINESWITCH_HAS_ENABLED))
               deviceProperties.LineSwitchHasEnabled = bool.Parse(parameters[LINESWITCH_HAS_ENABLED]);
          if (parameters.ContainsKey(LINESWITCH_SHOW_NOTE_2))
               deviceProperties.LineSwitchShowNote2 = bool.Parse(parameters[LINESWITCH_SHOW_NOTE_2]);
          if (parameters.ContainsKey(LINESWITCH_NOTE_1_HIGH_VOLTAGE_MAX_VALUE))
               deviceProperties.LineSwitchNote1HighVoltageMaxValue =
                    int.Parse(parameters[LINESWITCH_NOTE_1_HIGH_VOLTAGE_MAX_VALUE]);
          if (parameters.ContainsKey(LINESWITCH_SHOW_FADE_OPTIONS))
               deviceProperties.LineSwitchShowFadeOptions =
                    bool.Parse(parameters[LINESWITCH_SHOW_FADE_OPTIONS]);
          if (parameters.ContainsKey(LINESWITCH_HAS_LEVEL_TWO))
               deviceProperties.LineSwitchHasLevelTwo = bool.Parse(parameters[LINESWITCH_HAS_LEVEL_TWO]);
     }

     /// <summary>
     /// Copies the production-test id mask as a list of bytes.
     /// </summary>
     static void ExtractLptFeatures(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.Lpt.FeatureId)) return;
          var parameters = features[FeatureSet.Lpt.FeatureId];
          // BitConverter.GetBytes on an int always yields four bytes in the machine's byte order.
          // On a little-endian machine, "258" becomes [2, 1, 0, 0] and "-1" becomes [255, 255,
          // 255, 255]. Each call stores a new list.
          if (parameters.ContainsKey(LPT_TEST_ID_MASK))
               deviceProperties.LptTestIdMask = BitConverter.GetBytes(int.Parse(parameters[LPT_TEST_ID_MASK])).ToList();
     }

     /// <summary>
     /// Copies the lumen range and step size.
     /// </summary>
     static void ExtractLumenSelectionFeatures(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.LumenSelection.FeatureId)) return;
          var parameters = features[FeatureSet.LumenSelection.FeatureId];
          if (parameters.ContainsKey(LUMEN_MIN))
               deviceProperties.MinLumen = int.Parse(parameters[LUMEN_MIN]);
          if (parameters.ContainsKey(LUMEN_MAX))
               deviceProperties.MaxLumen = int.Parse(parameters[LUMEN_MAX]);
          if (parameters.ContainsKey(LUMEN_STEPSIZE))
               deviceProperties.StepSize = int.Parse(parameters[LUMEN_STEPSIZE]);
     }

     /// <summary>
     /// Reads the one-to-ten-volt dim range and the flags for which control curves are enabled or
     /// selectable, including dim-to-off.
     /// </summary>
     static void ExtractMinDimLevelOneToTenVoltFeatures(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.MinDimLevelOneToTenVolt.FeatureId)) return;
          var parameters = features[FeatureSet.MinDimLevelOneToTenVolt.FeatureId];
          if (parameters.ContainsKey(MIN_DIM_LEVEL_1_TO_10_V_MIN))
               deviceProperties.MinDimLvl1To10VMin = int.Parse(parameters[MIN_DIM_LEVEL_1_TO_10_V_MIN]);
          if (parameters.ContainsKey(MIN_DIM_LEVEL_1_TO_10_V_MAX))
               deviceProperties.MinDimLvl1To10VMax = int.Parse(parameters[MIN_DIM_LEVEL_1_TO_10_V_MAX]);
          if (parameters.ContainsKey(MIN_DIM_LEVEL_1_TO_10_V_HAS_ENABLED))
               deviceProperties.MinDimLvl1To10VHasEnabled =
                    bool.Parse(parameters[MIN_DIM_LEVEL_1_TO_10_V_HAS_ENABLED]);

          // Every flag from here on is parsed with bool.Parse, so a null value throws
          // ArgumentNullException, and a missing key leaves the existing flag unchanged.
          if (parameters.ContainsKey(MIN_DIM_LEVEL_1_TO_10_V_CURVE_SELECTION))
               deviceProperties.MinDimLvl1To10VCurveSelection =
                    bool.Parse(parameters[MIN_DIM_LEVEL_1_TO_10_V_CURVE_SELECTION]);
          if (parameters.ContainsKey(MIN_DIM_LEVEL_1_TO_10_V_CURVED_SELECTABLE))
               deviceProperties.MinDimLvl1To10VCurvedSelectable =
                    bool.Parse(parameters[MIN_DIM_LEVEL_1_TO_10_V_CURVED_SELECTABLE]);
          if (parameters.ContainsKey(MIN_DIM_LEVEL_1_TO_8_V_LINEAR_SELECTABLE))
               deviceProperties.MinDimLvl1To8VLinearSelectable =
                    bool.Parse(parameters[MIN_DIM_LEVEL_1_TO_8_V_LINEAR_SELECTABLE]);
          if (parameters.ContainsKey(MIN_DIM_LEVEL_1_TO_8_V_LOG_SELECTABLE))
               deviceProperties.MinDimLvl1To8VLogSelectable =
                    bool.Parse(parameters[MIN_DIM_LEVEL_1_TO_8_V_LOG_SELECTABLE]);
          if (parameters.ContainsKey(MIN_DIM_LEVEL_1_TO_9_V_LINEAR_SELECTABLE))
               deviceProperties.MinDimLvl1To9VLinearSelectable =
                    bool.Parse(parameters[MIN_DIM_LEVEL_1_TO_9_V_LINEAR_SELECTABLE]);
          if (parameters.ContainsKey(MIN_DIM_LEVEL_1_TO_9_V_REVERSED_LINEAR_SELECTABLE))
               deviceProperties.MinDimLvl1To9VReversedLinearSelectable =
                    bool.Parse(parameters[MIN_DIM_LEVEL_1_TO_9_V_REVERSED_LINEAR_SELECTABLE]);
          if (parameters.ContainsKey(MIN_DIM_LEVEL_0_TO_5_V_REVERSED_LINEAR_SELECTABLE))
               deviceProperties.MinDimLvl0To5VReversedLinearSelectable =
                    bool.Parse(parameters[MIN_DIM_LEVEL_0_TO_5_V_REVERSED_LINEAR_SELECTABLE]);

          if (parameters.ContainsKey(MIN_DIM_LEVEL_1_TO_10_V_HAS_DIM_TO_OFF))
               deviceProperties.HasDimToOff =
                    bool.Parse(parameters[MIN_DIM_LEVEL_1_TO_10_V_HAS_DIM_TO_OFF]);
     }

     /// <summary>
     /// Reads the indoor MTP settings. Unlike most extractors, it writes defaults for two
     /// properties when their keys are missing. This happens only when the MtpIndoor feature itself
     /// is present.
     /// </summary>
     static void ExtractMtpIndoorFeatures(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.MtpIndoor.FeatureId)) return;
          var parameters = features[FeatureSet.MtpIndoor.FeatureId];
          // A missing key resets the flag to false instead of keeping an earlier value.
          if (parameters.ContainsKey(MTP_INDOOR_SHUTDOWN_CONFIGURABLE))
               deviceProperties.ShutdownTemperatureMtpConfigurable =
                    bool.Parse(parameters[MTP_INDOOR_SHUTDOWN_CONFIGURABLE]);
          else
               deviceProperties.ShutdownTemperatureMtpConfigurable = false;
          // A missing key sets the delta to 5, overwriting any value set earlier.
          if (parameters.ContainsKey(MTP_INDOOR_DIM_START_STOP_DELTA))
               deviceProperties.DimStartStopDelta = int.Parse(parameters[MTP_INDOOR_DIM_START_STOP_DELTA]);
          else
               deviceProperties.DimStartStopDelta = 5;

          if (parameters.ContainsKey(MTP_HAS_LED_LIGHT_ENGINES))
               deviceProperties.HasLedLightEngines = bool.Parse(parameters[MTP_HAS_LED_LIGHT_ENGINES]);
          // Each of the five NTC flags is recomputed, to true or false, whenever the list key is
          // present, so an NTC that is not listed is switched off. If the key is absent, all five
          // flags keep their previous values.
          if (parameters.ContainsKey(MTP_AVAILABLE_NTCS))
          {
               // Entries are not trimmed, and Contains compares whole strings exactly. "A;B"
               // matches both A and B, but "A; B" yields " B", which does not match B.
               var availableNtcs = parameters[MTP_AVAILABLE_NTCS].Split(';');
               // The five names compared against come from the embedded string store, one per NTC
               // flag.
               deviceProperties.Ntc1Selectable = availableNtcs.Contains(EmbeddedStringStore.LookupString(10850));
               deviceProperties.Ntc2Selectable = availableNtcs.Contains(EmbeddedStringStore.LookupString(10860));
               deviceProperties.Ntc3Selectable = availableNtcs.Contains(EmbeddedStringStore.LookupString(10899));
               deviceProperties.Ntc4Selectable = availableNtcs.Contains(EmbeddedStringStore.LookupString(10857));
               deviceProperties.Ntc5Selectable = availableNtcs.Contains(EmbeddedStringStore.LookupString(10902));
          }
          // Read from the indoor feature, but ExtractMtpOutdoorFeatures runs later and can
          // overwrite it.
          if (parameters.ContainsKey(MTP_ENABLED))
               deviceProperties.MtpEnabled = bool.Parse(parameters[MTP_ENABLED]);
     }

     /// <summary>
     /// Copies only the two MTP keys that the outdoor feature shares with indoor. It sets no
     /// defaults and leaves the NTC flags alone.
     /// </summary>
     static void ExtractMtpOutdoorFeatures(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.MtpOutdoor.FeatureId)) return;
          var parameters = features[FeatureSet.MtpOutdoor.FeatureId];
          if (parameters.ContainsKey(MTP_HAS_LED_LIGHT_ENGINES))
               deviceProperties.HasLedLightEngines = bool.Parse(parameters[MTP_HAS_LED_LIGHT_ENGINES]);
          if (parameters.ContainsKey(MTP_ENABLED))
               deviceProperties.MtpEnabled = bool.Parse(parameters[MTP_ENABLED]);
     }

     /// <summary>
     /// Reads the LED-set resistor limits and the two cross-tab warning flags.
     /// </summary>
     static void ExtractNtcOnLedSet(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.NtcOnLedSet.FeatureId)) return;
          var parameters = features[FeatureSet.NtcOnLedSet.FeatureId];
          // The minimum and maximum resistor values are parsed independently, with no check that
          // the minimum is at most the maximum.
          if (parameters.ContainsKey(NTC_ON_LED_SET_MIN_RESISTOR))
               deviceProperties.LedSetMinResistorValue = int.Parse(parameters[NTC_ON_LED_SET_MIN_RESISTOR]);
          if (parameters.ContainsKey(NTC_ON_LED_SET_MAX_RESISTOR))
               deviceProperties.LedSetMaxResistorValue = int.Parse(parameters[NTC_ON_LED_SET_MAX_RESISTOR]);
          if (parameters.ContainsKey(NTC_ON_LED_SET_SHOW_LEDSET_WARNING_ON_AOC_TAB))
               deviceProperties.ShowNtcOnLedSetWarningOnAocTab =
                    bool.Parse(parameters[NTC_ON_LED_SET_SHOW_LEDSET_WARNING_ON_AOC_TAB]);
          if (parameters.ContainsKey(NTC_ON_LED_SET_SHOW_AOC_WARNING_ON_LEDSET_TAB))
               deviceProperties.ShowAocWarningOnNtcOnLedSetTab =
                    bool.Parse(parameters[NTC_ON_LED_SET_SHOW_AOC_WARNING_ON_LEDSET_TAB]);
     }

     /// <summary>
     /// Reads the self-contained emergency battery type and whether that type may be configured.
     /// </summary>
     static void ExtractSelfContainedEmergencyFeatures(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.SelfContainedEmergency.FeatureId))
               return;
          var parameters = features[FeatureSet.SelfContainedEmergency.FeatureId];
          // The reported text is translated through _batteryTypes, not parsed. Text that is not
          // one of the table's three keys throws KeyNotFoundException, and the configurable flag
          // below is then not read.
          if (parameters.ContainsKey(TRUSTSIGHT_EMERGENCY_BATTERY_TYPE))
               deviceProperties.SelfContainedEmergencyBatteryType =
                    _batteryTypes[parameters[TRUSTSIGHT_EMERGENCY_BATTERY_TYPE]];
          // Uses Convert.ToBoolean, so a null value gives false instead of throwing.
          if (parameters.ContainsKey(TRUSTSIGHT_EMERGENCY_BATTERY_TYPE_CONFIGURABLE))
               deviceProperties.SelfContainedEmergencyBatteryTypeConfigurable =
                    Convert.ToBoolean(parameters[TRUSTSIGHT_EMERGENCY_BATTERY_TYPE_CONFIGURABLE]);
     }

     /// <summary>
     /// Copies the bridge load maximum power limit as an int.
     /// </summary>
     static void ExtractSrBridgeLoadSpecification(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.SrBridgeLoadSpecification.FeatureId)) return;
          var parameters = features[FeatureSet.SrBridgeLoadSpecification.FeatureId];
          if (parameters.ContainsKey(SRB_MAX_POWER_LIMIT))
               deviceProperties.SrbMaxPowerLimit = int.Parse(parameters[SRB_MAX_POWER_LIMIT]);
     }

     /// <summary>
     /// Copies the nine power-supply flags. Each key is independent, so an enable flag is stored
     /// even when the matching Has flag is false or absent.
     /// </summary>
     static void ExtractSrPowerSupply(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.SrPowerSupply.FeatureId)) return;
          var parameters = features[FeatureSet.SrPowerSupply.FeatureId];
          if (parameters.ContainsKey(HAS_SR_PSU_CURRENT_SELECT))
               deviceProperties.HasSrPsuCurrentSelect = bool.Parse(parameters[HAS_SR_PSU_CURRENT_SELECT]);
          if (parameters.ContainsKey(HAS_SR_PSU_AUTO_DISABLE))
               deviceProperties.HasSrPsuAutoDisable = bool.Parse(parameters[HAS_SR_PSU_AUTO_DISABLE]);
          if (parameters.ContainsKey(HAS_SR_PSU_HEART_BEAT))
               deviceProperties.HasSrPsuHeartBeat = bool.Parse(parameters[HAS_SR_PSU_HEART_BEAT]);
          if (parameters.ContainsKey(HAS_SR_PSU_LAST_GASP))
               deviceProperties.HasSrPsuLastGasp = bool.Parse(parameters[HAS_SR_PSU_LAST_GASP]);
          if (parameters.ContainsKey(SR_PSU_ENABLED))
               deviceProperties.SrPsuEnabled = bool.Parse(parameters[SR_PSU_ENABLED]);
          if (parameters.ContainsKey(SR_PSU_CURRENT_SELECT))
               deviceProperties.SrPsuCurrentSelect = bool.Parse(parameters[SR_PSU_CURRENT_SELECT]);
          if (parameters.ContainsKey(SR_PSU_AUTO_DISABLE))
               deviceProperties.SrPsuAutoDisable = bool.Parse(parameters[SR_PSU_AUTO_DISABLE]);
          if (parameters.ContainsKey(SR_PSU_HEARTBEAT_ENABLE))
               deviceProperties.SrPsuHBEnable = bool.Parse(parameters[SR_PSU_HEARTBEAT_ENABLE]);
          if (parameters.ContainsKey(SR_PSU_LAST_GASP_ENABLE))
               deviceProperties.SrPsuLastGaspEnable = bool.Parse(parameters[SR_PSU_LAST_GASP_ENABLE]);
     }

     /// <summary>
     /// Copies the start-up fade time range into MinimumAstValue and MaximumAstValue.
     /// </summary>
     static void ExtractStartUpFadeTime(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.StartUpFadeTime.FeatureId)) return;
          var parameters = features[FeatureSet.StartUpFadeTime.FeatureId];

          if (parameters.ContainsKey(AST_MIN))
               deviceProperties.MinimumAstValue = int.Parse(parameters[AST_MIN]);
          if (parameters.ContainsKey(AST_MAX))
               deviceProperties.MaximumAstValue = int.Parse(parameters[AST_MAX]);
     }

     /// <summary>
     /// Reads the step-dimming bounds for the bi-level mode and for the two tri-level lines, plus
     /// the enabled flag. Each bound is parsed independently, with no min-versus-max check.
     /// </summary>
     static void ExtractStepDimmingFeatures(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.StepDimming.FeatureId)) return;

          var parameters = features[FeatureSet.StepDimming.FeatureId];
          if (parameters.ContainsKey(STEPDIMMING_BI_DIM_LEVEL_MIN))
               deviceProperties.BiMinDimLevel = int.Parse(parameters[STEPDIMMING_BI_DIM_LEVEL_MIN]);
          if (parameters.ContainsKey(STEPDIMMING_BI_DIM_LEVEL_MAX))
               deviceProperties.BiMaxDimLevel = int.Parse(parameters[STEPDIMMING_BI_DIM_LEVEL_MAX]);
          if (parameters.ContainsKey(STEPDIMMING_TRILINE1_DIM_LEVEL_MIN))
               deviceProperties.TriLine1MinDimLevel = int.Parse(parameters[STEPDIMMING_TRILINE1_DIM_LEVEL_MIN]);
          if (parameters.ContainsKey(STEPDIMMING_TRILINE1_DIM_LEVEL_MAX))
               deviceProperties.TriLine1MaxDimLevel = int.Parse(parameters[STEPDIMMING_TRILINE1_DIM_LEVEL_MAX]);
          if (parameters.ContainsKey(STEPDIMMING_TRILINE2_DIM_LEVEL_MIN))
               deviceProperties.TriLine2MinDimLevel = int.Parse(parameters[STEPDIMMING_TRILINE2_DIM_LEVEL_MIN]);
          if (parameters.ContainsKey(STEPDIMMING_TRILINE2_DIM_LEVEL_MAX))
               deviceProperties.TriLine2MaxDimLevel = int.Parse(parameters[STEPDIMMING_TRILINE2_DIM_LEVEL_MAX]);
          if (parameters.ContainsKey(STEPDIMMING_HAS_ENABLED))
               deviceProperties.StepDimmingHasEnabled = bool.Parse(parameters[STEPDIMMING_HAS_ENABLED]);
     }

     /// <summary>
     /// Reads the tunable-white limits, the cool and warm end-point data through two helpers, and
     /// the power-on, AOC and failure settings, all from one parameter dictionary.
     /// </summary>
     static void ExtractTunableWhiteFeatures(Dictionary<string, Dictionary<string, string>> features,
          DeviceProperties deviceProperties)
     {
          if (!features.ContainsKey(FeatureSet.TunableWhite.FeatureId))
               return;
          var parameters = features[FeatureSet.TunableWhite.FeatureId];

          // ushort.Parse accepts only 0 to 65535. "70000" or "-1" throws OverflowException and
          // leaves every later tunable-white key unread.
          if (parameters.ContainsKey(TW_CCT_MINIMUM_AOC))
               deviceProperties.CctMinimumAoc = ushort.Parse(parameters[TW_CCT_MINIMUM_AOC]);
          if (parameters.ContainsKey(TW_CCT_MAXIMUM_AOC))
               deviceProperties.CctMaximumAoc = ushort.Parse(parameters[TW_CCT_MAXIMUM_AOC]);
          // Parsed as a byte, so values above 255 throw OverflowException.
          if (parameters.ContainsKey(TW_CCT_LIGHT_OUTPUT_CONTROL_OPTIONS))
               deviceProperties.CctLightOutputControlOptions = byte.Parse(parameters[TW_CCT_LIGHT_OUTPUT_CONTROL_OPTIONS]);
          // The two helpers write separate properties and read from the same dictionary, so their
          // order relative to each other does not matter. An exception in either one stops the
          // keys read after it.
          ExtractColourSpaceParameters(deviceProperties, parameters);
          ExtractOperationSpaceParameters(deviceProperties, parameters);
          if (parameters.ContainsKey(TW_POWER_ON_TC))
               deviceProperties.PowerOnTc = ushort.Parse(parameters[TW_POWER_ON_TC]);
          if (parameters.ContainsKey(TW_COOL_AOC))
               deviceProperties.CoolAoc = ushort.Parse(parameters[TW_COOL_AOC]);
          if (parameters.ContainsKey(TW_WARM_AOC))
               deviceProperties.WarmAoc = ushort.Parse(parameters[TW_WARM_AOC]);
          if (parameters.ContainsKey(TW_SYSTEM_FAILURE_TC))
               deviceProperties.SystemFailureTc = ushort.Parse(parameters[TW_SYSTEM_FAILURE_TC]);
     }

     /// <summary>
     /// Copies the cool end-point data: the chromaticity coordinates as ushort, and the physical
     /// coolest Tc, rated lumens and rated current as int.
     /// </summary>
     static void ExtractColourSpaceParameters(DeviceProperties deviceProperties, Dictionary<string, string> featureParameters)
     {
          if (featureParameters.ContainsKey(TW_COOL_X))
               deviceProperties.CoolX = ushort.Parse(featureParameters[TW_COOL_X]);
          if (featureParameters.ContainsKey(TW_COOL_Y))
               deviceProperties.CoolY = ushort.Parse(featureParameters[TW_COOL_Y]);
          if (featureParameters.ContainsKey(TW_TC_PHYSICAL_COOLEST))
               deviceProperties.TcPhysicalCoolest = int.Parse(featureParameters[TW_TC_PHYSICAL_COOLEST]);
          if (featureParameters.ContainsKey(TW_COOL_RATED_LM))
               deviceProperties.CoolRatedLm = int.Parse(featureParameters[TW_COOL_RATED_LM]);
          if (featureParameters.ContainsKey(TW_COOL_RATED_CURRENT))
               deviceProperties.CoolRatedCurrent = int.Parse(featureParameters[TW_COOL_RATED_CURRENT]);
     }

     /// <summary>
     /// Copies the warm end-point data, mirroring ExtractColourSpaceParameters: the chromaticity
     /// coordinates as ushort, and the physical warmest Tc, rated lumens and rated current as int.
     /// </summary>
     static void ExtractOperationSpaceParameters(DeviceProperties deviceProperties, Dictionary<string, string> featureParameters)
     {
          if (featureParameters.ContainsKey(TW_WARM_X))
               deviceProperties.WarmX = ushort.Parse(featureParameters[TW_WARM_X]);
          if (featureParameters.ContainsKey(TW_WARM_Y))
               deviceProperties.WarmY = ushort.Parse(featureParameters[TW_WARM_Y]);
          if (featureParameters.ContainsKey(TW_TC_PHYSICAL_WARMEST))
               deviceProperties.TcPhysicalWarmest = int.Parse(featureParameters[TW_TC_PHYSICAL_WARMEST]);
          if (featureParameters.ContainsKey(TW_WARM_RATED_LM))
               deviceProperties.WarmRatedLm = int.Parse(featureParameters[TW_WARM_RATED_LM]);
          if (featureParameters.ContainsKey(TW_WARM_RATED_CURRENT))
               deviceProperties.WarmRatedCurrent = int.Parse(featureParameters[TW_WARM_RATED_CURRENT]);
     }

     #endregion
}
