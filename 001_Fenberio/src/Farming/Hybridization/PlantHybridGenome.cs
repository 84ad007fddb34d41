/*
 * Holds one hybrid result: the head, body and root parent definitions, snapshot arrays of each
 * role's part assets, the composed sprite and texture, the probability and an optional display
 * name. Constructors chain from fewest to most arguments. The two-part form reuses the body source
 * as root, the middle form pulls each role's parts from its source's GetHybridPartAssets, and the
 * full form copies every part list into a null-free array. The primary-part getters and
 * DisplayName fall back to source data when the lists or the configured name are empty.
 */
using System;
using System.Collections.Generic;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    /// <summary>
    /// 一个杂交结果：头/身/根来自不同亲本，并保存像素级拼合贴图。
    /// </summary>
    public sealed class PlantHybridGenome
    {
        /// <summary>
        /// Root comes from bodySource, so RootParts holds the body parent's root-kind parts.
        /// </summary>
        public PlantHybridGenome(
            string hybridId,
            PlantDefinition headSource,
            PlantDefinition bodySource,
            Sprite composedSprite,
            Texture2D composedTexture,
            PlantHybridProbability probability,
            bool composedAssetsShared = false,
            string configuredDisplayName = null)
            : this(hybridId, headSource, bodySource, bodySource, composedSprite, composedTexture, probability, composedAssetsShared, configuredDisplayName)
        {
        }

        /// <summary>
        /// Each role's parts are read from its own source by kind, and a null source gives an empty
        /// list.
        /// </summary>
        public PlantHybridGenome(
            string hybridId,
            PlantDefinition headSource,
            PlantDefinition bodySource,
            PlantDefinition rootSource,
            Sprite composedSprite,
            Texture2D composedTexture,
            PlantHybridProbability probability,
            bool composedAssetsShared = false,
            string configuredDisplayName = null)
            : this(
                hybridId,
                headSource,
                bodySource,
                rootSource,
                CopyRoleParts(headSource, PlantHybridPartKind.Head),
                CopyRoleParts(bodySource, PlantHybridPartKind.Body),
                CopyRoleParts(rootSource, PlantHybridPartKind.Root),
                composedSprite,
                composedTexture,
                probability,
                composedAssetsShared,
                configuredDisplayName)
        {
        }

        public PlantHybridGenome(
            string hybridId,
            PlantDefinition headSource,
            PlantDefinition bodySource,
            PlantDefinition rootSource,
            IReadOnlyList<PlantHybridPartAsset> headParts,
            IReadOnlyList<PlantHybridPartAsset> bodyParts,
            IReadOnlyList<PlantHybridPartAsset> rootParts,
            Sprite composedSprite,
            Texture2D composedTexture,
            PlantHybridProbability probability,
            bool composedAssetsShared = false,
            string configuredDisplayName = null)
        {
            HybridId = hybridId;
            HeadSource = headSource;
            BodySource = bodySource;
            RootSource = rootSource;
            // Copied so that later changes to the caller's lists do not reach the genome.
            HeadParts = CopyParts(headParts);
            BodyParts = CopyParts(bodyParts);
            RootParts = CopyParts(rootParts);
            ComposedSprite = composedSprite;
            ComposedTexture = composedTexture;
            Probability = probability;
            ComposedAssetsShared = composedAssetsShared;
            // Null or whitespace-only names become empty, which makes DisplayName build a name
            // from the sources instead.
            ConfiguredDisplayName = string.IsNullOrWhiteSpace(configuredDisplayName)
                ? string.Empty
                : configuredDisplayName.Trim();
        }

        public string HybridId { get; }

        /// <summary>
        /// 头部来源。
        /// </summary>
        public PlantDefinition HeadSource { get; }

        /// <summary>
        /// 身体来源。
        /// </summary>
        public PlantDefinition BodySource { get; }

        /// <summary>
        /// 根部来源。旧构造函数默认复用身体来源，保持旧配置兼容。
        /// </summary>
        public PlantDefinition RootSource { get; }

        public IReadOnlyList<PlantHybridPartAsset> HeadParts { get; }

        public IReadOnlyList<PlantHybridPartAsset> BodyParts { get; }

        public IReadOnlyList<PlantHybridPartAsset> RootParts { get; }

        /// <summary>
        /// Falls back to the source's single part asset when the copied list is empty, for example
        /// when a head source has no head-kind parts in its list.
        /// </summary>
        public PlantHybridPartAsset PrimaryHeadPart => GetFirst(HeadParts) ?? HeadSource?.HeadPartAsset;

        public PlantHybridPartAsset PrimaryBodyPart => GetFirst(BodyParts) ?? BodySource?.BodyPartAsset;

        public PlantHybridPartAsset PrimaryRootPart => GetFirst(RootParts) ?? RootSource?.RootPartAsset;

        public Sprite ComposedSprite { get; }

        public Texture2D ComposedTexture { get; }

        public PlantHybridProbability Probability { get; }

        public bool ComposedAssetsShared { get; }

        public string ConfiguredDisplayName { get; }

        /// <summary>
        /// With no configured name and all three sources set, the name is built from the source
        /// names: sources named A, B and C give "A头×B身×C根". If any source is null it returns the
        /// generic hybrid label.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(ConfiguredDisplayName))
                {
                    return HeadSource != null && BodySource != null && RootSource != null
                        ? HeadSource.DisplayName + "头×" + BodySource.DisplayName + "身×" + RootSource.DisplayName + "根"
                        : "杂交植物";
                }

                return ConfiguredDisplayName;
            }
        }

        private static IReadOnlyList<PlantHybridPartAsset> CopyRoleParts(PlantDefinition source, PlantHybridPartKind kind)
        {
            return source != null
                ? CopyParts(source.GetHybridPartAssets(kind))
                : Array.Empty<PlantHybridPartAsset>();
        }

        /// <summary>
        /// Null lists, empty lists and lists holding only nulls all give the shared empty array.
        /// Otherwise non-null entries keep their order, so [a, null, b] becomes [a, b].
        /// </summary>
        private static IReadOnlyList<PlantHybridPartAsset> CopyParts(IReadOnlyList<PlantHybridPartAsset> source)
        {
            if (source == null || source.Count == 0)
            {
                return Array.Empty<PlantHybridPartAsset>();
            }

            List<PlantHybridPartAsset> result = new List<PlantHybridPartAsset>(source.Count);
            for (int i = 0; i < source.Count; i++)
            {
                if (source[i] != null)
                {
                    result.Add(source[i]);
                }
            }

            return result.Count > 0 ? result.ToArray() : Array.Empty<PlantHybridPartAsset>();
        }

        /// <summary>
        /// Returns null for a null or empty list, which lets the primary-part getters fall through
        /// to their source fallback.
        /// </summary>
        private static PlantHybridPartAsset GetFirst(IReadOnlyList<PlantHybridPartAsset> parts)
        {
            return parts != null && parts.Count > 0 ? parts[0] : null;
        }
    }
}
