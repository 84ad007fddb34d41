/*
 * A read-only record of one damage hit, carrying the damaged target, the attacker's health and
 * attack, the amount, and whether hit reactions should play (true unless the caller passes false).
 */
namespace Fenberio.Combat
{
    public readonly struct CharacterDamageEvent
    {
        public CharacterDamageEvent(
            CharacterHealth target,
            CharacterHealth sourceOwner,
            CharacterAttack sourceAttack,
            float amount,
            bool triggersHitReactions = true)
        {
            Target = target;
            SourceOwner = sourceOwner;
            SourceAttack = sourceAttack;
            Amount = amount;
            TriggersHitReactions = triggersHitReactions;
        }

        public CharacterHealth Target { get; }
        public CharacterHealth SourceOwner { get; }
        public CharacterAttack SourceAttack { get; }
        public float Amount { get; }
        public bool TriggersHitReactions { get; }
    }
}
