/*
 * Orientation of a billboard surface: standing upright or lying flat.
 */
using TMPro;
using Fenberio.UI;
using Fenberio.Rendering;
using Fenberio.World;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
namespace Fenberio.World
{
    public enum BillboardSurfaceMode
    {
        Upright,
        Flat
    }
}
