/*
 * Runs a one-character scene on a player loop that is stepped by hand. The rig's animator is set
 * by reflection while the object is inactive, so it is in place before activation. Each step moves
 * the transform or calls the rig, then prints the animator's Moving and Attack flags. The layered
 * rig then gets bones and sprite layers in three stages, with its flags printed after each stage.
 * Names passed to SetField must match the components' private fields.
 */
using System;
using System.Reflection;
using Brimenix.AutoSpriteRig;
using UnityEngine;

// Moves a GameObject carrying an AutoSpriteRig and an AutoSpriteMotionDriver, triggers an attack,
// and assembles an AutoSpriteLayeredRig, printing what the components compute.
// Usage: dotnet run --project examples/SpriteRig [STEP] (units moved per frame while walking; default 0.2)
float step = args.Length > 0 ? float.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture) : 0.2f;
// Resets the shared loop before any object is made, as GameHost.Start does before it loads a
// scene.
PlayerLoop.Reset();

var character = new GameObject("Character");
character.SetActive(false);
var animator = character.AddComponent<Animator>();
var rig = character.AddComponent<AutoSpriteRig>();
SetField(rig, "animator", animator);
character.AddComponent<AutoSpriteMotionDriver>();
character.SetActive(true);
rig.AttackImpactTriggered += () => Console.WriteLine("  impact event raised");

void Report(string what) => Console.WriteLine(
    $"{what,-22} x={character.transform.position.x,5:0.00}  Moving={animator.GetBool("Moving")}  Attack={animator.GetBool("Attack")}");

PlayerLoop.Frame();
Report("standing");
for (int i = 0; i < 3; i++)
{
    // The move is made before the frame runs, so that frame sees it; starting from the origin, the
    // default step puts x at 0.2, 0.4 and 0.6.
    character.transform.position += new Vector3(step, 0f, 0f);
    PlayerLoop.Frame();
    Report($"walking (frame {i + 1})");
}

// One more frame runs with no move after the walk.
PlayerLoop.Frame();
Report("stopped");
rig.TriggerAttack();
Report("attack triggered");
rig.NotifyAttackImpact();

var layered = character.AddComponent<AutoSpriteLayeredRig>();
Console.WriteLine($"layered rig, empty:    IsComplete={layered.IsComplete}  HasSegmentedArms={layered.HasSegmentedArms}  HasMultiBoneArms={layered.HasMultiBoneArms}");
Transform Bone(string name, Transform parent)
{
    var bone = new GameObject(name).transform;
    bone.SetParent(parent, false);
    // The field name is the bone name with its first letter lowered: RootBone sets rootBone, and
    // LeftElbow sets leftElbow.
    SetField(layered, char.ToLowerInvariant(name[0]) + name.Substring(1), bone);
    return bone;
}

SpriteRenderer Layer(string field, Transform bone)
{
    var renderer = new GameObject(field).AddComponent<SpriteRenderer>();
    renderer.transform.SetParent(bone, false);
    SetField(layered, field, renderer);
    return renderer;
}

Transform root = Bone("RootBone", character.transform);
Transform body = Bone("BodyBone", root);
Layer("bodyRenderer", body);
Layer("leftArmRenderer", Bone("LeftShoulder", body));
Layer("rightArmRenderer", Bone("RightShoulder", body));
Console.WriteLine($"layered rig, body and static arms: IsComplete={layered.IsComplete}  LeftArmVisual={layered.LeftArmVisual.name}  HasSegmentedArms={layered.HasSegmentedArms}");
// The upper arm layers hang on the shoulder bones already made, which are read back through the
// rig's properties.
Layer("leftUpperArmRenderer", layered.LeftShoulder);
Layer("leftForearmRenderer", Bone("LeftElbow", layered.LeftShoulder));
Layer("leftHandRenderer", Bone("LeftHand", layered.LeftElbow));
Layer("rightUpperArmRenderer", layered.RightShoulder);
Layer("rightForearmRenderer", Bone("RightElbow", layered.RightShoulder));
Layer("rightHandRenderer", Bone("RightHand", layered.RightElbow));
Console.WriteLine($"layered rig, segmented arms: IsComplete={layered.IsComplete}  LeftArmVisual={layered.LeftArmVisual.name}  RightArmVisual={layered.RightArmVisual.name}  HasSegmentedArms={layered.HasSegmentedArms}  HasMultiBoneArms={layered.HasMultiBoneArms}");

// The editor pipeline fills these serialized references; here they are set by name, as a scene load would.
static void SetField(object target, string name, object value) =>
    target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
