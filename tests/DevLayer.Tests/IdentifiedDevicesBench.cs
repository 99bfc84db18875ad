using System.Linq;
using ActivitiesInterface;
using ActivityContents;
using DevLayer.Activity;
using DeviceLayerInterface;
using NetworkLayout;
using Xunit;

namespace DevLayer.Tests
{
    /// <summary>
    /// Helpers of the addressing, access level, diagnostics and device properties tests: the devices
    /// as the host gets them, by identification.
    /// </summary>
    public abstract class IdentifiedDevicesBench : Bench
    {
        /// <summary>
        /// Identifies (and commissions) every device on the bus; the identification must succeed.
        /// </summary>
        protected static IdentifyDeviceActivityContent Identify()
        {
            var content = new IdentifyDeviceActivityContent { CommissionAll = true };
            Assert.IsType<SuccessPurpose>(Run(new IdentifyDeviceActivity(content, false, false, ApplicationProfile.Expert)));
            return content;
        }

        /// <summary>
        /// The loaded device of that product name.
        /// </summary>
        protected static Device Loaded(string name)
        {
            return DeviceLayer.GetInstance.GetPhysicalDevices().Cast<Device>().Single(d => d.DisplayName == name);
        }

        protected static byte Address(NetworkNode node)
        {
            return ((DaliAddress)node.Address).Address;
        }
    }
}
