// Stand-in for UnityEngine's object model (skeleton; the core owner fills it in).
namespace UnityEngine
{
    public partial class Object
    {
        public string name { get; set; }
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
    }

    public partial class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public partial class MonoBehaviour : Behaviour { }

    public partial class ScriptableObject : Object { }

    public sealed partial class GameObject : Object
    {
        public Transform transform { get; internal set; }
    }

    public partial class Transform : Component { }

    public sealed partial class RectTransform : Transform { }
}
