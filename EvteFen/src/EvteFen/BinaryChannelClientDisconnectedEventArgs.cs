/*
 * Carries no data; it only signals that the channel client lost its connection.
 */
namespace EvteFen
{
    using System;

    public class BinaryChannelClientDisconnectedEventArgs : EventArgs
    {
    }
}
