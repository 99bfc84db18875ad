/*
 * Protocol handler that writes nothing and reports completion at once.
 */
using NetworkLayout;

class DefaultProtocol : ProtocolHandlerBase
{
    internal override void Start(NetworkNode node)
    {
        RaiseStoreCompleted();
    }
}
