// Stand-in for the Unity engine API: the frame loop. The host sets Time, Screen and the input
// devices, then calls EngineLoop.RunFrame once per frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> ExecutionOrders = new Dictionary<Type, int>();
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> PendingDestroy = new List<Object>();

        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<Collider> Colliders = new List<Collider>();
        internal static readonly List<ParticleSystem> ParticleSystems = new List<ParticleSystem>();

        /// <summary>Number of the frame being run, or of the last frame run between frames.</summary>
        public static int frameCount { get; private set; }

        /// <summary>
        /// One frame: Start for behaviours not yet started, then Update and LateUpdate in
        /// DefaultExecutionOrder order, particle emission, OnGUI, and last the destruction of
        /// objects passed to Destroy.
        /// </summary>
        public static void RunFrame()
        {
            frameCount++;
            foreach (MonoBehaviour behaviour in Ordered())
            {
                if (behaviour.started || !behaviour.isActiveAndEnabled) continue;
                behaviour.started = true;
                Send(behaviour, "Start");
            }
            // No FixedUpdate is ever sent in this stub, unlike Unity, which runs zero or more
            // FixedUpdate steps before Update each frame.
            SendToActive("Update");
            SendToActive("LateUpdate");
            // Particles here always advance by unscaled time, unlike Unity, where a system uses
            // scaled time unless its main module sets useUnscaledTime.
            foreach (ParticleSystem particleSystem in ParticleSystems) particleSystem.Advance(Time.unscaledDeltaTime);
            GUI.BeginFrame();
            // OnGUI is sent once per frame in this stub, unlike Unity, which calls it once per GUI
            // event, at least for layout and repaint.
            SendToActive("OnGUI");
            GUI.EndFrame();
            ProcessDestroyed();
            Mouse.current?.EndFrame();
        }

        /// <summary>
        /// Ends the session: OnApplicationQuit on every active behaviour, then every object is
        /// destroyed (OnDisable, OnDestroy).
        /// </summary>
        public static void Shutdown()
        {
            SendToActive("OnApplicationQuit");
            foreach (GameObject gameObject in GameObjects.ToArray())
            {
                if (gameObject.transform.parent is null) Object.Destroy(gameObject);
            }
            ProcessDestroyed();
        }

        internal static void Register(Component component)
        {
            if (component is MonoBehaviour behaviour) Behaviours.Add(behaviour);
            if (component is Collider collider) Colliders.Add(collider);
        }

        internal static void QueueDestroy(Object obj)
        {
            PendingDestroy.Add(obj);
        }

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
                Messages.Add((type, message), method);
            }
            if (method is null) return;
            try
            {
                // The return value is dropped, so a Start that returns IEnumerator never runs its
                // body here, unlike Unity, which starts it as a coroutine.
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                // As in the engine, an exception in a message is logged and the frame goes on.
                Debug.LogException(exception.InnerException, behaviour);
            }
        }

        private static void SendToActive(string message)
        {
            foreach (MonoBehaviour behaviour in Ordered())
            {
                if (behaviour.isActiveAndEnabled) Send(behaviour, message);
            }
        }

        private static MonoBehaviour[] Ordered()
        {
            return Behaviours.OrderBy(behaviour => ExecutionOrder(behaviour.GetType())).ToArray();
        }

        private static int ExecutionOrder(Type type)
        {
            if (!ExecutionOrders.TryGetValue(type, out int order))
            {
                order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
                ExecutionOrders.Add(type, order);
            }
            return order;
        }

        private static void ProcessDestroyed()
        {
            // OnDestroy may destroy further objects; they are handled in the same pass.
            while (PendingDestroy.Count > 0)
            {
                Object obj = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                if (obj.destroyed) continue;
                if (obj is GameObject gameObject) DestroyGameObject(gameObject);
                else if (obj is Component component) DestroyComponent(component);
                else obj.destroyed = true;
            }
        }

        private static void DestroyGameObject(GameObject gameObject)
        {
            foreach (Component component in gameObject.components.ToArray())
            {
                if (!(component is Transform)) DestroyComponent(component);
            }
            foreach (Transform child in gameObject.transform.children.ToArray())
            {
                if (!child.gameObject.destroyed) DestroyGameObject(child.gameObject);
            }
            gameObject.transform.SetParent(null, false);
            gameObject.transform.destroyed = true;
            gameObject.destroyed = true;
            GameObjects.Remove(gameObject);
        }

        private static void DestroyComponent(Component component)
        {
            if (component.destroyed || component is Transform) return;
            if (component is MonoBehaviour behaviour)
            {
                if (behaviour.isActiveAndEnabled && behaviour.awoken) Send(behaviour, "OnDisable");
                if (behaviour.awoken) Send(behaviour, "OnDestroy");
                Behaviours.Remove(behaviour);
            }
            if (component is Collider collider) Colliders.Remove(collider);
            if (component is ParticleSystem particleSystem) ParticleSystems.Remove(particleSystem);
            component.destroyed = true;
            component.gameObject.components.Remove(component);
        }
    }
}
