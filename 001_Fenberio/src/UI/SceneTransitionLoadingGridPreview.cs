/*
 * A component with no members that requires a GridLayoutGroup and allows one instance per object.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(GridLayoutGroup))]
    [AddComponentMenu("Fenberio/UI/Scene Transition Loading Grid Preview")]
    public sealed class SceneTransitionLoadingGridPreview : MonoBehaviour
    {
    }
}
