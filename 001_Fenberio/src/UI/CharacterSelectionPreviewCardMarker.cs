/*
 * Empty marker component with no data or behaviour, hidden from the Add Component menu.
 */
using UnityEngine;

namespace Fenberio.UI
{
    [AddComponentMenu("")]
    [DisallowMultipleComponent]
    public sealed class CharacterSelectionPreviewCardMarker : MonoBehaviour
    {
    }
}
