/*
 * Tells a node to store its settings to non-volatile memory through a dedicated data container
 * entry. It writes a value to the lock address, the store command to the activation status
 * address, then the unlock byte. The reply to the unlock write drives completion.
 */
using System.Threading;
using CommLayer;
using CommLayerInterface;
using NetworkLayout;

internal class NvramStoreProtocol : ProtocolHandlerBase
{
    private const ushort COMMAND_STORE_TO_NVRAM = 0x5600;

    private const byte LOCK_ADDR = 0x02;
    private const byte UNLOCK_BYTE = 0x55;
    private const byte LOCK_BYTE = 0xFF;
    private const byte ACTIVATION_STATUS_ADDR = 0x04;
    private const byte STORE_TO_EEPROM_COMMAND = 0x01;

    internal override void Start(NetworkNode node)
    {
        StoreSubmbToNvram(node);
    }

    private void StoreSubmbToNvram(NetworkNode node)
    {
        ICommunicationManager commManager = CommunicationManager.Instance;
        commManager.DataContainerWrite(node, COMMAND_STORE_TO_NVRAM, LOCK_ADDR, new byte[] { 0xB0 });
        commManager.DataContainerWrite(node, COMMAND_STORE_TO_NVRAM, ACTIVATION_STATUS_ADDR, new byte[] { STORE_TO_EEPROM_COMMAND });
        commManager.DataContainerWrite(node, COMMAND_STORE_TO_NVRAM, LOCK_ADDR, new byte[] { UNLOCK_BYTE }, OnResultEntryCommand);
    }

    private void OnResultEntryCommand(CommunicationMessage message)
    {
        if (message == null)
            return;

        // Any other first data byte leaves the event unraised, so subscribers get no signal.
        if (message.Data[0] == UNLOCK_BYTE)
        {
            Thread.Sleep(1000);
            RaiseStoreCompleted();
        }
    }
}
