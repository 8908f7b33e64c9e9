/*
 * Holds the castle and cannon artwork catalogue and turns it into world placement. Each colour has
 * four castle variants and the index of its matched cannon, and each cannon skin records its pivot
 * and muzzle in sprite pixels. Placement puts a 220-wide castle at a fixed x per owner with its
 * bottom on the ground row. Mount derives the cannon pivot from that rectangle, and CastlePixels
 * rasterises the same rectangle into a simulation-sized colour buffer.
 */
using System;
using UnityEngine;

namespace DuelDesChateaux
{
    [Serializable]
    public sealed class DuelCastleColour
    {
        public string title;
        public Sprite[] variants;
        public int cannon;
        public float[] battlementPixels;
        public float[] displayRoofPixels, displayGroundPixels;
    }

    [Serializable]
    public sealed class DuelCannonSkin
    {
        public string title;
        public Sprite sprite;
        public Vector2 pivotPixels, muzzlePixels;
        public float displayBasePixels;
        /// <summary>Width of the cannon in world pixels; 98 by default.</summary>
        public float worldWidth = 98f;
        /// <summary>
        /// World pixels per sprite pixel.
        /// </summary>
        public float Scale { get { return worldWidth / sprite.rect.width; } }
        /// <summary>
        /// This is the barrel angle in the art, in degrees, with y negated because pixel rows count
        /// downward. For example, pivot (10,60) and muzzle (60,10) give 45°.
        /// </summary>
        public float ArtAngle { get { return Mathf.Atan2(pivotPixels.y - muzzlePixels.y,
            muzzlePixels.x - pivotPixels.x) * Mathf.Rad2Deg; } }
        /// <summary>
        /// The pivot-to-muzzle length in world units.
        /// </summary>
        public float Reach { get { return Vector2.Distance(pivotPixels, muzzlePixels) * Scale; } }
    }

    [CreateAssetMenu(menuName = "Duel/Châteaux et canons")]
    public sealed class DuelCastleSkins : ScriptableObject
    {
        public DuelCastleColour[] colours;
        public DuelCannonSkin[] cannons;

        public Sprite Castle(int colour, int variant)
        { return colours[Mathf.Clamp(colour, 0, colours.Length - 1)].variants[Mathf.Clamp(variant, 0, 3)]; }
        /// <summary>
        /// Flipping the low bit pairs colour 0 with 1 and colour 2 with 3.
        /// </summary>
        public static int OpponentColour(int colour) { return colour ^ 1; }
        public Rect Placement(int owner, int colour, int variant)
        {
            Sprite sprite = Castle(colour, variant);
            // The height of the castle scaled to 220 wide; the castle's bottom sits on world row 455.
            float height = 220f * sprite.rect.height / sprite.rect.width;
            // Owner 0 sits at x 40 and any other owner at x 940.
            return new Rect(owner == 0 ? 40f : 940f, DuelSimulation.GroundRow - height, 220f, height);
        }
        public Vector2 Mount(int owner, int colour, int variant, int cannon)
        {
            Sprite sprite = Castle(colour, variant); Rect rect = Placement(owner, colour, variant);
            DuelCannonSkin gun = cannons[cannon];
            // The battlement height is converted from sprite pixels to the 220-wide world scale.
            float top = rect.yMin + colours[colour].battlementPixels[variant] * 220f / sprite.rect.width;
            // The x is 135 in from the left castle's edge and mirrored, 85 in, for the other
            // castle. The y puts the pivot above the battlement by its distance to the sprite's
            // bottom edge, so the cannon's base rests on the roof.
            return new Vector2(owner==0 ? 175f : 1025f,
                top - (gun.sprite.rect.height - gun.pivotPixels.y) * gun.Scale);
        }
        public Color32[] CastlePixels(int owner, int colour, int variant)
        {
            Sprite sprite = Castle(colour, variant); Texture2D texture = sprite.texture;
            Color32[] from = texture.GetPixels32(); Rect rect = Placement(owner, colour, variant);
            Color32[] output = new Color32[DuelSimulation.Width*DuelSimulation.Height];
            // Rows run from the castle's top down to just above the ground row, and each output
            // pixel samples the nearest texel at its centre.
            for (int y=Mathf.CeilToInt(rect.yMin); y<DuelSimulation.GroundRow; y++) for (int x=(int)rect.xMin; x<rect.xMax; x++)
            {
                // v is flipped because texture rows run bottom-up.
                float u=(x+.5f-rect.xMin)/rect.width, v=1f-(y+.5f-rect.yMin)/rect.height;
                int sx=Mathf.Clamp((int)(sprite.textureRect.x+u*sprite.textureRect.width),0,texture.width-1);
                int sy=Mathf.Clamp((int)(sprite.textureRect.y+v*sprite.textureRect.height),0,texture.height-1);
                // Only texels with alpha of 128 or more are written; every other entry keeps the
                // default transparent value. The output row is flipped so the buffer runs
                // bottom-up like a texture.
                Color32 pixel=from[sy*texture.width+sx]; if(pixel.a>=128) output[(DuelSimulation.Height-1-y)*DuelSimulation.Width+x]=pixel;
            }
            return output;
        }
    }
}
