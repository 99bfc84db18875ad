/*
 * Tells a node to store its settings to non-volatile memory through a generic command entry of its
 * data container. Five writes go out in order: a value to the lock address, sixteen zero parameter
 * bytes, the command byte, its checksum, then the unlock byte. Only the last write carries a
 * callback, and completion is raised once its reply echoes the unlock byte.
 */
using System;
using System.Threading;
using CommLayer;
using CommLayerInterface;
using NetworkLayout;
using Utility;

class GenericCommandProtocol : ProtocolHandlerBase
{
    const UInt16 GENERIC_COMMAND_ENTRY = 0xC802;

    const byte LOCK_ADDR = 0x02;
    const byte UNLOCK_BYTE = 0x55;
    const byte LOCK_BYTE = 0xFF;
    const byte PARAM_ADDR = 0x04;
    const byte COMMAND_ADDR = 0x0C;
    const byte CHECKSUM_ADDR = 0x0D;
    const byte STORE_TO_EEPROM_COMMAND = 0x0C;

    internal override void Start(NetworkNode node)
    {
        StoreSubmbToNvram(node);
    }

    private void StoreSubmbToNvram(NetworkNode node)
    {
        ICommunicationManager commManager = CommunicationManager.Instance;
        // The checksum covers the command byte with no parameter bytes.
        var checkSum = Calculation.CalculateCheckSum(new byte[] { STORE_TO_EEPROM_COMMAND }, new byte[] { });
        commManager.DataContainerWrite(node, GENERIC_COMMAND_ENTRY, LOCK_ADDR, new byte[] { 0xB0 });
        commManager.DataContainerWrite(node, GENERIC_COMMAND_ENTRY, PARAM_ADDR, new byte[16]);
        commManager.DataContainerWrite(node, GENERIC_COMMAND_ENTRY, COMMAND_ADDR, new byte[] { STORE_TO_EEPROM_COMMAND });
        commManager.DataContainerWrite(node, GENERIC_COMMAND_ENTRY, CHECKSUM_ADDR, new byte[] { checkSum });
        commManager.DataContainerWrite(node, GENERIC_COMMAND_ENTRY, LOCK_ADDR, new byte[] { UNLOCK_BYTE }, OnResultEntryCommand);
    }

    private void OnResultEntryCommand(CommunicationMessage message)
    {
        if (message == null)
            return;

        if (message.Data[0] == UNLOCK_BYTE)
        {
            // Blocks the reply thread for one second before signalling completion.
            Thread.Sleep(1000);
            RaiseStoreCompleted();
        }
    }
}
