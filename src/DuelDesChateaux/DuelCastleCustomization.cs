/*
 * Lays out the castle and cannon artwork for the home screen and for a customisation preview from
 * the current profile, and writes button choices straight back to that profile. Bind must run
 * first: it stores the controller, wires the buttons and binds an attached DuelCastlePanel. That
 * panel shows unsaved drafts through RefreshArtwork with previewOnly set. Each immediate choice
 * saves the profile, then redraws. RefreshArtwork works out size, baseline and left edge, and
 * PlaceDisplay positions the castle and its cannon.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DuelDesChateaux
{
    /// <summary>Home-screen castle/cannon chooser backed by the current profile.</summary>
    public sealed class DuelCastleCustomization : MonoBehaviour
    {
        public DuelCastleSkins skins;
        public GameObject panel;
        public Button openHome;
        public Button openProfile;
        public Button close;
        public Button matchedCannon;
        public Button classicCannon;
        public Button[] colours;
        public Button[] variants;
        public Image previewCastle;
        public Image previewCannon;
        public Image homeCastle;
        public Text previewName;
        public Image homeCannon;
        public RawImage homeGround;
        public RawImage previewGround;
        public float previewWidth = 400f, previewBaseline = 504f, previewLeft = 58f, homeBaseline = 590f;
        public Text[] castleStats;
        public bool responsivePortrait;
        /// <summary>
        /// These are the container sizes at the last layout; LateUpdate compares against them to
        /// detect a resize.
        /// </summary>
        Vector2 lastHomeSize, lastPreviewSize;

        /// <summary>
        /// game stays unset until Bind runs, and Refresh returns early while it is unset.
        /// </summary>
        DuelGameController game; DuelCastlePanel simplePanel;

        public void Bind(DuelGameController controller)
        {
            game = controller;
            openHome.onClick.AddListener(Open); openProfile.onClick.AddListener(Open);
            simplePanel = panel.GetComponent<DuelCastlePanel>();
            if (simplePanel) simplePanel.Bind(this, controller);
            close.onClick.AddListener(() => { panel.SetActive(false); game.mobileUI.SyncInput(); });
            for (int i = 0; i < 4; i++)
            {
                // A per-iteration copy for the closure: capturing i directly would make every
                // button see its final value, 4.
                int choice = i;
                colours[i].onClick.AddListener(() => { game.Profile.castleColour = choice; Changed(); });
                variants[i].onClick.AddListener(() => { game.Profile.castleVariant = choice; Changed(); });
            }
            matchedCannon.onClick.AddListener(() => { game.Profile.classicCannon = false; Changed(); });
            classicCannon.onClick.AddListener(() => { game.Profile.classicCannon = true; Changed(); });
        }

        void Changed()
        {
            // The profile is saved before the redraw, so the visuals reflect what was stored.
            game.Persist();
            Refresh();
        }

        public void Open()
        {
            // Other mobile panels close first, and input sync runs last, once this panel is
            // active.
            game.mobileUI.Close();
            panel.SetActive(true);
            // Begin reloads the panel's draft from the profile, which discards any earlier
            // unapplied browsing.
            if (simplePanel) simplePanel.Begin();
            Refresh();
            game.mobileUI.SyncInput();
        }

        public void Refresh()
        {
            if (!game) return;
            DuelProfile p = game.Profile;
            RefreshArtwork(p.castleColour, p.castleVariant, p.classicCannon);
            if (simplePanel && panel.activeSelf) simplePanel.Refresh();
        }

        public void RefreshArtwork(int colour, int variant, bool classic, bool previewOnly = false)
        {
            // Out-of-range values are clamped rather than rejected, so a stale colour index draws
            // the last colour instead.
            colour = Mathf.Clamp(colour, 0, skins.colours.Length - 1);
            variant = Mathf.Clamp(variant, 0, 3);
            // Cannon index 0 is the classic cannon; otherwise the colour's matched cannon is used.
            int cannon = classic ? 0 : skins.colours[colour].cannon;
            Sprite castle = skins.Castle(colour, variant);
            // previewOnly leaves the home display untouched, so a draft can be previewed without
            // changing the home screen.
            if (!previewOnly)
            {
                homeCastle.sprite = castle;
                homeCastle.preserveAspect = true;
            }
            previewCastle.sprite = castle;
            previewCastle.preserveAspect = false;
            Vector2 previewSize = ((RectTransform)previewCastle.transform.parent).rect.size;
            Vector2 homeSize = ((RectTransform)homeCastle.transform.parent).rect.size;
            lastHomeSize = homeSize; lastPreviewSize = previewSize;
            // The portrait scale fits a 508×940 reference into the preview container. For example,
            // at 254×940 the scale is 0.5, the width is 200, and the castle is centred at left 27.
            float scale = responsivePortrait ? Mathf.Min(previewSize.x / 508f, previewSize.y / 940f) : 1f;
            float width = previewWidth * scale;
            // The baseline scales with container height only, so it keeps the same relative
            // height.
            float baseline = previewBaseline * (responsivePortrait ? previewSize.y / 940f : 1f);
            float left = responsivePortrait ? (previewSize.x - width) * .5f : previewLeft;
            baseline = GroundBaseline(previewGround,
                (RectTransform)previewCastle.transform.parent, baseline);
            PlaceDisplay(previewCastle, previewCannon, colour, variant, cannon, left, baseline, width);
            // When a DuelCastlePanel is attached it shows the form separately, so only the colour
            // title is used here.
            previewName.text = panel.GetComponent<DuelCastlePanel>()
                ? skins.colours[colour].title
                : skins.colours[colour].title+" · Forme "+(variant+1);
            if (homeCannon && !previewOnly)
            {
                RectTransform rect = homeCastle.rectTransform;
                float homeWidth = rect.sizeDelta.x;
                float homeY = homeBaseline;
                if (responsivePortrait)
                {
                    // The home width is 360 on a 540×1080 reference. It is scaled by the tighter
                    // axis and then centred horizontally.
                    float homeScale = Mathf.Min(homeSize.x / 540f, homeSize.y / 1080f);
                    homeWidth = 360f * homeScale;
                    rect.sizeDelta = new Vector2(homeWidth, rect.sizeDelta.y);
                    rect.anchoredPosition = new Vector2((homeSize.x - homeWidth) * .5f, rect.anchoredPosition.y);
                    homeY *= homeSize.y / 1080f;
                }
                homeY = GroundBaseline(homeGround, (RectTransform)rect.parent, homeY);
                PlaceDisplay(homeCastle, homeCannon, colour, variant, cannon, rect.anchoredPosition.x, homeY, homeWidth);
            }
            // The stats are filled only when exactly three labels are assigned.
            if (castleStats != null && castleStats.Length == 3)
            {
                castleStats[0].text = System.Convert.ToString(DuelSimulation.StartHp, System.Globalization.CultureInfo.InvariantCulture) + " PV";
                castleStats[1].text = classic ? "Classique" : "Assorti";
                castleStats[2].text = (variant + 1) + " / 4";
            }
            for (int i = 0; i < 4; i++) { Mark(colours[i], i == colour); Mark(variants[i], i == variant); }
            Mark(matchedCannon, !classic); Mark(classicCannon, classic);
        }

        /// <summary>
        /// Finds where the simulation's ground row falls on the ground image, GroundRow/Height of
        /// its height down from its top. It converts that point into the parent's space and returns
        /// its distance below the parent's top edge plus 2, the same downward measure PlaceDisplay
        /// uses. Without a ground image, the fallback is returned.
        /// </summary>
        internal static float GroundBaseline(RawImage ground, RectTransform parent, float fallback)
        {
            if (!ground) return fallback;
            RectTransform rect = ground.rectTransform;
            Vector3 groundPoint = rect.TransformPoint(new Vector3(rect.rect.center.x,
                rect.rect.yMax - rect.rect.height * DuelSimulation.GroundRow / DuelSimulation.Height, 0f));
            return parent.rect.yMax - parent.InverseTransformPoint(groundPoint).y + 2f;
        }

        /// <summary>
        /// Anchors the castle and cannon to the parent's top-left corner and places the castle so
        /// its ground line lands on baseline, measured downward from the parent's top.
        /// </summary>
        internal void PlaceDisplay(Image castleImage, Image cannonImage, int colour, int variant,
            int cannonIndex, float left, float baseline, float width)
        {
            DuelCastleColour colourSkin = skins.colours[colour];
            Sprite castle = skins.Castle(colour, variant);
            DuelCannonSkin cannonData = skins.cannons[cannonIndex];
            // This is the ground line in sprite pixels from the sprite's top. Without per-variant
            // data, the full sprite height is used, so the sprite's bottom edge rests on baseline.
            float visibleGround = colourSkin.displayGroundPixels != null && colourSkin.displayGroundPixels.Length > variant
                ? colourSkin.displayGroundPixels[variant] : castle.rect.height;
            // Without display data, the roof line falls back to the same battlement height that
            // DuelCastleSkins.Mount uses in the world.
            float visibleRoof = colourSkin.displayRoofPixels != null && colourSkin.displayRoofPixels.Length > variant
                ? colourSkin.displayRoofPixels[variant] : colourSkin.battlementPixels[variant];
            // This is the cannon sprite row that should rest on the roof; a zero or negative value
            // means the sprite's bottom edge.
            float basePixels = cannonData.displayBasePixels > 0 ? cannonData.displayBasePixels : cannonData.sprite.rect.height;
            // Display units per sprite pixel; for example, width 400 over a 200-pixel-wide sprite
            // gives 2.
            float unit = width / castle.rect.width;
            float top = baseline - visibleGround * unit;
            // The world draws castles 220 wide, so scaling the cannon's world scale by width / 220
            // keeps the same cannon-to-castle proportion as in play.
            float scale = cannonData.Scale * width / 220f;
            RectTransform castleRect = castleImage.rectTransform;
            castleRect.anchorMin = castleRect.anchorMax = new Vector2(0f, 1f); castleRect.pivot = new Vector2(0f, 1f);
            castleRect.sizeDelta = new Vector2(width, castle.rect.height * unit);
            castleRect.anchoredPosition = new Vector2(left, -top);
            RectTransform cannonRect = cannonImage.rectTransform;
            cannonImage.sprite = cannonData.sprite;
            cannonRect.anchorMin = cannonRect.anchorMax = new Vector2(0f, 1f);
            cannonRect.sizeDelta = new Vector2(cannonData.sprite.rect.width, cannonData.sprite.rect.height) * scale;
            // pivotPixels.y counts down from the sprite's top, hence the 1 - flip into Unity's
            // bottom-up pivot.
            cannonRect.pivot = new Vector2(cannonData.pivotPixels.x / cannonData.sprite.rect.width,
                1f - cannonData.pivotPixels.y / cannonData.sprite.rect.height);
            // The x offset of 135/220 of the width matches the left castle's mount offset in Mount
            // (175 - 40). The y lifts the pivot above the roof line by the distance from the pivot
            // down to the base row.
            cannonRect.anchoredPosition = new Vector2(left + 135f / 220f * width,
                -top - visibleRoof * unit + (basePixels - cannonData.pivotPixels.y) * scale);
            // Resets any rotation so the displayed cannon is level.
            cannonRect.localEulerAngles = Vector3.zero;
        }

        void LateUpdate()
        {
            // Only portrait layouts depend on container size, so only they re-lay out when either
            // container is resized.
            if (responsivePortrait && game && (lastHomeSize != ((RectTransform)homeCastle.transform.parent).rect.size ||
                lastPreviewSize != ((RectTransform)previewCastle.transform.parent).rect.size)) Refresh();
        }

        /// <summary>
        /// A selected button gets a gold tint and, if it has an Outline, that outline is enabled.
        /// </summary>
        static void Mark(Button button, bool selected)
        {
            button.image.color = selected ? new Color(1f, .79f, .34f) : Color.white;
            Outline outline = button.GetComponent<Outline>();
            if (outline) outline.enabled = selected;
        }
    }
}
