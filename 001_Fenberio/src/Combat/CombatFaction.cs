using System;

namespace Fenberio.Combat
{
    public enum CombatFaction
    {
        Player = 0,
        Neutral = 1,
        Hostile = 2
    }

    [Flags]
    public enum CombatFactionMask
    {
        None = 0,
        Player = 1 << 0,
        Neutral = 1 << 1,
        Hostile = 1 << 2,
        All = Player | Neutral | Hostile
    }

    public static class CombatFactionExtensions
    {
        public static CombatFactionMask ToMask(this CombatFaction faction)
        {
            // Relies on the faction values 0, 1 and 2 matching bit positions in the mask; for
            // example, Hostile (2) gives 1 << 2. A new faction needs a matching mask bit.
            return (CombatFactionMask)(1 << (int)faction);
        }
    }
}
