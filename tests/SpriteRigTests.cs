using System;
using System.Reflection;
using Brimenix.AutoSpriteRig;
using UnityEngine;
using Xunit;

namespace Fenberio.Tests
{
    public class SpriteRigTests
    {
        [Fact]
        public void MotionDriverTogglesMovingAndAttackRaisesItsEvents()
        {
            PlayerLoop.Reset();
            var character = new GameObject("Character");
            character.SetActive(false);
            var animator = character.AddComponent<Animator>();
            var rig = character.AddComponent<AutoSpriteRig>();
            SetField(rig, "animator", animator);
            character.AddComponent<AutoSpriteMotionDriver>();
            character.SetActive(true);
            int impacts = 0;
            rig.AttackImpact.AddListener(() => impacts++);
            rig.AttackImpactTriggered += () => impacts += 10;

            PlayerLoop.Frame();
            Assert.False(animator.GetBool("Moving"));
            character.transform.position += new Vector3(0.2f, 0f, 0f);
            PlayerLoop.Frame();
            Assert.True(animator.GetBool("Moving"));
            PlayerLoop.Frame();
            Assert.False(animator.GetBool("Moving"));

            rig.TriggerAttack();
            Assert.True(animator.GetBool("Attack"));
            rig.NotifyAttackImpact();
            Assert.Equal(11, impacts);
        }

        private static void SetField(object target, string name, object value) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }
}
