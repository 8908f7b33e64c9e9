// Stand-in for the Unity engine that renders nothing: camera, rigidbody, physics queries and animator as plain state.
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera of an active GameObject.</summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
    }

    /// <summary>Plain state: velocity changes by AddForce; nothing moves it (no physics world yet).</summary>
    public sealed class Rigidbody : Component
    {
        public bool freezeRotation { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: linearVelocity += force * (Time.fixedDeltaTime / mass); break;
                case ForceMode.Acceleration: linearVelocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                default: linearVelocity += force; break;
            }
        }
    }

    public struct RaycastHit { }

    public struct LayerMask
    {
        int mask;
        public static implicit operator LayerMask(int value) => new LayerMask { mask = value };
        public static implicit operator int(LayerMask value) => value.mask;
    }

    public static class Physics
    {
        /// <summary>Plain state: no colliders yet, so nothing is hit.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }
    }

    /// <summary>Plain state: parameters are accepted and not animated.</summary>
    public sealed class Animator : Behaviour
    {
        public void SetTrigger(string name) { }
        public void SetBool(string name, bool value) { }
        public void SetFloat(string name, float value) { }
    }
}
