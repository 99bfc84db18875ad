/*
 * Base for store handlers: Start begins work on a node, and subclasses call RaiseStoreCompleted to
 * signal completion.
 */
using System;
using NetworkLayout;

internal abstract class ProtocolHandlerBase
{
    internal event EventHandler StoreDataToEepromCompleted;
    internal abstract void Start(NetworkNode node);

    protected void RaiseStoreCompleted()
    {
        var handler = StoreDataToEepromCompleted;
        handler?.Invoke(this, new EventArgs());
    }
}
