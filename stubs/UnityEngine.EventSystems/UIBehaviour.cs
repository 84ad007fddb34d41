// Stand-in for UnityEngine.EventSystems.UIBehaviour: the MonoBehaviour base of the UI components, with overridable lifecycle methods.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }

        /// <summary>
        /// Private protected here; Unity's lifecycle methods are protected, so subclasses in any
        /// assembly can override them.
        /// </summary>
        private protected virtual void OnEnable() { }

        private protected virtual void Start() { }

        protected virtual void OnDisable() { }

        private protected virtual void OnDestroy() { }

        public virtual bool IsActive() => isActiveAndEnabled;

        private protected virtual void OnValidate() { }

        private protected virtual void Reset() { }

        private protected virtual void OnRectTransformDimensionsChange() { }

        private protected virtual void OnTransformParentChanged() { }

        public bool IsDestroyed() => this == null;
    }
}
