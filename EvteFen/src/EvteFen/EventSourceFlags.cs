/*
 * Flags enumeration whose only defined member is None, with value zero.
 */
namespace EvteFen;

using System;

[Flags]
public enum EventSourceFlags
{
    None = 0,
}
