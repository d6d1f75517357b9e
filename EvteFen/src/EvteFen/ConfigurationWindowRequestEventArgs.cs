/*
 * Adds no members to EventArgs, so it carries no data.
 */
namespace EvteFen
{
    using System;

    public class ConfigurationWindowRequestEventArgs : EventArgs
    {
    }
}
