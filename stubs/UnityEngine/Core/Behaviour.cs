// Stand-in of UnityEngine.Behaviour: a component that can be enabled and disabled; a MonoBehaviour gets OnEnable and OnDisable when that changes while it is active.
namespace UnityEngine
{
    public partial class Behaviour : Component
    {
        internal bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                EnabledChanged();
            }
        }

        public bool isActiveAndEnabled => enabledValue && (object)gameObject != null && gameObject.activeInHierarchy;

        internal virtual void EnabledChanged() { }
    }
}
