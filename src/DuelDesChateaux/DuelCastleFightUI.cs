/*
 * Keeps the home screen's PvE/PvP switch and the trophy road panel in step with the profile's
 * trophies and the multiplayer connection. Choosing a mode connects or disconnects multiplayer and
 * asks the controller to rebuild the menu. Refresh derives the arena, progress texts and rail
 * positions from the trophy count, and LateUpdate re-runs it whenever that count differs from the
 * last one drawn. The road assumes four arenas 1000 trophies apart, topping out at 3000.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace DuelDesChateaux
{
    /// <summary>Home-screen PvE/PvP selector and trophy roadmap.</summary>
    public sealed class DuelCastleFightUI : MonoBehaviour
    {
        public static readonly string[] ArenaNames = { "Vallée", "Forêt", "Îles célestes", "Ruines sombres" };

        public DuelGameController game;
        public GameObject roadPanel;
        public Button pvp, pve, openRoad, closeRoad;
        public Image modeSwitch;
        public Image roadFill;
        public Sprite pvpSprite, pveSprite;
        public Text total, nextArena, currentArena, remaining, percentage;
        public Image railFill;
        public Text playerLabel;
        public Image[] arenaArt;
        public Image[] arenaSelection;
        public GameObject[] arenaLocks;
        public RectTransform playerMarker;
        bool selectedPvp;
        /// <summary>
        /// PvP also counts as selected whenever the multiplayer component holds an online profile,
        /// even while the flag is off.
        /// </summary>
        public bool PvpSelected { get { return selectedPvp || (game && game.Multiplayer &&
            game.Multiplayer.OnlineProfile != null); } }
        public bool RoadOpen { get { return roadPanel && roadPanel.activeSelf; } }

        private void Start()
        {
            pvp.onClick.AddListener(() => SelectMode(true));
            pve.onClick.AddListener(() => SelectMode(false));
            openRoad.onClick.AddListener(OpenRoad);
            closeRoad.onClick.AddListener(() => { roadPanel.SetActive(false);
                game.mobileUI.SyncInput(); });
            Refresh();
        }
        /// <summary>
        /// Sets the flag only, without connecting or refreshing as SelectMode does.
        /// </summary>
        public void MarkPvp(bool value) { selectedPvp = value; }
        public void SelectMode(bool value)
        {
            selectedPvp = value;
            if (!value && game.Multiplayer) game.Multiplayer.Disconnect();
            if (value && game.Multiplayer) game.Multiplayer.Connect(false);
            game.RefreshMenu(); Refresh();
        }
        public void OpenRoad()
        {
            game.mobileUI.Close();
            if (game.Multiplayer) game.Multiplayer.ClosePanel();
            // Overlays and any aim in progress are cancelled before the road opens, and the panel
            // is moved last in its parent so it draws on top.
            game.pointerAim.CancelAim();
            roadPanel.SetActive(true);
            roadPanel.transform.SetAsLastSibling();
            Refresh(); game.mobileUI.SyncInput();
        }

        public static int ArenaIndex(int trophies) { return DuelMapCatalog.ArenaIndex(trophies); }
        public static float Progress(int trophies)
        {
            // Progress is the trophies past the current arena's 1000-step threshold, so with arena
            // index 1, 1450 trophies gives 0.45. From 3000 up the bar is full.
            if (trophies >= 3000) return 1f;
            return Mathf.Clamp01((trophies - Mathf.Max(0, ArenaIndex(trophies)) * 1000) / 1000f);
        }

        /// <summary>
        /// Starting at -1 guarantees a mismatch in LateUpdate, because displayed counts are never
        /// below 0.
        /// </summary>
        int displayedTrophies = -1;

        public void Refresh()
        {
            if (!game || game.SaveData == null) return;
            modeSwitch.sprite = PvpSelected ? pvpSprite : pveSprite;
            // Negative trophy totals are treated as 0 throughout.
            int points = Mathf.Max(0, game.Profile.trophies);
            int arena = ArenaIndex(points);
            displayedTrophies = points;
            total.text = points.ToString("N0", CultureInfo.GetCultureInfo("fr-FR"));
            bool last = arena == 3; float progress = Progress(points);
            nextArena.text = last ? "Toutes les arènes débloquées"
                : "Prochaine arène : <color=#FFE454>"+((arena+1)*1000).ToString("N0",
                    CultureInfo.GetCultureInfo("fr-FR"))+" trophées</color>";
            currentArena.text = "Arène actuelle : <color=#FFE454>"+ArenaNames[arena]+"</color>";
            // For example, 1450 trophies in arena 1 reads as 550 trophies before the arena at
            // index 2.
            remaining.text = last ? "Sommet du parcours atteint"
                : ((arena+1)*1000-points)+" trophées avant "+ArenaNames[arena+1];
            percentage.text = Mathf.FloorToInt(progress*100f)+" %";
            roadFill.fillAmount = progress;
            // The rail covers 0 to 3000 on a 540×960 reference, and its fill grows upward from y
            // 794. For example, 1500 trophies gives a fill of height 279 starting at y 515, and
            // the 48-tall marker is centred on 515.
            float railProgress = Mathf.Clamp01(points / 3000f);
            railFill.enabled = railProgress > 0f;
            DuelResponsiveRect.Place(railFill.transform, 219f, 236f + 558f * (1f - railProgress), 26f,
                558f * railProgress, new Vector2(540f, 960f));
            playerLabel.text = "VOUS · " + points;
            float playerY = Mathf.Lerp(794f, 236f, railProgress);
            DuelResponsiveRect.Place(playerMarker, 22f, playerY - 24f, 178f, 48f, new Vector2(540f, 960f));
            for (int i = 0; i < 4; i++)
            {
                // Arena i unlocks at i × 1000 trophies, so with non-negative points arena 0 is
                // always open.
                bool unlocked = points >= i * 1000; arenaLocks[i].SetActive(!unlocked);
                arenaArt[i].color = unlocked ? Color.white : new Color(.65f, .7f, .8f, 1f);
                arenaSelection[i].enabled = i == arena;
            }
        }

        private void LateUpdate()
        {
            if (!game || game.SaveData == null) return;
            // The sprite is reapplied every frame because PvpSelected can change with the
            // connection while trophies stay the same.
            modeSwitch.sprite = PvpSelected ? pvpSprite : pveSprite;
            if (displayedTrophies != Mathf.Max(0, game.Profile.trophies)) Refresh();
        }
    }
}
