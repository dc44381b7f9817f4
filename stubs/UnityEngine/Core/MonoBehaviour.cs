// Stand-in of UnityEngine.MonoBehaviour: a game script; the engine finds its messages (Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationFocus, OnApplicationQuit) by reflection and runs its coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        internal readonly Messages messages;
        internal readonly int executionOrder;
        internal bool awoken, started, enableCalled;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        CancellationTokenSource lifetime;

        public MonoBehaviour()
        {
            messages = Messages.Of(GetType());
            executionOrder = messages.order;
        }

        public CancellationToken destroyCancellationToken
        {
            get
            {
                lifetime ??= new CancellationTokenSource();
                if (destroyed) lifetime.Cancel();
                return lifetime.Token;
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineLoop.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.owner == this) EngineLoop.Stop(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (var routine in coroutines.ToArray()) EngineLoop.Stop(routine);
        }

        /// <summary>
        /// The GameObject became active (or this was added to an active one): Awake once, then
        /// OnEnable when enabled.
        /// </summary>
        internal void Activate()
        {
            if (destroyed || !gameObject.activeInHierarchy) return;
            if (!awoken)
            {
                awoken = true;
                Call(messages.awake);
            }
            if (enabledValue && !enableCalled && !destroyed && gameObject.activeInHierarchy)
            {
                enableCalled = true;
                Call(messages.onEnable);
            }
        }

        /// <summary>
        /// The GameObject became inactive: OnDisable, and its coroutines end.
        /// </summary>
        internal void Deactivate()
        {
            if (enableCalled)
            {
                enableCalled = false;
                Call(messages.onDisable);
            }
            StopAllCoroutines();
        }

        internal override void EnabledChanged()
        {
            if (!awoken || destroyed || !gameObject.activeInHierarchy) return;
            if (enabledValue && !enableCalled)
            {
                enableCalled = true;
                Call(messages.onEnable);
            }
            else if (!enabledValue && enableCalled)
            {
                enableCalled = false;
                Call(messages.onDisable);
            }
        }

        /// <summary>
        /// Destroyed: its coroutines end and the destroy token is cancelled.
        /// </summary>
        internal void Release()
        {
            StopAllCoroutines();
            lifetime?.Cancel();
        }

        /// <summary>
        /// Runs a message; an exception is logged and the engine goes on, as Unity does.
        /// </summary>
        internal object Call(MethodInfo message, params object[] args)
        {
            if (message == null) return null;
            try { return message.Invoke(this, BindingFlags.DoNotWrapExceptions, null, args.Length == 0 ? null : args, null); }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        /// <summary>
        /// The messages one script type answers, found once per type, private ones and those of
        /// base classes included (the most derived declaration wins).
        /// </summary>
        internal sealed class Messages
        {
            static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();
            /// <summary>
            /// Only these ten messages are looked up here. Unity also sends scripts other messages,
            /// such as FixedUpdate and OnApplicationPause.
            /// </summary>
            internal MethodInfo awake, onEnable, start, update, lateUpdate, onGUI, onDisable, onDestroy,
                onApplicationFocus, onApplicationQuit;
            /// <summary>
            /// Here the order comes only from a [DefaultExecutionOrder] attribute. Unity also
            /// applies any order set for the script in the project's Script Execution Order
            /// settings.
            /// </summary>
            internal int order;

            internal static Messages Of(Type type)
            {
                lock (cache)
                {
                    if (cache.TryGetValue(type, out var known)) return known;
                    var found = new Messages
                    {
                        awake = Find(type, "Awake"),
                        onEnable = Find(type, "OnEnable"),
                        start = Find(type, "Start"),
                        update = Find(type, "Update"),
                        lateUpdate = Find(type, "LateUpdate"),
                        onGUI = Find(type, "OnGUI"),
                        onDisable = Find(type, "OnDisable"),
                        onDestroy = Find(type, "OnDestroy"),
                        onApplicationFocus = Find(type, "OnApplicationFocus", typeof(bool)),
                        onApplicationQuit = Find(type, "OnApplicationQuit"),
                        order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0
                    };
                    cache[type] = found;
                    return found;
                }
            }

            static MethodInfo Find(Type type, string name, params Type[] parameters)
            {
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, parameters, null);
                    if (method != null && (method.ReturnType == typeof(void) || method.ReturnType == typeof(IEnumerator)))
                        return method;
                }
                return null;
            }
        }
    }
}
