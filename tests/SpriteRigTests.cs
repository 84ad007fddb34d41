/*
 * Checks that the motion driver switches the animator's Moving flag from how far the character
 * moved since the last frame, and that the rig's attack call sets the Attack trigger. The rig and
 * the driver share the one Animator that the test hands to the rig.
 */
using Brimenix.AutoSpriteRig;
using Fenberio.Host;
using UnityEngine;
using Xunit;

namespace Fenberio.Tests
{
    public class SpriteRigTests
    {
        [Fact]
        public void MotionDriverTogglesMovingByTheThresholdAndAttackSetsItsTrigger()
        {
            PlayerLoop.Reset();
            var character = new GameObject("Character");
            // The object stays inactive while its components are added, so the rig's animator
            // field is set before the driver wakes and looks for it.
            character.SetActive(false);
            var animator = character.AddComponent<Animator>();
            // The rig's animator, as the generated prefab holds it.
            var rig = HostUi.Set(character.AddComponent<AutoSpriteRig>(), "animator", animator);
            character.AddComponent<AutoSpriteMotionDriver>();
            character.SetActive(true);

            // A first frame with no movement gives the baseline: standing.
            PlayerLoop.Frame();
            Assert.False(animator.GetBool("Moving"));
            character.transform.position += new Vector3(0.2f, 0f, 0f);
            PlayerLoop.Frame();
            Assert.True(animator.GetBool("Moving"));
            // A step slower than the threshold (0.05 units a second) is standing.
            character.transform.position += new Vector3(0.001f, 0f, 0f);
            PlayerLoop.Frame();
            Assert.False(animator.GetBool("Moving"));

            // The trigger reads back as set through GetBool.
            rig.TriggerAttack();
            Assert.True(animator.GetBool("Attack"));
        }
    }
}
