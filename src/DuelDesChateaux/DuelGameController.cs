/*
 * Runs a two-castle artillery duel in Unity. It loads the save, builds a DuelSimulation, wires the
 * menu, deck and battle buttons, and switches between the menu, starting-bonus and battle panels.
 * In single-player, Update advances the simulation in fixed 1/240 s steps and renders the arena.
 * The opponent runs as a coroutine that searches angle/power pairs, and the result is recorded
 * once through the resultRecorded guard. In multiplayer, player actions become commands to
 * DuelMultiplayer, and the network side drives the battle through StartNetworkBattle,
 * SyncNetworkPhase, RenderNetwork and ShowNetworkResult instead of Update. When a DuelMobileUI is
 * assigned, button binding and the menu, chest and battle refreshes are handed to it.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DuelDesChateaux
{
    public class DuelGameController : MonoBehaviour
    {
        /// <summary>
        /// Indexed by SaveData.selectedProfile, which the profile button flips between 0 and 1, so
        /// exactly two entries are needed.
        /// </summary>
        static readonly string[] Names = {"Azur", "Braise"};
        /// <summary>
        /// Both this array and Descriptions are indexed by a difficulty that the difficulty button
        /// cycles modulo 3, so each must keep three entries in the same order.
        /// </summary>
        static readonly string[] Difficulties = {"Facile","Moyen","Difficile"};
        static readonly string[] Descriptions = {
            "Visée approximative et missiles souvent choisis au hasard.",
            "Visée plus précise et missiles généralement adaptés à la cible.",
            "Calcul précis des trajectoires et choix du missile selon les dégâts possibles."
        };
        public DuelCatalog catalog;
        public DuelMobileUI mobileUI;
        [Header("Scene panels — no runtime UI creation")]
        public GameObject menuPanel;
        public GameObject homePanel;
        public GameObject deckPanel;
        public GameObject battlePanel;
        public GameObject bonusPanel;
        public GameObject infoPanel;
        public DuelArenaView arena;
        [Header("Menu")] public Text profileName;
        public Text profileStats;
        public Text menuMessage;
        public Text difficultyTitle;
        public Text difficultyHelp;
        public Button profileButton;
        public Button difficultyButton;
        public Button playButton;
        public Button homeButton;
        public Button deckButton;
        /// <summary>
        /// The loops below use fixed counts: at least 4 chest slots, 5 deck slots and 5 weapon
        /// slots, 3 bonus choices, and one collection card per catalog missile.
        /// </summary>
        public DuelUIItem[] chestSlots;
        public DuelUIItem[] deckSlots;
        public DuelUIItem[] collectionCards;
        /// <summary>
        /// Indexed by missile index. RefreshBattle checks the array length first, but RevealBonus
        /// indexes it directly when no roulette is assigned.
        /// </summary>
        public Sprite[] missileIcons;
        /// <summary>
        /// Both arrays are indexed by team, 0 for the local player and 1 for the opponent.
        /// </summary>
        [Header("Battle")] public Text[] healthText;
        public Image[] healthFill;
        public Text turnText;
        public Text windText;
        public Text messageText;
        public Text supplyText;
        public Text repairText;
        public Text battleTitle;
        public DuelPointerAim pointerAim;
        public Button repairButton;
        public Button menuButton;
        public Button infoButton;
        public Button closeInfoButton;
        public DuelUIItem[] weaponSlots;
        public Text infoText;
        [Header("Starting bonus")] public Button spinButton;
        public Text bonusMessage;
        public DuelUIItem[] bonusChoices;
        public DuelBonusRoulette bonusRoulette;
        /// <summary>
        /// Deck slot (0–4) picked with a deck slot button; a collection card's equip button places
        /// its missile into this slot. It starts at 0.
        /// </summary>
        int replaceSlot;
        /// <summary>
        /// accumulator holds real time not yet consumed by fixed simulation steps. nextMenuRefresh
        /// is the unscaled time of the next once-per-second chest countdown refresh while the menu
        /// is open.
        /// </summary>
        float accumulator, nextMenuRefresh;
        /// <summary>
        /// Handles are kept so CancelRoutines can stop them, and so Update and SpinBonus do not
        /// start a second copy while one is running.
        /// </summary>
        Coroutine aiRoutine, bonusRoutine;
        /// <summary>
        /// Together with lastTurn, this lets Update call RefreshBattle only when the phase or the
        /// turn number changes, not every frame.
        /// </summary>
        DuelPhase lastPhase;
        int lastTurn;
        /// <summary>
        /// Becomes true only when the reveal coroutine has filled the three cards; it gates
        /// choosing and blocks another spin.
        /// </summary>
        bool bonusReady;
        /// <summary>
        /// Single-player choice deadline: 11.8 s after PrepareBonus. That covers the 1.8 s reveal
        /// plus the 10 s that the roulette status can show.
        /// </summary>
        float localBonusDeadline;
        /// <summary>
        /// Prevents counting a result twice. FinishBattle is reached every frame while the phase is
        /// Won, and abandoning or a network result may also arrive.
        /// </summary>
        bool resultRecorded;
        /// <summary>
        /// Filled through the out parameter of DuelProgress.Load and Save. A non-empty value is
        /// shown in place of the menu message.
        /// </summary>
        string saveError;
        public DuelSimulation Simulation { get; private set; }
        public DuelSave SaveData { get; private set; }
        public DuelMultiplayer Multiplayer { get; private set; }
        public bool IsMultiplayer { get { return Multiplayer && Multiplayer.InMatch; } }
        public int LocalPlayer { get { return IsMultiplayer ? Multiplayer.Seat : 0; } }
        /// <summary>
        /// When set, TryPersist reports success without writing to disk. It is ignored while an
        /// online profile is active.
        /// </summary>
        public bool UseTransientProgress { get; set; }
        /// <summary>
        /// An online profile, when present, takes precedence over the locally selected save
        /// profile.
        /// </summary>
        public DuelProfile Profile
        {
            get
            {
                if (Multiplayer && Multiplayer.OnlineProfile != null) return Multiplayer.OnlineProfile;
                return SaveData.profiles[SaveData.selectedProfile];
            }
        }
        public bool CanPlayerAim
        {
            // Aiming requires all of the following: the Aim phase, the local seat's turn,
            // permission to act online, at least one charge of the selected missile, a visible
            // battle panel, and no bonus, info or mobile overlay open.
            get { return Simulation != null && Simulation.phase == DuelPhase.Aim && Simulation.player == LocalPlayer &&
                         (!IsMultiplayer || Multiplayer.CanAct) && Simulation.charges[LocalPlayer, Simulation.aim[LocalPlayer].missile] > 0 &&
                         battlePanel.activeInHierarchy && !bonusPanel.activeSelf && !infoPanel.activeSelf &&
                         (!mobileUI || !mobileUI.OverlayOpen); }
        }
        /// <summary>
        /// While true, Update stops stepping the simulation and the AI coroutine stops its thinking
        /// timer and its search.
        /// </summary>
        public bool IsCombatPaused { get { return infoPanel.activeSelf || (mobileUI && mobileUI.CombatPaused); } }
        void Awake()
        {
            // The roulette gets its back-reference first so PrepareBonus can drive it later.
            if (!bonusRoulette) bonusRoulette = bonusPanel.GetComponent<DuelBonusRoulette>();
            if (bonusRoulette) bonusRoulette.game = this;
            Multiplayer = GetComponent<DuelMultiplayer>();
            SaveData = DuelProgress.Load(out saveError);
            // Seeded from the tick count, so each session gets a different seed. ShowMenu calls
            // Simulation.Abort, so the simulation must exist before ShowMenu runs at the end of
            // Awake.
            Simulation = new DuelSimulation(catalog.missiles, System.Environment.TickCount);
            Simulation.ConfigureTerrain(arena.originalTerrain);
            if (arena.maps) arena.ConfigureMap(Simulation, 0);
            BindButtons();
            ShowMenu();
        }
        void BindButtons()
        {
            // With a mobile UI, it binds its own controls and none of the listeners below are
            // added.
            if (mobileUI) { mobileUI.Bind(this); return; }
            // 1 - selected toggles 0↔1; the choice is saved right away.
            profileButton.onClick.AddListener(delegate { SaveData.selectedProfile = 1 - SaveData.selectedProfile; Persist(); RefreshMenu(); });
            // Cycles 0 → 1 → 2 → 0.
            difficultyButton.onClick.AddListener(delegate { SaveData.difficulty = (SaveData.difficulty + 1) % 3; Persist(); RefreshMenu(); });
            playButton.onClick.AddListener(StartBattle);
            homeButton.onClick.AddListener(delegate { homePanel.SetActive(true); deckPanel.SetActive(false); RefreshMenu(); });
            deckButton.onClick.AddListener(delegate { homePanel.SetActive(false); deckPanel.SetActive(true); RefreshMenu(); });
            menuButton.onClick.AddListener(ShowMenu);
            repairButton.onClick.AddListener(delegate { Simulation.Repair(); RefreshBattle(); });
            infoButton.onClick.AddListener(delegate { pointerAim.CancelAim(); infoPanel.SetActive(true); RefreshInfo(); });
            closeInfoButton.onClick.AddListener(delegate { infoPanel.SetActive(false); });
            spinButton.onClick.AddListener(SpinBonus);
            // Each loop copies its counter into a local before capturing it. Otherwise every
            // delegate would share the loop variable and see its final value (3, 4 or 5).
            for (int b = 0; b < 3; b++)
            {
                int bonus = b; bonusChoices[b].primary.onClick.AddListener(delegate { ChooseBonus(bonus); });
            }
            for (int c = 0; c < 4; c++)
            {
                int chest = c; chestSlots[c].primary.onClick.AddListener(delegate { OpenChest(chest); });
            }
            for (int slot = 0; slot < 5; slot++)
            {
                int copy = slot;
                deckSlots[slot].primary.onClick.AddListener(delegate { replaceSlot = copy; RefreshMenu(); });
                weaponSlots[slot].primary.onClick.AddListener(delegate { SelectMissile(copy); });
            }
            for (int m = 0; m < catalog.missiles.Length; m++)
            {
                int missile = m;
                // Equip uses the replaceSlot current at click time. The message, save and refresh
                // happen only when the profile reports that the equip or upgrade succeeded.
                collectionCards[m].primary.onClick.AddListener(delegate {
                    if (Profile.Equip(replaceSlot, missile)) { menuMessage.text = catalog.missiles[missile].title + " équipé dans l’emplacement " + (replaceSlot + 1) + "."; Persist(); RefreshMenu(); } });
                collectionCards[m].secondary.onClick.AddListener(delegate {
                    if (Profile.Upgrade(missile)) { menuMessage.text = catalog.missiles[missile].title + " passe au niveau " + Profile.levels[missile] + "."; Persist(); RefreshMenu(); } });
            }
        }
        /// <summary>
        /// Returns to the home tab of the menu. It leaves any online room, cancels aiming and
        /// coroutines, and aborts the running simulation, so a match in progress is dropped without
        /// recording a result.
        /// </summary>
        public void ShowMenu()
        {
            var portraitMenu = GetComponent<DuelPortraitUI>();
            if (portraitMenu && portraitMenu.shopPanel) portraitMenu.shopPanel.SetActive(false);
            if (IsMultiplayer) Multiplayer.LeaveRoom();
            pointerAim.CancelAim();
            CancelRoutines();
            Simulation.Abort();
            menuPanel.SetActive(true);
            homePanel.SetActive(true);
            deckPanel.SetActive(false);
            battlePanel.SetActive(false);
            bonusPanel.SetActive(false);
            infoPanel.SetActive(false);
            if (mobileUI) mobileUI.ResetPanels();
            RefreshMenu();
            ClearSelection();
        }
        public void StartBattle()
        {
            var castleFlow = GetComponent<DuelCastleFightUI>();
            // Online profiles and a PvP choice on the castle-fight UI send play into the
            // multiplayer flow instead. The method returns before any local battle setup.
            if (Multiplayer && (Multiplayer.OnlineProfile != null || (castleFlow && castleFlow.PvpSelected))) { Multiplayer.Open(); return; }
            pointerAim.CancelAim();
            // The map is picked from a random seed and the profile's trophies. This happens before
            // appearance and Start so the simulation begins on that map.
            if (arena.maps) arena.ConfigureMap(Simulation, arena.maps.Pick(UnityEngine.Random.Range(0, int.MaxValue), Profile.trophies));
            CancelRoutines();
            arena.ConfigureAppearance(Simulation, Profile);
            Simulation.Start(Profile, SaveData.difficulty);
            // Leftover time from an earlier match is discarded, so the new simulation does not
            // take extra steps on its first frame.
            accumulator = 0; resultRecorded = false;
            if (mobileUI) mobileUI.ResetPanels();
            arena.ResetTerrain();
            arena.Render(Simulation, 0f, pointerAim);
            menuMessage.text = "";
            menuPanel.SetActive(false);
            battlePanel.SetActive(true);
            bonusPanel.SetActive(true);
            infoPanel.SetActive(false);
            if (mobileUI) mobileUI.SyncInput();
            PrepareBonus();
            // Snapshotting after Start keeps Update from seeing a spurious phase change on the
            // first frame.
            lastPhase = Simulation.phase;
            lastTurn = Simulation.turn;
            RefreshBattle();
            ClearSelection();
        }
        void PrepareBonus()
        {
            pointerAim.CancelAim();
            bonusPanel.SetActive(true);
            spinButton.gameObject.SetActive(false);
            spinButton.interactable = false;
            bonusReady = false;
            localBonusDeadline = Time.unscaledTime + 11.8f;
            bonusMessage.text = "Trois récompenses au hasard. Choisis-en une.";
            foreach (DuelUIItem b in bonusChoices)
            {
                b.primary.interactable = false;
                b.body.gameObject.SetActive(false);
                if (b.artwork) b.artwork.enabled = false;
                b.title.text = "?";
            }
            if (bonusRoulette) bonusRoulette.Begin();
            else if (mobileUI) mobileUI.StyleBonusCards(false);
            if (mobileUI) mobileUI.SyncInput();
            SpinBonus();
        }
        public void SpinBonus()
        {
            // Only one reveal per bonus phase: it is refused outside the Bonus phase, while a
            // reveal is running, or once the cards are shown.
            if (Simulation.phase != DuelPhase.Bonus || bonusRoutine != null || bonusReady) return;
            bonusRoutine = StartCoroutine(RevealBonus());
        }
        IEnumerator RevealBonus()
        {
            const float duration = 1.8f;
            // Online, the animation resumes from the server's remaining reveal time. For example,
            // 0.5 s remaining gives elapsed = 1.8 − 0.5 = 1.3, so only the last 0.5 s plays. A
            // value above 1.8 clamps to a full-length reveal.
            float elapsed = IsMultiplayer ? duration - Mathf.Clamp(Multiplayer.BonusRevealRemaining, 0f, duration) : 0f;
            yield return null;
            while (elapsed < duration)
            {
                // Local time advances only while the match is not suspended. The next line still
                // lets the elapsed time jump forward to match the server, so it never lags behind
                // it.
                if (!IsMultiplayer || !Multiplayer.Suspended) elapsed += Time.unscaledDeltaTime;
                if (IsMultiplayer) elapsed = Mathf.Max(elapsed, duration - Multiplayer.BonusRevealRemaining);
                if (bonusRoulette) bonusRoulette.Animate(elapsed / duration);
                yield return null;
            }
            if (bonusRoulette) bonusRoulette.Animate(1f);
            else if (mobileUI) mobileUI.StyleBonusCards(true);
            // Offers are stored three per player, so seat 0 reads entries 0–2 and seat 1 reads
            // 3–5.
            for (int index = 0; index < 3; index++)
            {
                DuelBonusOffer offer = Simulation.bonusOffers[LocalPlayer * 3 + index];
                DuelUIItem view = bonusChoices[index];
                view.title.text = offer.kind == DuelBonusKind.Missile ? catalog.missiles[offer.missile].title.ToUpperInvariant() :
                    offer.kind == DuelBonusKind.Heal ? "SOIN" : "VIE";
                view.body.text = offer.kind == DuelBonusKind.Missile ? "+3 munitions" :
                    offer.kind == DuelBonusKind.Heal ? "+40 PV\n(max. actuel)" : "+30 PV\net PV max.";
                view.body.gameObject.SetActive(true);
                if (view.artwork)
                {
                    // The icon comes from the roulette when there is one. Otherwise a missile
                    // offer uses its missile icon, and other kinds keep the current sprite. The
                    // plain artwork stays hidden while the roulette draws the cards.
                    view.artwork.sprite = bonusRoulette ? bonusRoulette.Icon(offer) :
                        offer.kind == DuelBonusKind.Missile ? missileIcons[offer.missile] : view.artwork.sprite;
                    view.artwork.enabled = !bonusRoulette;
                }
            }
            bonusReady = true;
            bonusMessage.text = "Choisis un bonus parmi les trois.\nSans réponse : choix aléatoire.";
            bonusRoutine = null;
        }
        public void ChooseBonus(int bonus)
        {
            // Indices outside 0–2, a reveal that has not finished, or a seat that cannot choose
            // are all ignored.
            if (!bonusReady || !Simulation.CanChooseBonus(LocalPlayer) || bonus < 0 || bonus > 2) return;
            // Online, the choice is only sent as a command and the panel stays open. The server's
            // result later arrives through SyncNetworkPhase.
            if (IsMultiplayer) { if (Multiplayer.CanAct) Multiplayer.Command("bonus", bonus); return; }
            Simulation.TryChooseBonus(LocalPlayer, bonus); bonusPanel.SetActive(false);
            // Only SyncInput depends on mobileUI; the refresh and the selection clear always run.
            if (mobileUI) mobileUI.SyncInput(); RefreshBattle(); ClearSelection();
        }
        public void SelectMissile(int slot)
        {
            // Charges are checked for the missile in the requested deck slot, so an empty missile
            // cannot be selected.
            if (Simulation.phase != DuelPhase.Aim || Simulation.player != LocalPlayer || slot < 0 || slot >= 5 ||
                Simulation.charges[LocalPlayer, Profile.deck[slot]] <= 0) return;
            // The aim entry is copied into a local, given the new missile, and stored back into
            // the array.
            pointerAim.CancelAim(); DuelAim aim = Simulation.aim[LocalPlayer]; aim.missile = Profile.deck[slot]; Simulation.aim[LocalPlayer] = aim; RefreshBattle();
        }
        public void Fire()
        {
            if (!CanPlayerAim) return;
            // Online, only the selected missile index goes into the fire command.
            if (IsMultiplayer) { Multiplayer.Command("fire", Simulation.aim[LocalPlayer].missile); ClearSelection(); return; }
            // ClearSelection runs whether or not the shot was accepted.
            if (Simulation.Fire()) RefreshBattle(); ClearSelection();
        }
        public void PassTurn()
        {
            // There is no phase check here. The turn owner and the absence of an overlay are the
            // only local conditions.
            if (Simulation.player != LocalPlayer || (mobileUI && mobileUI.OverlayOpen)) return;
            if (IsMultiplayer) { if (Multiplayer.CanAct) Multiplayer.Command("skip", 0); return; }
            pointerAim.CancelAim(); if (Simulation.SkipTurn()) RefreshBattle();
        }
        public void AbandonBattle()
        {
            // Online, a connected player forfeits through the server; otherwise the client just
            // disconnects. Neither path records a local result.
            if (IsMultiplayer)
            {
                if (Multiplayer.Connected) Multiplayer.Command("forfeit", 0);
                else Multiplayer.Disconnect();
                return;
            }
            // Abandoning a live duel counts as an immediate defeat, exactly like a surrender.
            if (Simulation.Active && !resultRecorded)
            {
                resultRecorded = true;
                Profile.RecordResult(false, DuelProgress.Now);
                Persist();
            }
            ShowMenu();
        }
        void Update()
        {
            // Bonus UI upkeep runs in both modes. Everything after the multiplayer return is
            // single-player only.
            UpdateBonus();
            if (IsMultiplayer) return;
            // While the menu is shown, only the chest countdowns update, once per second of
            // unscaled time.
            if (menuPanel.activeSelf) { if (Time.unscaledTime >= nextMenuRefresh) { nextMenuRefresh = Time.unscaledTime + 1f; RefreshChests(); } return; }
            if (IsCombatPaused) return;
            // The frame time is capped at 1/20 s, so one frame runs at most 12 steps of 1/240 s.
            // At 60 fps, about 0.0167 s adds 4 steps, and the remainder carries over to the next
            // frame.
            accumulator += Mathf.Min(Time.deltaTime, 1f / 20f);
            while (accumulator >= 1f / 240f) { Simulation.Step(1f / 240f); accumulator -= 1f / 240f; }
            arena.Render(Simulation, Time.deltaTime, pointerAim);
            // Returns immediately, so no phase-change refresh or AI start follows a win.
            if (Simulation.phase == DuelPhase.Won) { FinishBattle(); return; }
            if (Simulation.phase == DuelPhase.Bonus)
            {
                // Player 0's panel is reopened if the simulation enters a bonus phase while it is
                // hidden. The AI seat (1) picks a random slot at once.
                if (Simulation.player == 0 && !bonusPanel.activeSelf) PrepareBonus();
                if (Simulation.player == 1) Simulation.TryChooseBonus(1, Simulation.RandomBonusSlot());
            }
            if (Simulation.phase != lastPhase || Simulation.turn != lastTurn) { lastPhase = Simulation.phase; lastTurn = Simulation.turn; RefreshBattle(); }
            // One search coroutine per AI aim phase; aiRoutine stays set until the coroutine
            // clears it.
            if (Simulation.phase == DuelPhase.Aim && Simulation.player == 1 && aiRoutine == null) aiRoutine = StartCoroutine(AITurn());
        }
        void UpdateBonus()
        {
            // Runs only while the bonus panel is open in the Bonus phase.
            if (Simulation == null || Simulation.phase != DuelPhase.Bonus || !bonusPanel.activeSelf) return;
            // A negative selection means this seat has not chosen yet.
            bool claimed = Simulation.bonusSelections[LocalPlayer] >= 0;
            float remaining = IsMultiplayer ? Multiplayer.Remaining : Mathf.Max(0f, localBonusDeadline - Time.unscaledTime);
            // Cards accept clicks only after the reveal, before a claim, with time left, and
            // online only once the server's reveal time has run out.
            bool interactable = bonusReady && !claimed && (!IsMultiplayer || (Multiplayer.CanAct && Multiplayer.BonusRevealRemaining <= 0f)) && remaining > 0f;
            foreach (DuelUIItem item in bonusChoices) item.primary.interactable = interactable;
            if (bonusRoulette) bonusRoulette.Status(Mathf.Min(remaining, 10f), !bonusReady, claimed,
                    IsMultiplayer && Multiplayer.Suspended, Simulation.bonusSelections[LocalPlayer]);
            if (claimed) bonusMessage.text = "Ton bonus est validé.\nLe duel reprend dès que l’autre joueur a choisi.";
            // In single-player, when the deadline passes after the reveal, a random slot is chosen
            // through the normal ChooseBonus path.
            if (!IsMultiplayer && bonusReady && remaining <= 0f) ChooseBonus(Simulation.RandomBonusSlot());
        }
        IEnumerator AITurn()
        {
            float thinking = 0f;
            while (thinking < 1.1f) { if (!IsCombatPaused) thinking += Time.deltaTime; yield return null; }
            if (!Simulation.HasAmmo(1)) { Simulation.SkipTurn(); aiRoutine = null; RefreshBattle(); yield break; }
            // Grid density by difficulty. A step of 8 gives 11 angles × 12 powers = 132
            // simulations, a step of 4 gives 21 × 23 = 483, and a step of 1 gives 81 × 91 = 7371.
            int step = Simulation.difficulty == 0 ? 8 : Simulation.difficulty == 1 ? 4 : 1;
            float bestScore = float.NegativeInfinity;
            // Fallback shot used if no candidate scores above negative infinity.
            DuelAim best = new DuelAim{ angle=45, power=65, missile=0 };
            int batch=0;
            for (int angle = 5; angle <= 85; angle += step)
                for (int power = 10; power <= 100; power += step)
                {
                    while (IsCombatPaused) yield return null;
                    DuelHit hit = Simulation.SimulateAim(angle,power);
                    int missile;
                    float score = Simulation.ScoreAim(hit,out missile);
                    if (score>bestScore){ bestScore=score; best=new DuelAim{angle=angle,power=power,missile=missile}; }
                    // The search yields every 48 simulations to spread it over frames. The 7371
                    // hard-mode trials take about 154 frames.
                    if (++batch%48==0) yield return null;
                }
            while (IsCombatPaused) yield return null;
            // Rechecked after the yields and pause waits, because the turn may have changed while
            // the search was spread over frames.
            if (Simulation.phase == DuelPhase.Aim && Simulation.player == 1)
            {
                Simulation.aim[1] = Simulation.AddAIError(best);
                Simulation.Fire();
                RefreshBattle();
            }
            aiRoutine = null;
        }
        void FinishBattle()
        {
            if (resultRecorded) return; resultRecorded = true;
            // Victory is judged only by the local castle's health being above zero.
            bool victory = Simulation.hp[0] > 0;
            // RecordResult's return value says whether a chest was awarded. The message below uses
            // it, and for a win without a chest it reports full slots.
            bool chest = Profile.RecordResult(victory, DuelProgress.Now);
            if (mobileUI)
            {
                // On mobile the battle scene stays up and the result overlay is shown, so routines
                // are stopped here rather than by ShowMenu.
                CancelRoutines();
                Persist(); RefreshBattle();
                mobileUI.ShowResult(victory, chest);
                return;
            }
            // The message is written after ShowMenu so the menu shows it. This also replaces any
            // save error that RefreshMenu wrote.
            Persist(); ShowMenu();
            menuMessage.text = (victory?"Victoire d’"+Names[SaveData.selectedProfile]+" !":"Défaite. Retente ta chance !")+(chest?" Un coffre t’attend.":victory?" Tes quatre emplacements de coffres sont pleins.":"");
        }
        void OpenChest(int slot)
        {
            // The reward is rolled before asking the profile. If the slot cannot be opened, the
            // roll is discarded and nothing is saved.
            DuelChestReward reward = DuelChestReward.Roll(new System.Random(UnityEngine.Random.Range(0,int.MaxValue)));
            if (!Profile.OpenChest(slot, reward)) return;
            menuMessage.text = "Coffre ouvert ! "+reward.coins+" pièces et 6 cartes reçues.";
            Persist(); RefreshMenu();
        }
        public void RefreshMenu()
        {
            if (mobileUI)
            {
                // The mobile UI draws its own menu and receives the current save error.
                mobileUI.RefreshMenu(); mobileUI.ShowSaveError(saveError); return;
            }
            profileName.text = Names[SaveData.selectedProfile];
            profileStats.text = Profile.wins+" victoires  /  "+Profile.games+" parties     •     "+Profile.coins+" pièces";
            difficultyTitle.text = "IA : "+Difficulties[SaveData.difficulty]+"   ›";
            difficultyHelp.text = Descriptions[SaveData.difficulty];
            // The active tab's button is drawn white and the other is tinted.
            homeButton.image.color = homePanel.activeSelf ? Color.white : new Color(.65f,.75f,.9f);
            deckButton.image.color = deckPanel.activeSelf ? Color.white : new Color(.65f,.75f,.9f);
            RefreshChests();
            for (int slot=0; slot<5; slot++)
            {
                deckSlots[slot].title.text=(slot+1)+". "+catalog.missiles[Profile.deck[slot]].title;
                deckSlots[slot].Highlight(slot==replaceSlot);
            }
            for (int missile=0; missile<catalog.missiles.Length; missile++)
            {
                DuelUIItem view = collectionCards[missile];
                MissileDefinition definition = catalog.missiles[missile];
                int level = Profile.levels[missile];
                MissileStats stats = definition.AtLevel(level);
                // A missile counts as equipped when it appears anywhere in the deck. Its equip
                // button is then disabled, which prevents duplicates in the deck.
                bool equipped = System.Array.IndexOf(Profile.deck, missile) >= 0;
                view.title.text = definition.title;
                view.body.text = "NIVEAU "+level+" / 10"+(equipped ? "  •  ÉQUIPÉ" : "")+
                    "\n\n"+definition.description+"\n\nChâteau : "+stats.damage+" PV / rayon "+stats.castleRadius+
                    "\nEnvironnement : "+stats.environmentDamage+" / rayon "+stats.groundRadius;
                view.primary.interactable = !equipped;
                view.secondary.interactable = Profile.CanUpgrade(missile);
                // Level 10 is treated as the cap; below it, the price comes from DuelEconomy for
                // the current level and missile.
                view.actionText.text = level>=10 ? "Niveau maximum" : "Améliorer · "+DuelEconomy.UpgradePrice(level,missile)+" pièces";
                view.Highlight(equipped);
            }
            // A save error, when present, replaces the menu message.
            if (!string.IsNullOrEmpty(saveError)) menuMessage.text = saveError;
        }
        void RefreshChests()
        {
            if (mobileUI)
            {
                mobileUI.RefreshChests(); return;
            }
            for (int slot=0; slot<4; slot++)
            {
                DuelUIItem view = chestSlots[slot];
                bool exists = slot<Profile.chests.Count;
                view.title.text = exists ? "Coffre de victoire" : "Emplacement "+(slot+1);
                view.primary.interactable = exists;
                // Seconds left are clamped at zero and shown as minutes:seconds, so 125 becomes
                // "02:05".
                long remaining = exists ? System.Math.Max(0L,Profile.chests[slot].readyAt-DuelProgress.Now) : 0;
                view.body.text = !exists ? "Gagne un duel\npour obtenir un coffre." : remaining>0 ?
                    (remaining/60).ToString("00")+":"+(remaining%60).ToString("00")+"\nClé gratuite · prototype" : "Prêt à ouvrir\n50 à 100 pièces";
                view.actionText.text = !exists ? "Vide" : remaining>0 ? "Ouvrir avec une clé" : "Ouvrir le coffre";
            }
        }
        public void RefreshBattle()
        {
            if (mobileUI)
            {
                mobileUI.RefreshBattle();
                return;
            }
            DuelSimulation s = Simulation;
            bool myTurn = s.phase==DuelPhase.Aim && s.player==0;
            battleTitle.text = Names[SaveData.selectedProfile]+"  CONTRE  IA "+Difficulties[s.difficulty].ToUpperInvariant();
            for (int team=0; team<2; team++)
            {
                healthText[team].text = (team==0?Names[SaveData.selectedProfile]:"IA adverse")+"   "+s.hp[team]+" / "+s.maxHp[team]+" PV";
                // Health ratio clamped to 0–1; for example, 45 of 150 HP gives 0.3. It drives
                // fillAmount for filled or sliced gauges, and otherwise stretches the bar's right
                // anchor.
                float amount = Mathf.Clamp01(s.hp[team]/(float)s.maxHp[team]);
                if (healthFill[team].type==Image.Type.Filled || healthFill[team].GetComponent<DuelSlicedGauge>()) healthFill[team].fillAmount=amount;
                else healthFill[team].rectTransform.anchorMax=new Vector2(amount,1);
            }
            turnText.text = s.phase==DuelPhase.Bonus ? "BONUS DE DÉPART" : "TOUR "+s.turn+"  /  "+(s.player==0 ? "À TOI DE JOUER" : "L’IA PRÉPARE SON TIR");
            turnText.color = s.player==0 ? new Color(1,.88f,.48f) : new Color(1,.68f,.48f);
            windText.text = (s.wind>0 ? "VENT  →  " : s.wind<0 ? "VENT  ←  " : "VENT CALME  ")+System.Math.Abs(s.wind)+" km/h     •     Change à chaque round";
            messageText.text = s.message;
            // Counts down shots to the next resupply. 0 shots shows 3, and 4 shots shows 3 − 1 =
            // 2.
            supplyText.text = "Ravitaillement dans "+(3-s.shots[0]%3)+" de tes tirs";
            repairText.text = "Réparer +30 PV  ("+s.repairs[0]+")";
            repairButton.interactable = myTurn && s.repairs[0]>0 && s.hp[0]<s.maxHp[0];
            for (int slot=0; slot<5; slot++)
            {
                int missile = Profile.deck[slot];
                DuelUIItem view = weaponSlots[slot];
                view.title.text = catalog.missiles[missile].title;
                if (view.artwork && missileIcons!=null && missile<missileIcons.Length) view.artwork.sprite=missileIcons[missile];
                // Shows one charge fewer than the simulation holds, labeled as bonus charges.
                view.body.text = "Niv. "+s.Level(0,missile)+"  •  "+(s.charges[0,missile]-1)+" bonus";
                view.primary.interactable = myTurn;
                view.Highlight(missile==s.aim[0].missile);
            }
        }
        void RefreshInfo()
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder("DÉGÂTS ET RAYONS DE DESTRUCTION\n\n");
            for (int missile=0; missile<catalog.missiles.Length; missile++)
            {
                MissileDefinition definition = catalog.missiles[missile];
                int level = Simulation.Level(0,missile);
                MissileStats stats = definition.AtLevel(level);
                text.AppendLine(definition.title+"  ·  Niv. "+level+
                    "\nChâteau : "+stats.damage+" PV / rayon "+stats.castleRadius+
                    "     Environnement : "+stats.environmentDamage+" / rayon "+stats.groundRadius+"\n");
            }
            infoText.text=text.ToString();
        }
        public bool EquipMissile(int slot, int missile)
        {
            // Offline, equipping changes the profile directly; online, the request is handed to
            // DuelMultiplayer and its result is returned.
            if (!Multiplayer || Multiplayer.OnlineProfile == null) return Profile.Equip(slot, missile);
            return Multiplayer.Equip(slot, missile);
        }
        public bool UpgradeMissile(int missile)
        {
            // Online upgrades are only requested, and false is returned without waiting for any
            // outcome.
            if (Multiplayer && Multiplayer.OnlineProfile != null) { Multiplayer.Upgrade(missile); return false; }
            return Profile.Upgrade(missile);
        }
        public void Persist() { TryPersist(); }
        public bool TryPersist()
        {
            // With an online profile, only the multiplayer cosmetics save runs and the local save
            // file is not written.
            if (Multiplayer && Multiplayer.OnlineProfile != null)
                return Multiplayer.SaveCosmetics();
            if (UseTransientProgress) return true;
            bool persisted = DuelProgress.Save(SaveData, out saveError);
            if (mobileUI) mobileUI.ShowSaveError(saveError);
            return persisted;
        }

        public void StartNetworkBattle(DuelProfile[] players, int seat, int mapIndex = 0)
        {
            arena.ConfigureMap(Simulation, mapIndex);
            pointerAim.CancelAim();
            CancelRoutines();
            arena.ConfigureAppearance(Simulation, players[0], players[1]);
            Simulation.StartMultiplayer(players[0], players[1]);
            resultRecorded = false;
            mobileUI.ResetPanels();
            arena.ResetTerrain();
            menuPanel.SetActive(false);
            battlePanel.SetActive(true);
            bonusPanel.SetActive(false);
            infoPanel.SetActive(false);
            lastPhase = DuelPhase.Menu;
            lastTurn = -1;
            arena.cameraControl.FocusCastle(seat);
            ClearSelection();
        }
        public void SyncNetworkPhase()
        {
            bool bonusPhase = Simulation.phase == DuelPhase.Bonus;
            if (bonusPhase && !bonusPanel.activeSelf) PrepareBonus();
            else if (!bonusPhase && bonusPanel.activeSelf)
            {
                // A result/reconnect can clear a bonus that has not been locally acknowledged
                // yet. Never leave its coroutine or overlay alive into the battle phase.
                if (bonusRoutine != null) StopCoroutine(bonusRoutine);
                bonusRoutine = null; bonusPanel.SetActive(false); mobileUI.SyncInput();
            }
            RefreshBattle();
        }
        public void RenderNetwork(float dt)
        {
            arena.Render(Simulation, dt, pointerAim);
            RefreshBattle();
        }
        public void ShowNetworkResult(int winner, bool chest)
        {
            if (resultRecorded) return;
            resultRecorded = true;
            CancelRoutines();
            bonusPanel.SetActive(false);
            mobileUI.ShowResult(winner == LocalPlayer, chest && winner == LocalPlayer);
            if (winner < 0)
            {
                mobileUI.resultTitle.text = "MATCH NUL";
                mobileUI.resultMessage.text = "Aucune récompense ni perte de trophées.";
            }
        }

        void CancelRoutines()
        {
            if (aiRoutine!=null) StopCoroutine(aiRoutine);
            if (bonusRoutine!=null) StopCoroutine(bonusRoutine);
            aiRoutine=bonusRoutine=null;
        }
        /// <summary>
        /// Clears the UI selection so no button stays selected after an action.
        /// </summary>
        static void ClearSelection() { if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null); }
        void OnDisable() { if (pointerAim) pointerAim.CancelAim(); CancelRoutines(); }
        /// <summary>
        /// On pause only: opens the mobile pause overlay and saves. Resuming does nothing here.
        /// </summary>
        void OnApplicationPause(bool paused) { if (paused && SaveData != null) { if (mobileUI) mobileUI.OpenPause(); Persist(); } }
        void OnApplicationQuit() { if (SaveData != null) Persist(); }
    }
}
