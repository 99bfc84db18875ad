/*
 * Deserializes a two-product catalogue with XmlSerializer and checks that GetSupportedDevice
 * matches only when both product name and factory firmware version agree, giving null otherwise.
 * It also checks that the Name attribute surfaces as ShortName and FileVersion as Version.
 */
using System.IO;
using System.Xml.Serialization;
using Xunit;

namespace DevLayer.Tests
{
    public class SupportedDevicesTests
    {
        private const string Products = @"<Products FileVersion=""2"">
  <Product Name=""D40""><ProductName>Driver 40</ProductName><FactoryFirmwareVersion>1.0</FactoryFirmwareVersion></Product>
  <Product Name=""D75""><ProductName>Driver 75</ProductName><FactoryFirmwareVersion>2.1</FactoryFirmwareVersion></Product>
</Products>";

        [Fact]
        public void A_product_is_found_by_name_and_factory_version_only()
        {
            var collection = (SupportedDevicesCollection)new XmlSerializer(typeof(SupportedDevicesCollection))
                .Deserialize(new StringReader(Products));

            var product = collection.GetSupportedDevice("Driver 75", "2.1");
            Assert.Equal("D75", product.ShortName);
            Assert.Equal("2", collection.Version);
            // The right name with the wrong version, and an unknown name with a listed version,
            // both give null.
            Assert.Null(collection.GetSupportedDevice("Driver 75", "1.0"));
            Assert.Null(collection.GetSupportedDevice("Driver 99", "2.1"));
        }
    }
}
