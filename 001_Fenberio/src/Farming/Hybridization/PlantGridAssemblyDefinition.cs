/*
 * Serializable grid layout data for hybrid plants. Cell definitions pair an offset with node
 * directions. An assembly records where the head, body and root parts sit in a 3×4 grid and can be
 * copied or inherited part by part. A connection records two touching cells of two parts, and a
 * validation result gathers errors, warnings and connections, counting as valid only when no error
 * was added.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Fenberio.Combat;
using Fenberio.Exploration;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Fenberio.Farming.Hybridization
{
    [Serializable]
    public sealed class PlantGridCellDefinition
    {
        [SerializeField]
        private Vector2Int offset;

        [SerializeField]
        private PlantGridNodeDirection nodes;

        /// <summary>
        /// Parameterless constructor kept for serialization; it leaves a zero offset and default
        /// nodes.
        /// </summary>
        public PlantGridCellDefinition()
        {
        }

        public PlantGridCellDefinition(Vector2Int valueOffset, PlantGridNodeDirection valueNodes)
        {
            offset = valueOffset;
            nodes = valueNodes;
        }

        public Vector2Int Offset => offset;
        public PlantGridNodeDirection Nodes => nodes;

        /// <summary>
        /// Returns a separate instance, so later SetNodes calls on either copy do not affect the
        /// other.
        /// </summary>
        public PlantGridCellDefinition Clone()
        {
            return new PlantGridCellDefinition(offset, nodes);
        }

        public void SetNodes(PlantGridNodeDirection value)
        {
            nodes = value;
        }
    }

    [Serializable]
    public sealed class PlantGridAssemblyDefinition
    {
        public const int Columns = 3;
        public const int Rows = 4;

        [SerializeField]
        [Tooltip("头部模块左下角在 3×4 网格中的坐标。")]
        private Vector2Int headOrigin = new Vector2Int(1, 2);

        [SerializeField]
        [Tooltip("身体模块左下角在 3×4 网格中的坐标。")]
        private Vector2Int bodyOrigin = new Vector2Int(1, 1);

        [SerializeField]
        [Tooltip("根部模块左下角在 3×4 网格中的坐标；根部占格必须全部位于 y=0。")]
        private Vector2Int rootOrigin = new Vector2Int(1, 0);

        public Vector2Int HeadOrigin => headOrigin;
        public Vector2Int BodyOrigin => bodyOrigin;
        public Vector2Int RootOrigin => rootOrigin;

        /// <summary>
        /// Any kind other than Head or Body maps to the root origin.
        /// </summary>
        public Vector2Int GetOrigin(PlantHybridPartKind kind)
        {
            switch (kind)
            {
                case PlantHybridPartKind.Head:
                    return headOrigin;
                case PlantHybridPartKind.Body:
                    return bodyOrigin;
                default:
                    return rootOrigin;
            }
        }

        public void SetOrigin(PlantHybridPartKind kind, Vector2Int value)
        {
            switch (kind)
            {
                case PlantHybridPartKind.Head:
                    headOrigin = value;
                    break;
                case PlantHybridPartKind.Body:
                    bodyOrigin = value;
                    break;
                default:
                    rootOrigin = value;
                    break;
            }
        }

        public PlantGridAssemblyDefinition Clone()
        {
            return new PlantGridAssemblyDefinition
            {
                headOrigin = headOrigin,
                bodyOrigin = bodyOrigin,
                rootOrigin = rootOrigin
            };
        }

        /// <summary>
        /// Each part's origin comes from its own source, so a hybrid can take its head position
        /// from one parent and its root from another. A null source leaves that part at its default
        /// origin.
        /// </summary>
        public static PlantGridAssemblyDefinition Inherit(
            PlantGridAssemblyDefinition headSource,
            PlantGridAssemblyDefinition bodySource,
            PlantGridAssemblyDefinition rootSource)
        {
            PlantGridAssemblyDefinition result = new PlantGridAssemblyDefinition();
            if (headSource != null)
            {
                result.headOrigin = headSource.GetOrigin(PlantHybridPartKind.Head);
            }

            if (bodySource != null)
            {
                result.bodyOrigin = bodySource.GetOrigin(PlantHybridPartKind.Body);
            }

            if (rootSource != null)
            {
                result.rootOrigin = rootSource.GetOrigin(PlantHybridPartKind.Root);
            }

            return result;
        }
    }

    /// <summary>
    /// Immutable pair of cells from two parts; the order of first and second carries no rule in
    /// this type.
    /// </summary>
    public readonly struct PlantGridConnection
    {
        public PlantGridConnection(
            PlantHybridPartKind firstKind,
            Vector2Int firstCell,
            PlantHybridPartKind secondKind,
            Vector2Int secondCell)
        {
            FirstKind = firstKind;
            FirstCell = firstCell;
            SecondKind = secondKind;
            SecondCell = secondCell;
        }

        public PlantHybridPartKind FirstKind { get; }
        public Vector2Int FirstCell { get; }
        public PlantHybridPartKind SecondKind { get; }
        public Vector2Int SecondCell { get; }
    }

    public sealed class PlantGridValidationResult
    {
        private readonly List<string> errors = new List<string>();
        private readonly List<string> warnings = new List<string>();
        private readonly List<PlantGridConnection> connections = new List<PlantGridConnection>();

        public IReadOnlyList<string> Errors => errors;
        public IReadOnlyList<string> Warnings => warnings;
        public IReadOnlyList<PlantGridConnection> Connections => connections;
        public bool IsValid => errors.Count == 0;

        /// <summary>
        /// Blank messages and exact duplicates are ignored, so repeated checks report each problem
        /// once.
        /// </summary>
        internal void AddError(string value)
        {
            if (!string.IsNullOrWhiteSpace(value) && !errors.Contains(value))
            {
                errors.Add(value);
            }
        }

        internal void AddWarning(string value)
        {
            if (!string.IsNullOrWhiteSpace(value) && !warnings.Contains(value))
            {
                warnings.Add(value);
            }
        }

        /// <summary>
        /// Connections are not de-duplicated, unlike messages.
        /// </summary>
        internal void AddConnection(PlantGridConnection value)
        {
            connections.Add(value);
        }
    }
}
