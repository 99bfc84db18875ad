/*
 * Chooses the store handler for a node. Dali nodes get a handler picked by the store setting, and
 * all other node types get the handler that completes at once.
 */
using NetworkLayout;
using DeviceLayerInterface;
using Languages;

internal static class ProtocolFactory
{
    internal static ProtocolHandlerBase CreateProtocolForNode(NetworkNode node, StoreSubmbToNvram storeSubmbToNvram)
    {
        switch (node.Type)
        {
            case ProtocolType.Dali:
                return GetStoreDataToNvram(storeSubmbToNvram);
        }
        return new DefaultProtocol();
    }

    private static ProtocolHandlerBase GetStoreDataToNvram(StoreSubmbToNvram storeSubmbToNvram)
    {
        switch (storeSubmbToNvram)
        {
            case StoreSubmbToNvram.DaliDevice:
                return new NvramStoreProtocol();
            case StoreSubmbToNvram.SlcDevice:
                return new GenericCommandProtocol();
        }
        // Setting values other than the two listed fall back to the same no-op handler.
        return new DefaultProtocol();
    }
}
