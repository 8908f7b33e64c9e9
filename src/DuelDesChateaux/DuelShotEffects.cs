using UnityEngine;
using UnityEngine.UI;

namespace DuelDesChateaux
{
    /// <summary>
    /// Shot effects of the arena view, beside it: the missile's trail, the blasts (the arena
    /// draws only the grapple's) as images in the arena's world, and each cannon's recoil.
    /// </summary>
    public sealed class DuelShotEffects : MonoBehaviour
    {
        public Image[] trail;
        public Image[] blasts;
        readonly int[] shots = new int[2];
        readonly float[] recoil = new float[2], angle = new float[2];

        public void ResetEffects()
        {
            shots[0] = shots[1] = 0;
            recoil[0] = recoil[1] = 0f;
            foreach (Image dot in trail) dot.gameObject.SetActive(false);
            foreach (Image blast in blasts) blast.gameObject.SetActive(false);
        }

        public void Render(DuelSimulation game, float dt)
        {
            for (int side = 0; side < 2; side++)
            {
                // A new shot kicks its cannon fully back; it settles in a third of a second.
                if (game.shots[side] > shots[side]) { recoil[side] = 1f; angle[side] = game.aim[side].angle; }
                shots[side] = game.shots[side];
                recoil[side] = Mathf.Max(0f, recoil[side] - 3f * dt);
            }
            int step = Mathf.Max(1, Mathf.CeilToInt((float)game.trail.Count / trail.Length));
            for (int i = 0; i < trail.Length; i++)
            {
                int source = i * step;
                bool visible = source < game.trail.Count;
                trail[i].gameObject.SetActive(visible);
                if (!visible) continue;
                // The older the point, the fainter.
                Place(trail[i], game.trail[source], 6f, new Color(1f, .92f, .7f, .3f + .7f * source / game.trail.Count));
            }
            DuelCatalog catalog = GetComponent<DuelArenaView>().missileCatalog;
            for (int i = 0; i < blasts.Length; i++)
            {
                DuelExplosion shot = game.explosions[i];
                bool visible = shot.active && !(catalog && shot.missile >= 0 && shot.missile < catalog.missiles.Length &&
                    catalog.missiles[shot.missile].mechanism == MissileMechanism.Grapple);
                blasts[i].gameObject.SetActive(visible);
                // A blast reaches its radius within a tenth of a second, then fades out at age 1.
                if (visible) Place(blasts[i], shot.point, 2f * Mathf.Max(8f, shot.visualRadius) * Mathf.Min(1f, .4f + 6f * shot.age),
                    new Color(1f, .55f, .15f, Mathf.Clamp01(1f - shot.age)));
            }
        }

        /// <summary>Back along the barrel of the cannon that fired, in the arena's units (y up).</summary>
        public Vector2 RecoilOffset(int side)
        {
            float radians = angle[side] * Mathf.Deg2Rad, kick = 10f * recoil[side] * recoil[side];
            return new Vector2(side == 0 ? -Mathf.Cos(radians) : Mathf.Cos(radians), -Mathf.Sin(radians)) * kick;
        }

        static void Place(Image image, Vector2 point, float size, Color color)
        {
            image.rectTransform.anchoredPosition = new Vector2(point.x, -point.y);
            image.rectTransform.sizeDelta = new Vector2(size, size);
            image.color = color;
        }
    }
}
