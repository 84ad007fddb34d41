/*
 * Defines the value types that the hybridization flow passes around: which parent each plant part
 * came from, a preview of a pairing with its probability and head sprites, and single and batch
 * outcomes. All are readonly structs, so their default values carry meaning: default inheritance
 * reports IsResolved false and a default result reports not attempted. The preview is the only one
 * holding Unity objects, and its DestroyRuntimeAssets releases them unless they are marked as
 * shared.
 */
using System;
using System.Collections.Generic;
using Fenberio.Farming;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    public readonly struct PlantHybridInheritance
    {
        /// <summary>
        /// Two-flag form, where each part comes from exactly one parent; for example, headFromLeft
        /// true sets HeadFromRight false.
        /// </summary>
        public PlantHybridInheritance(bool headFromLeft, bool bodyFromLeft, bool rootFromLeft)
            : this(headFromLeft, !headFromLeft, bodyFromLeft, !bodyFromLeft, rootFromLeft, !rootFromLeft)
        {
        }

        /// <summary>
        /// Six-flag form, which sets both sides independently, so a part may be marked as coming
        /// from both parents or from neither.
        /// </summary>
        public PlantHybridInheritance(
            bool headFromLeft,
            bool headFromRight,
            bool bodyFromLeft,
            bool bodyFromRight,
            bool rootFromLeft,
            bool rootFromRight)
        {
            // Only constructed values are resolved. default(PlantHybridInheritance) has every flag
            // false, this one included.
            IsResolved = true;
            HeadFromLeft = headFromLeft;
            HeadFromRight = headFromRight;
            BodyFromLeft = bodyFromLeft;
            BodyFromRight = bodyFromRight;
            RootFromLeft = rootFromLeft;
            RootFromRight = rootFromRight;
        }

        public bool IsResolved { get; }

        public bool HeadFromLeft { get; }

        public bool HeadFromRight { get; }

        public bool BodyFromLeft { get; }

        public bool BodyFromRight { get; }

        public bool RootFromLeft { get; }

        public bool RootFromRight { get; }
    }

    public readonly struct PlantHybridPreview
    {
        public PlantHybridPreview(
            PlantDefinition left,
            PlantDefinition right,
            PlantHybridProbability probability,
            Sprite leftHeadSprite,
            Texture2D leftHeadTexture,
            Sprite rightHeadSprite,
            Texture2D rightHeadTexture,
            bool usesSharedAssets = false)
        {
            Left = left;
            Right = right;
            Probability = probability;
            LeftHeadSprite = leftHeadSprite;
            LeftHeadTexture = leftHeadTexture;
            RightHeadSprite = rightHeadSprite;
            RightHeadTexture = rightHeadTexture;
            UsesSharedAssets = usesSharedAssets;
        }

        public PlantDefinition Left { get; }

        public PlantDefinition Right { get; }

        public PlantHybridProbability Probability { get; }

        public Sprite LeftHeadSprite { get; }

        public Texture2D LeftHeadTexture { get; }

        public Sprite RightHeadSprite { get; }

        public Texture2D RightHeadTexture { get; }

        public bool UsesSharedAssets { get; }

        /// <summary>
        /// Both parents must be set and the probability must report itself valid; the sprites are
        /// not checked.
        /// </summary>
        public bool IsValid => Left != null && Right != null && Probability.IsValid;

        /// <summary>
        /// Ties go left, so chances of 0.5 and 0.5 return LeftHeadSprite.
        /// </summary>
        public Sprite DominantSprite => Probability.LeftHeadChance >= Probability.RightHeadChance
            ? LeftHeadSprite
            : RightHeadSprite;

        /// <summary>
        /// Shared assets are left alone; otherwise all four objects are destroyed. Because the
        /// struct is copied by value, every copy refers to the same objects.
        /// </summary>
        public void DestroyRuntimeAssets()
        {
            if (UsesSharedAssets)
            {
                return;
            }

            DestroyObject(LeftHeadSprite);
            DestroyObject(LeftHeadTexture);
            DestroyObject(RightHeadSprite);
            DestroyObject(RightHeadTexture);
        }

        /// <summary>
        /// Deferred Destroy while playing and DestroyImmediate in the editor; null or already
        /// destroyed objects are skipped.
        /// </summary>
        private static void DestroyObject(UnityEngine.Object value)
        {
            if (value == null)
            {
                return;
            }

            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(value);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(value);
            }
        }
    }

    public readonly struct PlantHybridizationResult
    {
        /// <summary>
        /// inheritance defaults to an unresolved value, so results built without it report
        /// IsResolved false.
        /// </summary>
        private PlantHybridizationResult(bool attempted, bool succeeded, string message, ItemDefinition seed, PlantHybridInheritance inheritance = default)
        {
            Attempted = attempted;
            Succeeded = succeeded;
            Message = message;
            ResultSeed = seed;
            Inheritance = inheritance;
        }

        public bool Attempted { get; }

        public bool Succeeded { get; }

        public string Message { get; }

        public ItemDefinition ResultSeed { get; }

        public PlantHybridInheritance Inheritance { get; }

        /// <summary>
        /// Invalid means not attempted: both flags are false and there is no seed.
        /// </summary>
        public static PlantHybridizationResult Invalid(string message)
        {
            return new PlantHybridizationResult(false, false, message, null);
        }

        public static PlantHybridizationResult Success(ItemDefinition seed, string message)
        {
            return new PlantHybridizationResult(true, true, message, seed);
        }

        /// <summary>
        /// Carries the per-part parent flags, so callers can tell which side supplied the head,
        /// body and root.
        /// </summary>
        public static PlantHybridizationResult Success(ItemDefinition seed, string message, PlantHybridInheritance inheritance)
        {
            return new PlantHybridizationResult(true, true, message, seed, inheritance);
        }
    }

    public readonly struct PlantHybridizationBatchResult
    {
        private PlantHybridizationBatchResult(bool attempted, bool succeeded, string message, PlantHybridizationResult[] results)
        {
            Attempted = attempted;
            Succeeded = succeeded;
            Message = message;
            // A null array becomes the empty array, so Results is never null.
            Results = results ?? Array.Empty<PlantHybridizationResult>();
        }

        public bool Attempted { get; }

        public bool Succeeded { get; }

        public string Message { get; }

        public IReadOnlyList<PlantHybridizationResult> Results { get; }

        /// <summary>
        /// With no results this yields the default value: not attempted, not succeeded, null
        /// message and seed, and unresolved inheritance.
        /// </summary>
        public PlantHybridizationResult PrimaryResult => Results != null && Results.Count > 0 ? Results[0] : default;

        public static PlantHybridizationBatchResult Invalid(string message)
        {
            return new PlantHybridizationBatchResult(false, false, message, null);
        }

        public static PlantHybridizationBatchResult Success(PlantHybridizationResult[] results, string message)
        {
            return new PlantHybridizationBatchResult(true, true, message, results);
        }
    }
}
