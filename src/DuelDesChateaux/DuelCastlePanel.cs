/*
 * Lets the player browse a draft colour, castle form and cannon with previous/next rows, then
 * apply all three to the profile at once. DuelCastleCustomization binds the panel and calls Begin
 * when it opens, which copies the profile into the draft; browsing only redraws the preview, with
 * previewOnly set. Offline, Apply saves through TryPersist and rolls the profile back if that
 * fails. Online, it sends a modified copy and stays pending until Update sees the connection gone
 * or no longer busy.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DuelDesChateaux
{
    /// <summary>Simple castle, cannon and matched-set browser used by the castle button.</summary>
    public sealed class DuelCastlePanel : MonoBehaviour
    {
        public Button[] previous;
        public Button[] next;
        public Button apply;
        public Text applyLabel;
        public Text[] values; // colour, castle form, cannon
        public Image skinIcon, cannonIcon;

        DuelCastleCustomization customization;
        DuelGameController game;
        /// <summary>
        /// hasDraft holds from Begin until OnDisable; pending blocks every edit during an online
        /// save; applied only chooses the button label.
        /// </summary>
        int colour, variant; bool classic, hasDraft, pending, applied;

        public void Bind(DuelCastleCustomization owner, DuelGameController controller)
        {
            customization = owner; game = controller;
            for (int i = 0; i < 3; i++)
            {
                int row = i;
                previous[i].onClick.AddListener(() => Cycle(row, -1));
                next[i].onClick.AddListener(() => Cycle(row, 1));
            }
            apply.onClick.AddListener(Apply);
        }

        public void Begin()
        {
            DuelProfile data = game.Profile;
            colour = Mathf.Clamp(data.castleColour, 0, customization.skins.colours.Length - 1);
            variant = Mathf.Clamp(data.castleVariant, 0, 3);
            classic = data.classicCannon; hasDraft = true;
            pending = false; applied = false; Refresh();
        }

        void Cycle(int row, int direction)
        {
            if (!hasDraft || pending) return;
            // Adding the count before % keeps the result non-negative, so colour 0 with direction
            // -1 and four colours gives 3. The cannon row ignores direction and just toggles.
            if (row == 0) colour = (colour + direction + customization.skins.colours.Length) %
                customization.skins.colours.Length;
            else if (row == 1) variant = (variant + direction + 4) % 4;
            else classic = !classic;
            applied = false; Refresh();
        }

        bool Online { get { return game.Multiplayer && game.Multiplayer.OnlineProfile != null; } }
        bool Matches(DuelProfile profile)
        { return profile.castleColour == colour && profile.castleVariant == variant &&
            profile.classicCannon == classic; }
        void WriteChoice(DuelProfile profile)
        { profile.castleColour = colour; profile.castleVariant = variant; profile.classicCannon = classic; }
        void Apply()
        {
            // Applying a draft identical to the profile does nothing.
            if (!hasDraft || pending || Matches(game.Profile)) return;
            if (Online)
            {
                if (!game.Multiplayer.CanCustomize) return;
                // Online, the live profile is untouched: a copy carries the draft, and pending
                // takes the result of SaveCosmetics, so a send that is not started leaves the
                // panel editable.
                DuelProfile draft = DuelNetworkProtocol.Copy(game.Profile);
                WriteChoice(draft);
                pending = game.Multiplayer.SaveCosmetics(draft);
            }
            else
            {
                DuelProfile live = game.Profile;
                // Offline, the draft goes into the live profile, and these saved values restore it
                // if TryPersist fails, so a failed save leaves no half-applied choice.
                int previousColour = live.castleColour, previousVariant = live.castleVariant;
                bool previousClassic = live.classicCannon;
                WriteChoice(live);
                applied = game.TryPersist();
                if (!applied)
                {
                    live.castleColour = previousColour; live.castleVariant = previousVariant;
                    live.classicCannon = previousClassic;
                }
                // Redraws the home display from the profile, which now holds either the new choice
                // or the restored one.
                customization.Refresh();
            }
            Refresh();
        }

        public void Refresh()
        {
            if (!hasDraft || !game) return;
            // previewOnly keeps the home-screen castle on the saved profile while the draft is
            // shown.
            customization.RefreshArtwork(colour, variant, classic, true);
            DuelCastleSkins skins = customization.skins;
            values[0].text = skins.colours[colour].title;
            values[1].text = new[] { "I / IV", "II / IV", "III / IV", "IV / IV" }[variant];
            values[2].text = classic ? "Classique" : "Assorti";
            skinIcon.sprite = skins.Castle(colour, variant);
            cannonIcon.sprite = skins.cannons[classic ? 0 : skins.colours[colour].cannon].sprite;
            RefreshButtons();
        }

        void RefreshButtons()
        {
            // Online, edits also need the multiplayer component to allow customising; apply stays
            // off while the draft equals the profile.
            bool controls = !pending && (!Online || game.Multiplayer.CanCustomize);
            apply.interactable = controls && !Matches(game.Profile);
            applyLabel.text = pending ? "ENREGISTREMENT…" : applied ? "APPLIQUÉ" : "APPLIQUER";
            foreach (Button button in previous) button.interactable = !pending;
            foreach (Button button in next) button.interactable = !pending;
        }

        void Update()
        {
            if (!hasDraft || !game) return;
            // The online save counts as finished once the connection is gone or no longer busy.
            // applied then reflects whether the profile now matches the draft.
            if (pending && (!game.Multiplayer.Connected || !game.Multiplayer.Busy))
            {
                pending = false; applied = Online && Matches(game.Profile); customization.Refresh();
            }
            RefreshButtons();
        }

        /// <summary>
        /// Clearing hasDraft turns Refresh and Update into no-ops until the next Begin.
        /// </summary>
        void OnDisable() { hasDraft = pending = applied = false; }
    }
}
