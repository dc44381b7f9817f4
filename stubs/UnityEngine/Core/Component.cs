// Stand-in of UnityEngine.Component: a part of a GameObject; shares its name and tag and finds the other components of its hierarchy.
namespace UnityEngine
{
    public partial class Component : Object
    {
        readonly GameObject owner;

        public Component() { owner = GameObject.Constructing; }

        public GameObject gameObject => owner;

        public Transform transform => owner?.transform;

        public string tag
        {
            get => owner.tag;
            set => owner.tag = value;
        }

        internal override string GetName() => (object)owner != null ? owner.name : base.GetName();
        internal override void SetName(string value)
        {
            if ((object)owner != null) owner.name = value;
            else base.SetName(value);
        }

        /// <summary>
        /// Calls through a component that was destroyed still reach its GameObject's component
        /// lists in this stub, whereas Unity throws MissingReferenceException.
        /// </summary>
        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
    }
}
