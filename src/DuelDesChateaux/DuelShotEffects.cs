using System;
using UnityEngine;

namespace DuelDesChateaux
{
    /// <summary>
    /// Draws trails, explosions and cannon recoil for the arena view.
    /// </summary>
    public sealed class DuelShotEffects : MonoBehaviour
    {
        public void ResetEffects()
        {
            throw new NotImplementedException();
        }

        public void Render(DuelSimulation game, float dt)
        {
            throw new NotImplementedException();
        }

        public Vector2 RecoilOffset(int side)
        {
            throw new NotImplementedException();
        }
    }
}
