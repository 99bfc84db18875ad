// Stand-in for the maker's CommLayerInterface module: the bus types, the messages the bus answers
// with, and the event data of the communication layer.
using System.Collections.Generic;

namespace CommLayerInterface
{
    /// <summary>
    /// CAN is the DALI interface; Nfc the reader that serves the NFC activities.
    /// </summary>
    public enum CommType
    {
        CAN,
        Nfc
    }

    public enum CommunicationResult
    {
        Ok,
        NoAnswer,
        Refused
    }

    public enum CommissioningStatus
    {
        Ok,
        Failed
    }

    public enum ReadWriteStatus
    {
        None,
        ReadOnly
    }

    public enum Responses
    {
        Successful,
        Failed
    }

    public enum ResultState
    {
        ACCEPTED,
        REJECTED
    }

    public enum StatusResultValue
    {
        OK,
        WARNING,
        WPMemoryBankException
    }

    /// <summary>
    /// One answer of the bus: the request it belongs to and the data that came back.
    /// </summary>
    public class CommunicationMessage
    {
        public CommunicationMessage(int transactionId, ushort dc, byte addr, int[] cmd, byte[] data, CommunicationResult result)
        {
            TransactionId = transactionId;
            DC = dc;
            Addr = addr;
            Cmd = cmd;
            Data = data;
            Result = result;
        }

        public int TransactionId { get; }

        public ushort DC { get; }

        public byte Addr { get; }

        public int[] Cmd { get; }

        public byte[] Data { get; set; }

        public CommunicationResult Result { get; }
    }

    public class DataChangedEventArgs : System.EventArgs
    {
        public DataChangedEventArgs(CommunicationMessage message)
        {
            Message = message;
        }

        public CommunicationMessage Message { get; }
    }

    public class TransactionIdAssignedEventArgs : System.EventArgs
    {
        public TransactionIdAssignedEventArgs(int transactionId)
        {
            TransactionId = transactionId;
        }

        public int TransactionId { get; }
    }

    public class StatusEventArgs : System.EventArgs
    {
        public StatusEventArgs(bool result, bool cancelled)
        {
            Result = result;
            Cancelled = cancelled;
        }

        public bool Result { get; set; }

        public bool Cancelled { get; }
    }

    public class InitializeFinalizeStatusEventArgs : StatusEventArgs
    {
        public InitializeFinalizeStatusEventArgs(bool result, bool cancelled) : base(result, cancelled)
        {
        }

        public StatusResultValue StatusResult { get; set; }

        public List<ushort> MemoryBankIds { get; set; } = new List<ushort>();
    }

    public class CommissioningResultEventArgs : System.EventArgs
    {
        public CommissioningResultEventArgs(CommissioningStatus resultStatus, IEnumerable<byte> commissionedDevices)
        {
            ResultStatus = resultStatus;
            CommissionedDevices = commissionedDevices;
        }

        public CommissioningStatus ResultStatus { get; }

        public IEnumerable<byte> CommissionedDevices { get; }
    }

    public class ScanByRandomAddressAndCommissionEventArgs : System.EventArgs
    {
        public ScanByRandomAddressAndCommissionEventArgs(bool success, Dictionary<byte, bool> shortAddresses)
        {
            Success = success;
            ShortAddresses = shortAddresses;
        }

        public bool Success { get; }

        public Dictionary<byte, bool> ShortAddresses { get; }
    }

    public class ScanSingleDeviceAndCommissionEventArgs : System.EventArgs
    {
        public ScanSingleDeviceAndCommissionEventArgs(bool success, byte? shortAddress)
        {
            Success = success;
            ShortAddress = shortAddress;
        }

        public bool Success { get; }

        public byte? ShortAddress { get; }
    }

    public class DiscoverResultEventArgs : System.EventArgs
    {
    }

    public class IdentifyResultEventArgs : System.EventArgs
    {
        public IdentifyResultEventArgs(ResultState status)
        {
            Status = status;
        }

        public ResultState Status { get; }
    }
}
