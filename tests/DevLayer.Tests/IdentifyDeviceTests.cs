using System.Linq;
using ActivitiesInterface;
using ActivityContents;
using DevLayer.Activity;
using DeviceLayerInterface;
using Xunit;

namespace DevLayer.Tests
{
    public class IdentifyDeviceTests : Bench
    {
        [Fact]
        public void Commission_all_finds_the_devices_on_the_bus()
        {
            Catalogue.Product(1, "Driver 40", "1.0").Product(2, "Driver 75", "2.1");
            Driver("Driver 40", "1.0", null, 7);
            Driver("Driver 40", "1.0", null, 3);
            Driver("Driver 75", "2.1", null, 5);
            var content = new IdentifyDeviceActivityContent { CommissionAll = true };

            var purpose = Run(new IdentifyDeviceActivity(content, false, false, ApplicationProfile.Expert));

            Assert.IsType<SuccessPurpose>(purpose);
            Assert.Equal(3, DeviceLayer.GetInstance.GetPhysicalDevices().Count);
            Assert.NotNull(content.ReadDevice);
            Assert.Same(content.ReadDevice, content.WriteDevice);
        }
    }
}
