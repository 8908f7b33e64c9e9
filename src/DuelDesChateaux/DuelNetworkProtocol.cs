using System;
using System.Security.Cryptography;
using System.Text;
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

        /// <summary>
        /// The rules string server and client compare at hello: a hash of rulesVersion and every
        /// missile's stats, so a client with other rules is refused.
        /// </summary>
        public static string Fingerprint(DuelCatalog catalog)
        {
            var text = new StringBuilder(catalog.rulesVersion.ToString());
            foreach (MissileDefinition m in catalog.missiles)
                text.Append(FormattableString.Invariant($"|{m.id},{m.damage},{m.environmentDamage},{m.castleRadius},{m.wallRadius},{m.groundRadius},{(int)m.mechanism},{m.damageGrowth:R},{m.radiusGrowth:R},{m.penetrationDistance:R}"));
            using (SHA256 sha = SHA256.Create())
                return "r" + catalog.rulesVersion + "-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())), 0, 8).Replace("-", "").ToLowerInvariant();
        }
    }
}
