using UnityEngine;

namespace GalriDex
{
    /// <summary>
    /// Place this script on the spine bone in the copied asset.
    /// The original bone follows the copied bone's rotation,
    /// keeping the rotation offset the two bones had at start.
    /// </summary>
    public class SpineProxy : MonoBehaviour
    {
        [SerializeField]
        private Transform originalSpine;

        /// <summary>
        /// Stays identity when no original spine is assigned, so LateUpdate has nothing to apply.
        /// </summary>
        private Quaternion rotationOffset = Quaternion.identity;

        /// <summary>
        /// The offset is captured once, so both bones must already be in their rest pose when this
        /// runs.
        /// </summary>
        private void Awake()
        {
            if (originalSpine != null)
            {
                // How rotated the original spine is relative to this copied spine
                rotationOffset = Quaternion.Inverse(transform.rotation) * originalSpine.rotation;
            }
        }

        /// <summary>
        /// Runs after animation each frame, so the copied bone's final pose for the frame is the
        /// one mirrored.
        /// </summary>
        private void LateUpdate()
        {
            if (originalSpine == null)
            {
                return;
            }

            // Keep the original spine following the copied one
            originalSpine.rotation = transform.rotation * rotationOffset;
        }
    }
}
