// Stand-in for the maker's communication layer (CommLayer): it sends requests to the devices of the
// bus stand-in that a node's address reaches, and delivers their answers on the bus thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommLayerInterface;
using DaliBus;
using NetworkLayout;

namespace CommLayer
{
    public interface ICommunicationManager
    {
        CommType CurrentCommType { get; }

        Layout GetNetworkLayout(CommType commType);

        void CmdWrite(NetworkNode node, int[] cmd, byte[] data, Action<CommunicationMessage> callback = null,
            Action<int> transactionIdAssigned = null);

        void DataContainerRead(NetworkNode node, ushort dc, byte addr, byte length, Action<CommunicationMessage> callback,
            Action<int> transactionIdAssigned = null);

        void DataContainerWrite(NetworkNode node, ushort dc, byte addr, byte[] data, Action<CommunicationMessage> callback = null,
            Action<int> transactionIdAssigned = null);
    }

    public class CommunicationManager : ICommunicationManager
    {
        private static int _lastTransactionId;

        private CommunicationManager()
        {
        }

        public static ICommunicationManager Instance { get; } = new CommunicationManager();

        public CommType CurrentCommType => SimulatedBus.CommType;

        public Layout GetNetworkLayout(CommType commType)
        {
            return SimulatedBus.LayoutOf(commType);
        }

        public void CmdWrite(NetworkNode node, int[] cmd, byte[] data, Action<CommunicationMessage> callback = null,
            Action<int> transactionIdAssigned = null)
        {
            Send(node, transactionIdAssigned, callback, (transactionId, devices) =>
            {
                var results = devices.Select(device => device.Command(cmd[0], data)).ToList();
                return new CommunicationMessage(transactionId, 0, 0, cmd, data, Combine(results));
            });
        }

        public void DataContainerRead(NetworkNode node, ushort dc, byte addr, byte length, Action<CommunicationMessage> callback,
            Action<int> transactionIdAssigned = null)
        {
            Send(node, transactionIdAssigned, callback, (transactionId, devices) =>
            {
                byte[] data = new byte[0];
                var result = devices.Any() ? devices.First().Read(dc, addr, length, out data) : CommunicationResult.NoAnswer;
                return new CommunicationMessage(transactionId, dc, addr, null, data, result);
            });
        }

        public void DataContainerWrite(NetworkNode node, ushort dc, byte addr, byte[] data, Action<CommunicationMessage> callback = null,
            Action<int> transactionIdAssigned = null)
        {
            var written = (byte[])data.Clone();
            Send(node, transactionIdAssigned, callback, (transactionId, devices) =>
            {
                var results = devices.Select(device => device.Write(dc, addr, written)).ToList();
                return new CommunicationMessage(transactionId, dc, addr, null, written, Combine(results));
            });
        }

        /// <summary>
        /// The request reaches the devices when its turn comes on the bus thread; the transaction id
        /// is reported first, then the answer.
        /// </summary>
        private static void Send(NetworkNode node, Action<int> transactionIdAssigned, Action<CommunicationMessage> callback,
            Func<int, List<SimulatedDevice>, CommunicationMessage> request)
        {
            var transactionId = Interlocked.Increment(ref _lastTransactionId);
            SimulatedBus.Post(() =>
            {
                var answer = request(transactionId, SimulatedBus.At(node));
                transactionIdAssigned?.Invoke(transactionId);
                callback?.Invoke(answer);
            });
        }

        private static CommunicationResult Combine(List<CommunicationResult> results)
        {
            if (!results.Any()) return CommunicationResult.NoAnswer;
            return results.All(r => r == CommunicationResult.Ok) ? CommunicationResult.Ok : CommunicationResult.Refused;
        }
    }
}
