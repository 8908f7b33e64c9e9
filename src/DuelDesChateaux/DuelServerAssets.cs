using System;
using UnityEngine;

namespace DuelDesChateaux
{
    /// <summary>
    /// What the dedicated server needs to build a match, beside DuelDedicatedServer.
    /// </summary>
    public sealed class DuelServerAssets : MonoBehaviour
    {
        /// <summary>The rules string: a client's hello must carry the same.</summary>
        public string fingerprint;

        public DuelSimulation Create(DuelProfile seat0, DuelProfile seat1, int seed)
        {
            throw new NotImplementedException();
        }
    }
}
