// Stand-in for UnityEngine.Events: UnityAction and UnityEvent, whose listeners really run.
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase : Il2CppObjectBase { }

    /// <summary>
    /// Only runtime listeners exist here; Unity's UnityEvent also invokes persistent listeners set
    /// in the Inspector.
    /// </summary>
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void Invoke() { foreach (var call in _listeners.ToList()) call(); }
    }
}
