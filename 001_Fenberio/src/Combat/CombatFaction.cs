using System;

namespace Fenberio.Combat
{
    public static class CombatFactionExtensions
    {
        public static CombatFactionMask ToMask(this CombatFaction faction)
        {
            // Relies on each faction value matching its bit position in the mask; for
            // example, Enemy (2) gives 1 << 2. A new faction needs a matching mask bit.
            return (CombatFactionMask)(1 << (int)faction);
        }
    }
}
