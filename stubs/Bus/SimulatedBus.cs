// Stand-in for the DALI bus, its interface hardware and the NFC reader: the devices the host has
// put on them, and the thread that delivers their answers after the request has returned, in order.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommLayerInterface;
using NetworkLayout;

namespace DaliBus
{
    public static class SimulatedBus
    {
        private static readonly object _lock = new object();
        private static readonly List<SimulatedDevice> _devices = new List<SimulatedDevice>();
        private static readonly Dictionary<CommType, Layout> _layouts = new Dictionary<CommType, Layout>();

        /// <summary>
        /// How long an answer takes at least, from the request on; as on a real bus, the caller has
        /// returned and subscribed by then.
        /// </summary>
        private static readonly TimeSpan _latency = TimeSpan.FromMilliseconds(10);
        private static readonly ManualResetEventSlim _answersFlow = new ManualResetEventSlim(true);
        private static readonly BlockingCollection<Action> _answers;
        private static readonly Thread _answerThread;

        static SimulatedBus()
        {
            _answers = new BlockingCollection<Action>();
            _answerThread = new Thread(DeliverAnswers) { IsBackground = true, Name = "Simulated bus" };
            _answerThread.Start();
            CreateLayouts();
        }

        /// <summary>
        /// The bus that the communication manager currently talks to.
        /// </summary>
        public static CommType CommType { get; set; } = CommType.CAN;

        /// <summary>
        /// While true the bus delivers no answer; they follow in order once it is false again.
        /// </summary>
        public static bool HoldAnswers
        {
            get { return !_answersFlow.IsSet; }
            set { if (value) _answersFlow.Reset(); else _answersFlow.Set(); }
        }

        public static IReadOnlyList<SimulatedDevice> Devices
        {
            get { lock (_lock) return _devices.ToList(); }
        }

        /// <summary>
        /// Puts a device on its bus; its memory banks as they are now are what a reset returns to.
        /// </summary>
        public static void Add(SimulatedDevice device)
        {
            device.RememberFirstContent();
            lock (_lock) _devices.Add(device);
        }

        public static void Remove(SimulatedDevice device)
        {
            lock (_lock) _devices.Remove(device);
        }

        /// <summary>
        /// Delivers the answers still under way, then takes every device off, empties the layouts and
        /// switches back to CAN.
        /// </summary>
        public static void Reset()
        {
            HoldAnswers = false;
            if (Thread.CurrentThread != _answerThread)
            {
                var delivered = new ManualResetEventSlim(false);
                Post(delivered.Set);
                delivered.Wait(TimeSpan.FromSeconds(5));
            }

            lock (_lock) _devices.Clear();
            CreateLayouts();
            CommType = CommType.CAN;
        }

        internal static Layout LayoutOf(CommType commType)
        {
            lock (_lock) return _layouts[commType];
        }

        /// <summary>
        /// The placed devices on the current bus that a node's address reaches: one short address,
        /// or all of them for the broadcast address and for nodes without a DALI address.
        /// </summary>
        internal static List<SimulatedDevice> At(NetworkNode node)
        {
            var address = (node?.Address as DaliAddress)?.Address ?? DaliAddress.BroadCastAddress.Address;
            lock (_lock)
            {
                return _devices
                    .Where(d => d.Bus == CommType && d.Placed)
                    .Where(d => address == DaliAddress.BroadCastAddress.Address || d.ShortAddress == address)
                    .OrderBy(d => d.ShortAddress ?? byte.MaxValue)
                    .ToList();
            }
        }

        /// <summary>
        /// Queues an answer; it runs on the bus thread after every answer queued before it.
        /// </summary>
        internal static void Post(Action answer)
        {
            var due = DateTime.UtcNow + _latency;
            _answers.Add(() =>
            {
                var wait = due - DateTime.UtcNow;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                answer();
            });
        }

        private static void DeliverAnswers()
        {
            foreach (var answer in _answers.GetConsumingEnumerable())
            {
                try
                {
                    _answersFlow.Wait();
                    answer();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Bus stand-in: an answer handler failed: " + e);
                }
            }
        }

        private static void CreateLayouts()
        {
            lock (_lock)
            {
                _layouts[CommType.CAN] = new Layout(new NetworkNode(ProtocolType.Dali)
                {
                    Name = "DALI interface",
                    Address = new DaliAddress(DaliAddress.BroadCastAddress.Address)
                });
                _layouts[CommType.Nfc] = new Layout(new NetworkNode(ProtocolType.Osp) { Name = "NFC reader" });
            }
        }
    }
}
