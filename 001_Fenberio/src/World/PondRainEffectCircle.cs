/*
 * An immutable planar center and radius that describe a circular area for pond rain effects.
 */
using UnityEngine;

namespace Fenberio.World
{
    public readonly struct PondRainEffectCircle
    {
        public PondRainEffectCircle(Vector2 center, float radius)
        {
            Center = center;
            Radius = radius;
        }

        public Vector2 Center { get; }
        public float Radius { get; }
    }
}
