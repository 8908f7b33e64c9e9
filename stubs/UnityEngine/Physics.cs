// Stand-in for the Unity engine that renders nothing: camera, rigidbody, physics queries and animator as plain state.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyInterpolation { Interpolate = 1 }
    public enum CollisionDetectionMode { Continuous = 1 }
    public enum ForceMode { Impulse = 1, Acceleration = 5 }
    public enum QueryTriggerInteraction { Ignore = 1 }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera of an active GameObject.</summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
    }

    /// <summary>
    /// A point body above the flat ground plane y = 0. Forces wait for the physics step that follows
    /// FixedUpdate, as in Unity; the step applies them and gravity, then moves the transform.
    /// </summary>
    public sealed class Rigidbody : Component
    {
        internal Vector3 pending;
        public bool freezeRotation { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        /// <summary>Acceleration: Δv = force·fixedDeltaTime; Impulse: Δv = force / mass.</summary>
        public void AddForce(Vector3 force, ForceMode mode) =>
            pending += mode == ForceMode.Impulse ? force / mass : force * Time.fixedDeltaTime;
    }

    public struct RaycastHit { }

    public struct LayerMask
    {
        int mask;
        public static implicit operator LayerMask(int value) => new LayerMask { mask = value };
        public static implicit operator int(LayerMask value) => value.mask;
    }

    /// <summary>The world is one collider: the ground plane y = 0 (layers and triggers are not looked at).</summary>
    public static class Physics
    {
        /// <summary>
        /// True when the sphere moving from origin along direction touches the ground within maxDistance.
        /// As in Unity, a sphere that already overlaps the ground at origin does not hit it.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            direction.Normalize();
            float travel = (origin.y - radius) / -direction.y;
            return direction.y < 0 && travel >= 0 && travel <= maxDistance;
        }

        /// <summary>The step after FixedUpdate: forces, gravity (-9.81), position += velocity·dt, stop on the ground.</summary>
        internal static void Simulate(float dt)
        {
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>())
            {
                Vector3 v = rb.linearVelocity + rb.pending;
                if (rb.useGravity) v.y -= 9.81f * dt;
                rb.pending = Vector3.zero;
                Vector3 p = rb.transform.position + v * dt;
                if (p.y < 0) { p.y = 0; v.y = 0; }
                rb.transform.position = p;
                rb.linearVelocity = v;
            }
        }
    }

    /// <summary>Parameters as plain values; with no state machine to consume it, a trigger reads true once set.</summary>
    public sealed class Animator : Behaviour
    {
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        public void SetTrigger(string name) => parameters[name] = true;
        public void SetBool(string name, bool value) => parameters[name] = value;
        public void SetFloat(string name, float value) => parameters[name] = value;
        public bool GetBool(string name) => parameters.TryGetValue(name, out object v) && v is true;
        public float GetFloat(string name) => parameters.TryGetValue(name, out object v) && v is float f ? f : 0f;
    }
}
