// Stand-in for the maker's Utility module: constants, the checksum of the generic command
// protocol, a result event and a cancellation flag.
using System.Linq;

namespace Utility
{
    public static class Constants
    {
        public const bool CTRUE = true;
        public const bool CFALSE = false;

        /// <summary>
        /// The short address that a moved device goes back to.
        /// </summary>
        public const byte MovementDevicePreviousShortAddress = 63;

        /// <summary>
        /// The command that resets a device, and the data it takes.
        /// </summary>
        public const int MovementBankLocation = 0x20;
        public const int MovementDeviceResetData = 0x00;
    }

    public static class Calculation
    {
        /// <summary>
        /// The two's complement of the byte sum of both buffers, so that data and checksum add up to
        /// zero.
        /// </summary>
        public static byte CalculateCheckSum(byte[] data1, byte[] data2)
        {
            return (byte)(0x100 - data1.Concat(data2).Sum(b => b) % 0x100);
        }
    }
}

namespace Utility.EventArgs
{
    public class ResultEventArgs : System.EventArgs
    {
        public ResultEventArgs(bool result, object arg2, object arg3)
        {
            Result = result;
        }

        public bool Result { get; }
    }
}

namespace Utility.Types
{
    public class CancellationToken
    {
        public bool IsCancellationRequested { get; set; }
    }
}
