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

        [Fact]
        public void LayeredRigIsCompleteWithBodyArmsAndShoulders()
        {
            PlayerLoop.Reset();
            var layered = new GameObject("Character").AddComponent<AutoSpriteLayeredRig>();
            Transform Bone(string field, Transform parent)
            {
                var bone = new GameObject(field).transform;
                bone.SetParent(parent, false);
                SetField(layered, field, bone);
                return bone;
            }
            void Layer(string field, Transform bone)
            {
                var renderer = new GameObject(field).AddComponent<SpriteRenderer>();
                renderer.transform.SetParent(bone, false);
                SetField(layered, field, renderer);
            }

            Transform body = Bone("bodyBone", Bone("rootBone", layered.transform));
            Layer("bodyRenderer", body);
            Layer("leftArmRenderer", Bone("leftShoulder", body));
            Assert.False(layered.IsComplete);
            Layer("rightArmRenderer", Bone("rightShoulder", body));
            Assert.True(layered.IsComplete);
            Assert.False(layered.HasSegmentedArms);

            foreach (string side in new[] { "left", "right" })
            {
                Transform shoulder = side == "left" ? layered.LeftShoulder : layered.RightShoulder;
                Layer(side + "UpperArmRenderer", shoulder);
                Transform elbow = Bone(side + "Elbow", shoulder);
                Layer(side + "ForearmRenderer", elbow);
                Layer(side + "HandRenderer", Bone(side + "Hand", elbow));
            }

            Assert.True(layered.HasSegmentedArms);
            Assert.Equal("leftUpperArmRenderer", layered.LeftArmVisual.name);
        }

        private static void SetField(object target, string name, object value) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }
}
