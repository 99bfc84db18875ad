using System.Linq;
using ActivitiesInterface;
using ActivityContents;
using CommLayer;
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

        /// <summary>
        /// Waits until the bus has delivered every answer to the requests made so far.
        /// </summary>
        protected static void Settle()
        {
            var delivered = false;
            CommunicationManager.Instance.DataContainerRead(null, 0, 0, 0, message => delivered = true);
            WaitUntil(() => delivered, "the bus to deliver its answers");
        }

        protected static byte Address(NetworkNode node)
        {
            return ((DaliAddress)node.Address).Address;
        }
    }
}
