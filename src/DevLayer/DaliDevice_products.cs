/*
 * Data model for an XML product list read and written with XmlSerializer. The root holds a file
 * version attribute and a list of product entries, and a lookup finds an entry by product name and
 * factory firmware version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace DevLayer
{
    [Serializable]
    [XmlRoot(ElementName = "Products")]
    public class SupportedDevicesCollection
    {
        public SupportedDevicesCollection()
        {
            // Starts empty, so a lookup on a new collection returns null instead of failing.
            Items = new List<SupportedDevice>();
        }

        [XmlAttribute(AttributeName = "FileVersion")]
        public string Version { get; set; }

        [XmlElement(ElementName = "Product")]
        public List<SupportedDevice> Items { get; set; }

        public SupportedDevice GetSupportedDevice(string productName, string factoryFirmwareVersion)
        {
            // Both strings must match exactly, using ordinal string equality. The first match
            // wins, and null is returned when none matches.
            return Items.FirstOrDefault(product => product.Name == productName && product.Version == factoryFirmwareVersion);
        }
    }

    [Serializable]
    [XmlRoot(ElementName = "Product")]
    public class SupportedDevice
    {
        public SupportedDevice()
        {
        }

        public SupportedDevice(string productShortName, string productName, string version)
        {
            ShortName = productShortName;
            Version = version;
            Name = productName;
        }

        [XmlAttribute(AttributeName = "Name")]
        public string ShortName { get; set; }

        [XmlElement("ProductName")]
        public string Name { get; set; }

        [XmlElement("FactoryFirmwareVersion")]
        public string Version { get; set; }
    }
}
