/*
 * Assigns a new short address to a node by sending commands 0x09 and 0x0A and tracking which
 * replies are still outstanding. When both have replied, the node's address is updated and
 * AddressSetChanged fires. The node, target address and pending list are instance fields, so an
 * assignment started before earlier replies arrive replaces them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommLayer;
using CommLayerInterface;
using DeviceLayerInterface;
using NetworkLayout;

internal class ShortAddressAssigner
{
    private readonly ICommunicationManager _commManager;
    private readonly List<int> _messageQueue;
    private byte _newShortAddress;
    private NetworkNode _node;

    internal ShortAddressAssigner(ICommunicationManager commManager)
    {
        _commManager = commManager;
        _messageQueue = new List<int>();
    }

    internal event EventHandler<AddressSetEventArgs> AddressSetChanged;

    internal void AssignShortAddress(NetworkNode node, byte newShortAddress)
    {
        _node = node;
        _newShortAddress = newShortAddress;
        // The address is shifted left one bit with the low bit set, so 5 becomes 0x0B.
        var adrToWrite = (byte) ((newShortAddress << 1) | 0x01);

        _messageQueue.Clear();
        _messageQueue.Add(0x09);
        _messageQueue.Add(0x0A);
        _commManager.CmdWrite(node, new[] {0x09}, new byte[] {adrToWrite},
            Eop, null);
        _commManager.CmdWrite(node, new[] {0x0A}, new byte[1],
            Eop, null);
    }

    private void Eop(CommunicationMessage message)
    {
        _messageQueue.Remove(message.Cmd[0]);
        if (_messageQueue.Any())
            return;
        ((DaliAddress) _node.Address).Address = _newShortAddress;
        SetComplete(_node);
    }

    private void SetComplete(NetworkNode node)
    {
        var handler = AddressSetChanged;
        handler?.Invoke(this, new AddressSetEventArgs {NetworkNode = node});
    }
}
