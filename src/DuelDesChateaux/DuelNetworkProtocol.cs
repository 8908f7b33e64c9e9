using UnityEngine;

namespace DuelDesChateaux
{
    public static class DuelNetworkProtocol
    {
        /// <summary>
        /// Deep copy through JSON, so arrays, chests and fields added later are all copied.
        /// </summary>
        public static DuelProfile Copy(DuelProfile profile)
        {
            return profile == null ? null : JsonUtility.FromJson<DuelProfile>(JsonUtility.ToJson(profile));
        }

        public static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
