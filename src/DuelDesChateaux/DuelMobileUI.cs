/*
 * Drives the menu and battle overlays of the mobile duel screen on top of a DuelGameController.
 * Bind must run first: it stores the controller and hooks every button to a lambda that changes
 * profile or save data, calls game.Persist() and then redraws through RefreshMenu, RefreshDetail,
 * RefreshChests or RefreshGuide. At most one overlay panel is open at a time, because Open closes
 * all of them before showing its target. Whenever an overlay is open, SyncInput turns off both the
 * menu and battle CanvasGroups. Toasts from Notify time out in Update, unless they are persistent.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DuelDesChateaux
{
    public class DuelMobileUI : MonoBehaviour
    {
        public GameObject chestPanel;
        public GameObject profilePanel;
        public GameObject difficultyPanel;
        public GameObject detailPanel;
        public GameObject chestDialog;
        public GameObject rewardPanel;
        public GameObject pausePanel;
        public GameObject quitPanel;
        public GameObject resultPanel;
        public CanvasGroup menuInput;
        public CanvasGroup battleInput;
        public Button chestButton;
        public Button homeHelp;
        public Button homeFromDeck;
        public Button homeFromChests;
        public Button detailEquip;
        public Button detailUpgrade;
        public Button chestClaim;
        public Button rewardContinue;
        public Button pauseResume;
        public Button pauseQuit;
        public Button quitConfirm;
        public Button quitCancel;
        public Button resultContinue;
        public Button resultHome;
        public Button guidePrevious;
        public Button guideNext;
        public Button[] closeButtons;
        public Button[] profileChoices;
        public Button[] difficultyChoices;
        public Button[] equipChoices;
        public Button[] guideTabs;
        public Text[] wallets;
        public Text[] profileSummaries;
        public Text[] detailStats;
        public Image detailArtwork;
        public Text chestBadge;
        public Text chestRule;
        public Text detailTitle;
        public Text detailLevel;
        public Text detailDescription;
        public Text upgradeLabel;
        public Text equipLabel;
        public Text detailReason;
        public Text chestMessage;
        public Text chestClaimLabel;
        public Text rewardMessage;
        public Text guideTitle;
        public Text guideBody;
        public Text guideCounter;
        public Text resultTitle;
        public Text resultMessage;
        public Text resultAction;
        public GameObject equipStrip;
        public GameObject detailActions;
        public GameObject guideCatalog;
        public DuelUIItem[] equipSlots;
        public Image rewardArtwork;
        public Image resultArtwork;
        public Sprite crownIcon;
        public Sprite coinsIcon;
        public Sprite castleIcon;
        public Sprite chestIcon;
        public Image chestArtwork;
        public GameObject toastPanel;
        public Text toastText;
        public DuelUIItem[] profileCards;
        public DuelUIItem[] difficultyCards;
        public InputField playerNameInput;
        public Button profileApply;
        public Button[] avatarChoices;
        public Sprite[] avatarIcons;
        public Image homeAvatar;
        public Text homeRecord;
        public Text profileRecord;
        public DuelUIItem[] rewardCards;
        public DuelCastleCustomization castleCustomization;
        /// <summary>
        /// When set, Bind looks up a DuelArsenalUI, and several texts and rectangles switch to the
        /// portrait sizes and shorter labels.
        /// </summary>
        public bool portraitLayout;

        DuelGameController game;
        DuelArsenalUI arsenal;
        /// <summary>
        /// Catalog index of the missile shown in the detail panel. The equip and upgrade buttons
        /// act on it.
        /// </summary>
        int selected;
        /// <summary>
        /// Position in game.Profile.chests of the chest shown in the chest dialog. ClaimChest opens
        /// this chest.
        /// </summary>
        int chestIndex;
        /// <summary>
        /// Guide tab from 0 to 4. Tabs 0 to 3 show fixed help text, and tab 4 shows the missile
        /// catalog.
        /// </summary>
        int guidePage;
        /// <summary>
        /// Catalog index browsed on guide tab 4. The previous and next buttons wrap it around.
        /// </summary>
        int guideMissile;
        /// <summary>
        /// Unscaled time after which Update hides the toast. It is set to PositiveInfinity for
        /// persistent messages.
        /// </summary>
        float toastUntil;
        /// <summary>
        /// Remembered from ShowResult so the result continue button can go to the chest page (2)
        /// when a chest was won, or to the deck page (1) otherwise.
        /// </summary>
        bool resultHasChest;
        /// <summary>
        /// Text of the save error currently shown as a persistent toast. ShowSaveError uses it to
        /// clear only its own message.
        /// </summary>
        string lastError;
        DuelFriendsUI friends;
        DuelCastleFightUI homeModes;

        public int SelectedMissile => selected;

        public bool OverlayOpen
        {
            get
            {
                // True while any modal surface is visible, including the bonus and info panels.
                // The toast panel is not counted, so a toast never blocks input.
                return (friends && friends.IsOpen) || (homeModes && homeModes.RoadOpen) || (game.Multiplayer && game.Multiplayer.PanelOpen) || castleCustomization.panel.activeSelf || profilePanel.activeSelf || difficultyPanel.activeSelf || detailPanel.activeSelf || chestDialog.activeSelf ||
                    rewardPanel.activeSelf || pausePanel.activeSelf || quitPanel.activeSelf || resultPanel.activeSelf || game.infoPanel.activeSelf || game.bonusPanel.activeSelf;
            }
        }

        /// <summary>
        /// The bonus panel counts as an overlay for input blocking, but not as a pause, so combat
        /// keeps running while a bonus is being chosen.
        /// </summary>
        public bool CombatPaused => OverlayOpen && !game.bonusPanel.activeSelf;

        /// <summary>
        /// Default names for profile slots 0 and 1, used when a saved name is empty.
        /// </summary>
        static readonly string[] Names = new[] { "Azur", "Braise" };
        static readonly string[] Difficulties = new[] { "Facile", "Moyen", "Difficile" };
        /// <summary>
        /// Portrait labels for the weapon slots, indexed by missile id. Ids past its end fall back
        /// to the catalog title.
        /// </summary>
        static readonly string[] ShortMissiles = new[] { "Brise", "Démol.", "Lourd", "Foreuse", "Polyval.", "Aiguille", "Séisme", "Ricochet", "Bunker", "Météore" };

        /// <summary>
        /// Every call adds another full set of listeners. The loop counts are fixed, so the arrays
        /// must hold at least 3 bonus and difficulty choices, 2 profile choices, 4 chest slots, and
        /// 5 deck, weapon, equip and guide entries.
        /// </summary>
        public void Bind(DuelGameController controller)
        {
            game = controller;
            friends = controller.GetComponent<DuelFriendsUI>();
            homeModes = controller.GetComponent<DuelCastleFightUI>();
            arsenal = portraitLayout ? GetComponent<DuelArsenalUI>() : null;
            castleCustomization.Bind(game);
            game.profileButton.onClick.AddListener(OpenProfile);
            // CleanName may reduce the input to nothing. In that case a toast asks for a name and
            // the profile panel stays open with nothing saved.
            profileApply.onClick.AddListener(() => { var cleaned = DuelProfile.CleanName(playerNameInput.text); if (cleaned.Length == 0) { Notify("Choisis un nom de joueur."); return; } game.Profile.playerName = cleaned; game.Persist(); Close(); RefreshMenu(); });
            // Copying i into id is required: the lambda captures the variable, and with i itself
            // every button would see the loop's final value once clicked.
            for (int i = 0; i < avatarChoices.Length; i++) { int id = i; avatarChoices[i].onClick.AddListener(() => { game.Profile.avatar = id; game.Persist(); RefreshMenu(); }); }
            // With player-versus-player chosen on the home modes, this button opens the online
            // panel instead of the AI difficulty panel.
            game.difficultyButton.onClick.AddListener(() => { if (homeModes && homeModes.PvpSelected) game.Multiplayer.Open(); else Open(difficultyPanel); });
            game.playButton.onClick.AddListener(game.StartBattle);
            game.homeButton.onClick.AddListener(game.ShowMenu);
            // The deck screen may reuse the home button. Registering ShowMenu on it twice would
            // run ShowMenu twice per click.
            if (homeFromDeck != game.homeButton) homeFromDeck.onClick.AddListener(game.ShowMenu);
            homeFromChests.onClick.AddListener(game.ShowMenu);
            game.deckButton.onClick.AddListener(() => Navigate(1));
            chestButton.onClick.AddListener(() => Navigate(2));
            homeHelp.onClick.AddListener(OpenGuide);
            game.infoButton.onClick.AddListener(OpenGuide);
            game.menuButton.onClick.AddListener(OpenPause);
            game.repairButton.onClick.AddListener(game.PassTurn);
            game.spinButton.onClick.AddListener(game.SpinBonus);
            // Bonus choice i and difficulty choice i share this loop because both have exactly
            // three entries. The difficulty index is saved as 0 to 2, matching Difficulties.
            for (int i = 0; i < 3; i++) { int id = i; game.bonusChoices[i].primary.onClick.AddListener(() => game.ChooseBonus(id)); difficultyChoices[i].onClick.AddListener(() => { game.SaveData.difficulty = id; game.Persist(); Close(); RefreshMenu(); }); }
            // Switching profile saves the selection and refills the name field with that profile's
            // name, but leaves the profile panel open.
            for (int i = 0; i < 2; i++) { int id = i; profileChoices[i].onClick.AddListener(() => { game.SaveData.selectedProfile = id; game.Persist(); playerNameInput.text = PlayerName(id); RefreshMenu(); }); }
            // Chest slot buttons pass their slot index. OpenChestAt falls back to the chest page
            // when that slot holds no chest.
            for (int i = 0; i < 4; i++) { int id = i; game.chestSlots[i].primary.onClick.AddListener(() => OpenChestAt(id)); }
            for (int i = 0; i < 5; i++)
            {
                int id = i;
                // The click reads game.Profile.deck[id], not a copy taken at bind time, so it
                // opens whatever missile is in that slot now.
                game.deckSlots[i].primary.onClick.AddListener(() => { if (arsenal) arsenal.OpenCard(game.Profile.deck[id], true); else ShowDetail(game.Profile.deck[id]); });
                // Weapons can only be selected when no overlay is open, which also makes them
                // unselectable while a bonus is being chosen.
                game.weaponSlots[i].primary.onClick.AddListener(() => { if (!OverlayOpen) game.SelectMissile(id); });
                // The equip strip puts the missile shown in the detail panel into deck slot id.
                // Only a successful equip saves, closes and redraws.
                equipChoices[i].onClick.AddListener(() => { if (game.EquipMissile(id, selected)) { game.Persist(); Close(); RefreshMenu(); } });
                guideTabs[i].onClick.AddListener(() => { guidePage = id; RefreshGuide(); });
            }
            // One listener per catalog missile, so game.collectionCards needs at least as many
            // entries as the catalog.
            for (int i = 0; i < game.catalog.missiles.Length; i++)
            {
                int id = i;
                game.collectionCards[i].primary.onClick.AddListener(() => { if (arsenal) arsenal.OpenCard(id, false); else ShowDetail(id); });
            }
            foreach (var close in closeButtons) close.onClick.AddListener(Close);
            // The arsenal gets the first chance to handle equipping. If it returns false, the
            // detail panel swaps its action buttons for the slot strip.
            detailEquip.onClick.AddListener(() => { if (arsenal && arsenal.HandleEquip(selected)) return; equipStrip.SetActive(true); detailActions.SetActive(false); });
            // The toast reads the new level after UpgradeMissile has raised it, for example
            // "Niveau 4 atteint !" after upgrading from 3.
            detailUpgrade.onClick.AddListener(() => { if (game.UpgradeMissile(selected)) { game.Persist(); RefreshMenu(); RefreshDetail(); Notify("Niveau " + game.Profile.levels[selected] + " atteint !"); } });
            chestClaim.onClick.AddListener(ClaimChest);
            rewardContinue.onClick.AddListener(() => Navigate(1));
            pauseResume.onClick.AddListener(Close);
            pauseQuit.onClick.AddListener(() => Open(quitPanel));
            quitCancel.onClick.AddListener(Close);
            quitConfirm.onClick.AddListener(game.AbandonBattle);
            resultContinue.onClick.AddListener(() => Navigate(resultHasChest ? 2 : 1));
            resultHome.onClick.AddListener(game.ShowMenu);
            // Adding the catalog length before subtracting keeps the C# remainder non-negative.
            // With 10 missiles, index 0 goes to (0 + 10 - 1) % 10 = 9.
            guidePrevious.onClick.AddListener(() => { guideMissile = (guideMissile + game.catalog.missiles.Length - 1) % game.catalog.missiles.Length; RefreshGuide(); });
            guideNext.onClick.AddListener(() => { guideMissile = (guideMissile + 1) % game.catalog.missiles.Length; RefreshGuide(); });
        }

        /// <summary>
        /// ShowMenu runs first, then exactly one of home (0), deck (1) or chests (2) is shown. Any
        /// other value hides all three pages.
        /// </summary>
        public void Navigate(int page)
        {
            game.ShowMenu();
            game.homePanel.SetActive(page == 0);
            game.deckPanel.SetActive(page == 1);
            chestPanel.SetActive(page == 2);
            RefreshMenu();
        }

        /// <summary>
        /// Broader than Close: it also hides the multiplayer panel, the chest page and the toast,
        /// and resets the arsenal page.
        /// </summary>
        public void ResetPanels()
        {
            if (friends && friends.panel) friends.panel.SetActive(false);
            if (homeModes && homeModes.roadPanel) homeModes.roadPanel.SetActive(false);
            if (game.Multiplayer && game.Multiplayer.panel) game.Multiplayer.panel.SetActive(false);
            castleCustomization.panel.SetActive(false);
            foreach (var panel in new[] { profilePanel, difficultyPanel, detailPanel, chestDialog, rewardPanel, pausePanel, quitPanel, resultPanel, game.infoPanel }) panel.SetActive(false);
            chestPanel.SetActive(false);
            toastPanel.SetActive(false);
            SyncInput();
            if (arsenal) arsenal.ResetPage();
        }

        void Open(GameObject panel)
        {
            // Any aim in progress is cancelled first, so a drag started before the panel opened
            // does not fire once it is showing.
            game.pointerAim.CancelAim();
            // Close hides every other overlay, which is what keeps at most one panel open.
            Close();
            panel.SetActive(true);
            RefreshMenu();
            // Close already called SyncInput while nothing was showing. This second call sees the
            // new panel and blocks the menu and battle input.
            SyncInput();
        }

        public void Close()
        {
            // Hides the portrait shop panel too when a DuelPortraitUI is present. The multiplayer
            // panel is left as it is.
            var portrait = game.GetComponent<DuelPortraitUI>();
            if (portrait && portrait.shopPanel) portrait.shopPanel.SetActive(false);
            if (friends && friends.panel) friends.panel.SetActive(false);
            if (homeModes && homeModes.roadPanel) homeModes.roadPanel.SetActive(false);
            castleCustomization.panel.SetActive(false);
            foreach (var panel in new[] { profilePanel, difficultyPanel, detailPanel, chestDialog, rewardPanel, pausePanel, quitPanel, resultPanel, game.infoPanel }) panel.SetActive(false);
            SyncInput();
            // Redrawing the battle after closing matters because the weapon and pass buttons use
            // OverlayOpen to decide whether they are interactable.
            if (game.battlePanel.activeSelf) game.RefreshBattle();
        }

        public void SyncInput()
        {
            // Both groups lose interaction and raycasts while any overlay is open. Battle and menu
            // controls therefore cannot be pressed through a panel.
            bool active = !OverlayOpen;
            menuInput.interactable = menuInput.blocksRaycasts = active;
            battleInput.interactable = battleInput.blocksRaycasts = active;
        }

        public void OpenGuide() { Open(game.infoPanel); RefreshGuide(); }
        public string PlayerName(int index)
        {
            // With an online profile loaded, the selected slot shows the live profile's name
            // rather than the saved one. The index must be 0 or 1, matching Names.
            if (game.Multiplayer && game.Multiplayer.OnlineProfile != null && index == game.SaveData.selectedProfile) return game.Profile.playerName;
            return string.IsNullOrEmpty(game.SaveData.profiles[index].playerName) ? Names[index] : game.SaveData.profiles[index].playerName;
        }
        public void OpenProfile() { Open(profilePanel); playerNameInput.text = PlayerName(game.SaveData.selectedProfile); }
        /// <summary>
        /// Indices outside the current chest list do not open a dialog. They go to the chest page
        /// instead.
        /// </summary>
        public void OpenChestAt(int index) { if (index >= 0 && index < game.Profile.chests.Count) { chestIndex = index; Open(chestDialog); RefreshChestDialog(); } else Navigate(2); }
        /// <summary>
        /// Pause opens only during a battle, and not while the bonus or result panel is up.
        /// </summary>
        public void OpenPause() { if (game.battlePanel.activeSelf && !game.bonusPanel.activeSelf && !resultPanel.activeSelf) Open(pausePanel); }
        /// <summary>
        /// The index is clamped to the catalog. RefreshDetail uses it directly as an index into the
        /// catalog, levels and icons.
        /// </summary>
        public void ShowDetail(int missile) { selected = Mathf.Clamp(missile, 0, game.catalog.missiles.Length - 1); Open(detailPanel); equipStrip.SetActive(false); detailActions.SetActive(true); RefreshDetail(); }

        /// <summary>
        /// Revealed bonus cards get a small title near the top, and hidden ones a large centred
        /// title. In portrait, for example, the font size is 27 when revealed and 58 when hidden,
        /// with the rectangle placed inside a 464 by 196 reference size.
        /// </summary>
        public void StyleBonusCards(bool revealed)
        {
            foreach (var card in game.bonusChoices)
            {
                // In portrait the best-fit maximum is set to the chosen font size, so resizing
                // text cannot grow the title past it.
                if (portraitLayout) { card.title.fontSize = revealed ? 27 : 58; DuelResponsiveRect.Place(card.title.transform, revealed ? 142 : 12, revealed ? 16 : 38, revealed ? 290 : 440, revealed ? 50 : 110, new Vector2(464, 196)); card.title.resizeTextMaxSize = card.title.fontSize; }
                else { card.title.fontSize = revealed ? 29 : 84; card.title.rectTransform.anchoredPosition = new Vector2(16, revealed ? -156 : -82); card.title.rectTransform.sizeDelta = new Vector2(324, revealed ? 48 : 142); }
            }
        }

        /// <summary>
        /// An empty or null message hides the toast. Unscaled time keeps the 2.8 second timeout
        /// running when timeScale is zero.
        /// </summary>
        public void Notify(string message, bool persistent = false)
        {
            toastText.text = message;
            toastPanel.SetActive(!string.IsNullOrEmpty(message));
            toastUntil = persistent ? float.PositiveInfinity : Time.unscaledTime + 2.8f;
        }

        public void ShowSaveError(string error)
        {
            // An empty error hides the toast only if it still shows the last error's text, so a
            // newer unrelated toast stays visible.
            if (string.IsNullOrEmpty(error)) { if (lastError != null && toastText.text == lastError) toastPanel.SetActive(false); lastError = null; return; }
            // The same error is shown again only when it has been dismissed or hidden, which
            // avoids restarting an identical toast on each save.
            if (error != lastError || !toastPanel.activeSelf) { lastError = error; Notify(error, true); }
        }

        void Update()
        {
            // Persistent toasts never meet this test, because no time is greater than
            // PositiveInfinity.
            if (toastPanel.activeSelf && Time.unscaledTime > toastUntil) toastPanel.SetActive(false);
        }

        /// <summary>
        /// Redraws every menu surface from game.Profile and game.SaveData: names, records, wallets,
        /// difficulty, profile cards, deck and equip slots, collection, chests and arsenal.
        /// avatarIcons must cover every stored avatar id.
        /// </summary>
        public void RefreshMenu()
        {
            castleCustomization.Refresh();
            var profile = game.Profile;
            game.profileName.text = PlayerName(game.SaveData.selectedProfile);
            homeAvatar.sprite = avatarIcons[profile.avatar];
            homeRecord.text = profile.trophies + " trophées   ·   " + profile.wins + " victoires\n" + profile.games + " matchs   ·   " + (profile.games - profile.wins) + " défaites";
            // Portrait layout replaces the long record with the trophy count alone.
            if (portraitLayout) homeRecord.text = profile.trophies.ToString();
            // Zero games gives 0 % rather than dividing by zero. For example, 7 wins in 9 games
            // gives 100 × 7 / 9 = 77.8, rounded to 78 %.
            profileRecord.text = profile.trophies + " trophées\n" + profile.games + " matchs · " + profile.wins + " victoires\n" + (profile.games - profile.wins) + " défaites · " + (profile.games == 0 ? 0 : Mathf.RoundToInt(100f * profile.wins / profile.games)) + " % de victoires";
            for (int i = 0; i < avatarChoices.Length; i++) avatarChoices[i].image.color = i == profile.avatar ? new Color(1, .85f, .35f) : Color.white;
            foreach (var text in wallets) text.text = profile.coins.ToString();
            game.profileStats.text = profile.wins + " victoires · " + profile.games + " duels";
            bool onlineMenu = game.Multiplayer && game.Multiplayer.OnlineProfile != null;
            bool pvpSelected = onlineMenu || (homeModes && homeModes.PvpSelected);
            game.difficultyTitle.text = pvpSelected ? "DUEL EN LIGNE" : "IA " + Difficulties[game.SaveData.difficulty];
            // The difficulty button stays usable online only when home modes exist, since it then
            // opens the multiplayer panel.
            game.difficultyButton.interactable = homeModes || !onlineMenu;
            foreach (var choice in profileChoices) choice.interactable = !onlineMenu;
            chestBadge.text = profile.chests.Count + "/4";
            for (int i = 0; i < 2; i++)
            {
                // When online, the selected slot displays the live profile, while the other slot
                // keeps its saved data.
                var shown = onlineMenu && i == game.SaveData.selectedProfile ? profile : game.SaveData.profiles[i];
                profileCards[i].title.text = PlayerName(i);
                profileCards[i].artwork.sprite = avatarIcons[shown.avatar];
                profileSummaries[i].text = shown.trophies + " trophées · " + shown.games + " matchs";
                profileCards[i].Highlight(i == game.SaveData.selectedProfile);
            }
            for (int i = 0; i < 3; i++) difficultyCards[i].Highlight(i == game.SaveData.difficulty);
            for (int slot = 0; slot < 5; slot++)
            {
                int missile = profile.deck[slot];
                // The same values go to the menu deck slot and the matching equip strip slot,
                // labelled 1 to 5 by position.
                foreach (var item in new[] { game.deckSlots[slot], equipSlots[slot] }) { item.artwork.sprite = game.missileIcons[missile]; item.title.text = (slot + 1).ToString(); item.body.text = "Niv. " + profile.levels[missile]; }
            }
            for (int i = 0; i < game.catalog.missiles.Length; i++)
            {
                var item = game.collectionCards[i];
                item.title.text = game.catalog.missiles[i].title;
                item.body.text = "Niv. " + profile.levels[i] + " · " + profile.cards[i] + "/" + DuelEconomy.CardsRequired(profile.levels[i], i);
                // Cards for missiles currently in the deck are highlighted.
                item.Highlight(Array.IndexOf(profile.deck, i) >= 0);
                item.primary.interactable = true;
            }
            RefreshChests();
            if (arsenal) arsenal.Refresh();
        }

        public void RefreshChests()
        {
            for (int i = 0; i < 4; i++)
            {
                var item = game.chestSlots[i];
                bool exists = i < game.Profile.chests.Count;
                item.title.text = exists ? "Coffre" : "Libre";
                item.artwork.sprite = exists ? chestIcon : crownIcon;
                // Occupied slots place a larger chest image and empty slots a smaller crown image,
                // inside a 249 by 326 reference size.
                if (portraitLayout) DuelResponsiveRect.Place(item.artwork.transform, exists ? 40 : 79, exists ? 18 : 49, exists ? 169 : 92, exists ? 146 : 79, new Vector2(249, 326));
                item.body.text = exists ? ChestTime(i) : "—";
                item.actionText.text = exists ? "Ouvrir" : "Gagne un duel";
                item.primary.interactable = true;
            }
            // Four chests fill every slot, so the rule text then asks the player to open one.
            chestRule.text = game.Profile.chests.Count == 4 ? "Ouvre un coffre pour libérer un emplacement." : "Une victoire = un coffre · Prêt après 10 min";
            // Keeps the open dialog's countdown and button label in step with the slot list.
            if (chestDialog.activeSelf) RefreshChestDialog();
        }

        string ChestTime(int index)
        {
            // Negative remaining time is clamped to zero, which shows PRÊT.
            long remaining = Math.Max(0, game.Profile.chests[index].readyAt - DuelProgress.Now);
            // The difference is formatted as minutes and two-digit seconds. For example, 125
            // remaining gives "2:05".
            return remaining == 0 ? "PRÊT" : (remaining / 60) + ":" + (remaining % 60).ToString("00");
        }

        void RefreshChestDialog()
        {
            // The chest may have gone since the dialog opened. An index past the list closes the
            // dialog instead of reading out of range.
            if (chestIndex >= game.Profile.chests.Count) { Close(); return; }
            bool ready = game.Profile.chests[chestIndex].readyAt <= DuelProgress.Now;
            chestArtwork.sprite = chestIcon;
            chestMessage.text = (ready ? "Ton coffre est prêt !" : "Prêt dans " + ChestTime(chestIndex) + " · Clé gratuite") + "\n50 à 100 pièces + 6 cartes de missiles";
            // The label only changes wording. ClaimChest opens a chest the same way whether or not
            // it is ready.
            chestClaimLabel.text = ready ? "OUVRIR LE COFFRE" : "CLÉ GRATUITE · OUVRIR";
        }

        void ClaimChest()
        {
            // Ignores clicks that arrive after the dialog was closed.
            if (!chestDialog.activeSelf) return;
            // With an online profile the claim is handed to the multiplayer layer, and nothing is
            // changed locally here.
            if (game.Multiplayer && game.Multiplayer.OnlineProfile != null) { game.Multiplayer.OpenChest(chestIndex); return; }
            // A fresh System.Random is seeded from Unity's random generator for each roll.
            var reward = DuelChestReward.Roll(new System.Random(UnityEngine.Random.Range(0, int.MaxValue)));
            // If the profile refuses to open the chest, nothing is saved and no reward panel
            // appears.
            if (!game.Profile.OpenChest(chestIndex, reward)) return;
            game.Persist();
            // Open refreshes the menu before the reward text and cards are filled, and the final
            // RefreshMenu shows the new coins and cards.
            Open(rewardPanel);
            rewardMessage.text = "+" + reward.coins + " pièces · 6 cartes";
            DisplayRewardCards(reward.cards);
            RefreshMenu();
        }

        public void RefreshOpenDetail() { if (detailPanel.activeSelf) RefreshDetail(); }

        /// <summary>
        /// Displays a reward that was rolled elsewhere, using the same layout as a local chest
        /// claim.
        /// </summary>
        public void ShowNetworkReward(int coins, int[] cards)
        {
            Open(rewardPanel);
            rewardMessage.text = "+" + coins + " pièces · 6 cartes";
            DisplayRewardCards(cards);
            RefreshMenu();
        }

        /// <summary>
        /// cards is indexed by missile id with a count per missile. For example, {2, 0, 4} shows
        /// two cards, missile 0 with "+2 cartes" and missile 2 with "+4 cartes".
        /// </summary>
        void DisplayRewardCards(int[] cards)
        {
            // Every card is hidden first, so leftover cards from an earlier reward do not remain
            // visible.
            foreach (var card in rewardCards) card.gameObject.SetActive(false);
            int shown = 0;
            // Missiles with a count are placed in order. Any beyond the number of reward cards are
            // not shown.
            for (int i = 0; i < cards.Length && shown < rewardCards.Length; i++)
                if (cards[i] > 0)
                {
                    var item = rewardCards[shown++];
                    item.gameObject.SetActive(true);
                    item.artwork.sprite = game.missileIcons[i];
                    // In portrait, missiles 0 and 2 use fixed titles split over two lines. The
                    // rest use the catalog title.
                    item.title.text = portraitLayout && i == 0 ? "Brise-\nchâteau"
                                     : portraitLayout && i == 2 ? "Missile\nlourd"
                                     : game.catalog.missiles[i].title;
                    item.body.text = "+" + cards[i] + (cards[i] == 1 ? " carte" : " cartes");
                }
        }

        /// <summary>
        /// Shows the missile in selected at its current level, beside the next level's stats. Level
        /// 10 counts as the maximum, and then no next stats are shown.
        /// </summary>
        void RefreshDetail()
        {
            var def = game.catalog.missiles[selected];
            int level = game.Profile.levels[selected];
            detailTitle.text = def.title;
            detailArtwork.sprite = game.missileIcons[selected];
            bool equipped = Array.IndexOf(game.Profile.deck, selected) >= 0;
            bool maxed = level >= 10;
            detailLevel.text = "NIVEAU " + level + "/10" + (equipped ? " · ÉQUIPÉ" : "");
            detailDescription.text = def.description;
            // A maxed missile passes null for the next stats, so WriteStats prints only the
            // current values.
            WriteStats(detailStats, def.AtLevel(level), maxed ? (MissileStats?)null : def.AtLevel(level + 1));
            detailEquip.interactable = !equipped;
            equipLabel.text = equipped ? "Équipé" : "Équiper";
            int price = DuelEconomy.UpgradePrice(level, selected);
            detailUpgrade.interactable = game.Profile.CanUpgrade(selected);
            upgradeLabel.text = maxed ? "Niveau maximum" : "Améliorer · " + price;
            // Coins are checked before cards. If the coins are short, that reason is shown even
            // when the cards are also short.
            detailReason.text = maxed ? "Niveau maximum atteint" : "Cartes " + game.Profile.cards[selected] + "/" + DuelEconomy.CardsRequired(level, selected) + " · " + price + " pièces" + (game.Profile.coins < price ? " (pièces insuffisantes)" : !game.Profile.CanUpgrade(selected) ? " (cartes insuffisantes)" : " · Prêt à améliorer");
            if (arsenal) arsenal.RefreshDetail(selected);
        }

        /// <summary>
        /// fields must hold at least four Text entries, filled in this order: castle damage,
        /// environment damage, castle radius, ground radius.
        /// </summary>
        static void WriteStats(Text[] fields, MissileStats current, MissileStats? next)
        {
            int[] values = { current.damage, current.environmentDamage, current.castleRadius, current.groundRadius };
            // Without next stats, upgraded reuses the current values, but no arrow is written in
            // that case.
            int[] upgraded = next.HasValue ? new[] { next.Value.damage, next.Value.environmentDamage, next.Value.castleRadius, next.Value.groundRadius } : values;
            string[] labels = { "Dégâts château", "Dégâts environnement", "Portée château", "Portée environnement" };
            // For example, current damage 40 and next 48 gives "Dégâts château 40 → 48", with the
            // arrow part in green rich text.
            for (int i = 0; i < 4; i++) fields[i].text = labels[i] + " " + values[i] + (next.HasValue ? " <color=#8CFFA5>→ " + upgraded[i] + "</color>" : "");
        }

        void RefreshGuide()
        {
            for (int i = 0; i < 5; i++) guideTabs[i].image.color = i == guidePage ? new Color(1f, .89f, .6f) : Color.white;
            // Tab 4 swaps the text body for the catalog view.
            guideCatalog.SetActive(guidePage == 4);
            guideBody.gameObject.SetActive(guidePage != 4);
            string[] titles = { "Viser au doigt", "Munitions et roulette", "Terrain, vent et porte", "Profil et progression" };
            string[] bodies = {
                "Tire le doigt derrière et en bas du canon.\nLe missile part à l’opposé. Plus tu tires loin, plus il part fort.\n\nRelâche pour tirer. Reviens sur le canon ou sors de l’arène pour annuler." + (portraitLayout ? "\n\nPince à deux doigts pour zoomer. Glisse ailleurs pour déplacer la vue. La mini-carte permet aussi de se déplacer." : ""),
                "Une munition par missile du deck au départ. Chaque tir en consomme une.\n\nAu départ puis tous les 3 tours personnels : +30 PV max, soin de 40 PV ou +3 munitions. Tu peux passer ton tour.",
                "La Foreuse creuse pendant 0,2 s sans exploser. Séisme marque une zone détruite au prochain tir de son propriétaire.\n\nLa porte change à chaque tour : +1 à +3 ajoute des missiles ; −1 absorbe le tir ; 0 est neutre.",
                "Victoire : +30 trophées et un coffre si une place est libre. Défaite ou abandon : −15 trophées.\n\nUn coffre donne des pièces et 6 cartes. Les cartes et les pièces servent à améliorer tes missiles."
            };
            // Tabs 0 to 3 index the titles and bodies arrays directly. Tab 4 falls through to the
            // missile stats.
            if (guidePage < 4)
            {
                guideTitle.text = titles[guidePage];
                guideBody.text = bodies[guidePage];
                return;
            }
            var def = game.catalog.missiles[guideMissile];
            var stats = def.AtLevel(game.Profile.levels[guideMissile]);
            guideTitle.text = def.title;
            guideCounter.text = "Niveau " + game.Profile.levels[guideMissile] + " · " + (guideMissile + 1) + "/" + game.catalog.missiles.Length;
            // The catalog stats go into the controller's info text, not into guideBody, which is
            // hidden on this tab.
            game.infoText.text = "Dégâts château : " + stats.damage + " PV\nDégâts environnement : " + stats.environmentDamage + "\nPortée château : " + stats.castleRadius + "\nPortée environnement : " + stats.groundRadius + "\n\n" + def.description;
        }

        /// <summary>
        /// Redraws the battle HUD from game.Simulation for the local player. Names come from
        /// multiplayer players when online, and otherwise from the local profile and the AI
        /// difficulty.
        /// </summary>
        public void RefreshBattle()
        {
            var sim = game.Simulation;
            int localPlayer = game.LocalPlayer;
            bool multiplayer = game.IsMultiplayer;
            // The local player may act only in the aim phase, on their own turn, with no overlay
            // open, and, when online, when the multiplayer layer allows it.
            bool myTurn = sim.phase == DuelPhase.Aim && sim.player == localPlayer && !OverlayOpen && (!multiplayer || game.Multiplayer.CanAct);
            for (int player = 0; player < 2; player++)
            {
                game.healthText[player].text = (multiplayer ? game.Multiplayer.Players[player].playerName : player == 0 ? PlayerName(game.SaveData.selectedProfile) : "IA " + Difficulties[sim.difficulty]) + "\n" + sim.hp[player] + "/" + sim.maxHp[player];
                // The cast to float avoids integer division, and the clamp keeps the fill between
                // 0 and 1 if hp goes beyond maxHp.
                game.healthFill[player].fillAmount = Mathf.Clamp01(sim.hp[player] / (float)sim.maxHp[player]);
            }
            game.turnText.text = sim.phase == DuelPhase.Bonus ? "BONUS" : sim.phase == DuelPhase.Won ? "FIN DU DUEL" : sim.phase == DuelPhase.Flight || sim.phase == DuelPhase.Impact ? "EN VOL" : sim.player == localPlayer ? "À TOI" : multiplayer ? "ADVERSE" : "TOUR DE L’IA";
            game.windText.text = (sim.wind >= 0 ? "→ " : "← ") + Math.Abs(sim.wind) + " km/h";
            game.messageText.text = myTurn ? (sim.HasAmmo(localPlayer) ? "Tire derrière · relâche" : "Plus de munitions · Passe ton tour") : sim.phase == DuelPhase.Bonus ? (sim.player == localPlayer ? "Choisis ton bonus" : "Bonus de l’adversaire…") : sim.player != localPlayer ? (multiplayer ? "L’adversaire joue…" : "L’IA prépare son tir…") : "Missile en vol";
            // Any non-empty multiplayer status replaces the turn message chosen above.
            if (multiplayer && !string.IsNullOrEmpty(game.Multiplayer.Status)) game.messageText.text = game.Multiplayer.Status;
            // Counts turns until the next roulette, which comes every 3 personal turns. For
            // example, 4 turns taken gives 3 - 4 % 3 = 2, and the value always stays between 1 and
            // 3.
            game.supplyText.text = "Roulette : " + (3 - sim.turnsTaken[localPlayer] % 3) + " tours" + (multiplayer ? " · " + Mathf.CeilToInt(game.Multiplayer.Remaining) + " s" : "");
            game.repairText.text = portraitLayout ? "» Passer" : "Passer\nle tour";
            game.repairButton.interactable = myTurn;
            for (int slot = 0; slot < 5; slot++)
            {
                int missile = game.Profile.deck[slot];
                var item = game.weaponSlots[slot];
                item.title.text = portraitLayout && missile < ShortMissiles.Length ? ShortMissiles[missile] : game.catalog.missiles[missile].title;
                item.artwork.sprite = game.missileIcons[missile];
                item.body.text = "×" + sim.charges[localPlayer, missile];
                // A weapon can be picked only on the player's own turn and only while it still has
                // charges left.
                item.primary.interactable = myTurn && sim.charges[localPlayer, missile] > 0;
                item.Highlight(missile == sim.aim[localPlayer].missile);
            }
        }

        /// <summary>
        /// Shows the result overlay and remembers whether a chest was won, which decides where the
        /// continue button navigates.
        /// </summary>
        public void ShowResult(bool win, bool chest)
        {
            resultHasChest = chest;
            Open(resultPanel);
            // A win shows the chest icon when a chest was earned and the crown otherwise. A loss
            // shows the castle.
            resultArtwork.sprite = win ? chest ? chestIcon : crownIcon : castleIcon;
            resultTitle.text = win ? "VICTOIRE !" : "DÉFAITE";
            // The trophy change is fixed text (+30 or −15). The total is read from the profile as
            // it stands when this is shown.
            resultMessage.text = (win ? "+30 trophées · " : "−15 trophées · ") + game.Profile.trophies + " au total\n" + (win ? (chest ? "Un coffre gagné : pièces et cartes !" : "Coffres pleins : libère une place.") : "Prépare ton prochain deck.");
            resultAction.text = chest ? "MES COFFRES" : "MON ARSENAL";
        }
    }
}
