namespace EvteFen
{
    using System;

    /// <summary>
    /// Provides data for the client disconnection that occured on the binary communications channel.
    /// </summary>
    public class BinaryChannelClientDisconnectedEventArgs : EventArgs
    {

    }
}
