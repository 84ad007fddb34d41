/*
 * Tracks one applied status on a character: its definition, the object that last applied it, its
 * stack count and the time left. Reapply merges a repeat application by the definition's stack
 * mode, and Advance counts time down, reporting expiry.
 */
using UnityEngine;

namespace Fenberio.Combat
{
    public sealed class CharacterStatusInstance
    {
        public CharacterStatusDefinition Definition { get; }
        public Object Source { get; private set; }
        public int Stacks { get; private set; }
        public float RemainingDuration { get; private set; }
        public bool IsPermanent => Definition == null || Definition.IsPermanent;

        internal CharacterStatusInstance(CharacterStatusDefinition definition, Object source, int stacks)
        {
            Definition = definition;
            Source = source;
            // Requested stacks are clamped into 1..MaxStacks; asking for 5 with a limit of 3
            // starts at 3.
            Stacks = Mathf.Clamp(stacks, 1, definition.MaxStacks);
            RefreshDuration();
        }

        internal void Reapply(Object source, int stacks)
        {
            // A null source keeps the previous applier.
            if (source != null)
                Source = source;

            int amount = Mathf.Max(1, stacks);
            // Add mode sums and caps (2 stacks plus 3 with limit 4 gives 4); Replace mode takes
            // the new amount. Any other mode keeps the count, but every mode refreshes the timer
            // below.
            switch (Definition.StackMode)
            {
                case CharacterStatusStackMode.AddStacksAndRefresh:
                    Stacks = Mathf.Min(Definition.MaxStacks, Stacks + amount);
                    break;

                case CharacterStatusStackMode.ReplaceStacksAndRefresh:
                    Stacks = Mathf.Clamp(amount, 1, Definition.MaxStacks);
                    break;
            }

            RefreshDuration();
        }

        internal bool Advance(float deltaTime)
        {
            if (IsPermanent)
                return false;

            // Negative deltas count as zero and the timer floors at zero, so once expired every
            // later call keeps returning true.
            RemainingDuration = Mathf.Max(0f, RemainingDuration - Mathf.Max(0f, deltaTime));
            return RemainingDuration <= 0f;
        }

        private void RefreshDuration()
        {
            // Permanent statuses store -1, which Advance never touches because it returns early
            // for them.
            RemainingDuration = Definition.IsPermanent ? -1f : Definition.Duration;
        }
    }
}
