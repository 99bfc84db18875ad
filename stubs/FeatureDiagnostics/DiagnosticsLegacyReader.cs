// Stand-in for the maker's legacy diagnostics reader (FeatureDiagnostics). The catalogue's
// diagnostics file is a plain XML list of values, each naming its field in the device's layout:
//   <Diagnostics>
//     <Value Name="Operating hours" DataContainer="MB1" Field="OperatingTime" />
//   </Diagnostics>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CommLayerInterface;

namespace FeatureDiagnostics
{
    public class DiagnosticsLegacyValue
    {
        public string Name { get; set; }

        public string DataContainer { get; set; }

        public string Field { get; set; }

        /// <summary>
        /// The bytes read from the device; null until read.
        /// </summary>
        public byte[] Data { get; set; }
    }

    public class DiagnosticsLegacyReader
    {
        private readonly DeviceLayerInterface.IMemoryBankLoader _loader;

        public DiagnosticsLegacyReader(DeviceLayerInterface.IMemoryBankLoader loader)
        {
            _loader = loader;
        }

        /// <summary>
        /// Raised for every value read, with the device's answer.
        /// </summary>
        public event EventHandler<DataChangedEventArgs> ReadDone;

        public IList<DiagnosticsLegacyValue> GetDiagnosticsStructureFromXml(string xml)
        {
            return XElement.Parse(xml).Elements("Value").Select(value => new DiagnosticsLegacyValue
            {
                Name = (string)value.Attribute("Name"),
                DataContainer = (string)value.Attribute("DataContainer"),
                Field = (string)value.Attribute("Field")
            }).ToList();
        }

        /// <summary>
        /// Reads each value through the memory bank loader, which must hold a layout with its field.
        /// </summary>
        public void ReadDiagnosticsValuesFromDriver(IList<DiagnosticsLegacyValue> structure, NetworkLayout.NetworkNode node)
        {
            foreach (var value in structure)
            {
                _loader.DataContainerRead(node, value.DataContainer, value.Field, (sender, e) =>
                {
                    value.Data = e.Message.Data;
                    ReadDone?.Invoke(this, e);
                });
            }
        }
    }
}
