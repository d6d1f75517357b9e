/*
 * Carries no data; listeners re-read EasySwitchManager.Devices after it fires.
 */
namespace EvteFen
{
    using System;

    public class EasySwitchUpdatedEventArgs : EventArgs
    {
    }
}
