/*
 * Builds the duel's UI scene in code and drives it from typed commands. Build joins one layout
 * tree to the shared one, hands them to SceneBuilder with the assets and components while the
 * canvas is inactive, then Arrange repositions and rewires what the trees cannot express, and only
 * then is the canvas activated so Awake sees finished fields. Commands carries lines from a reader
 * thread to the main thread, turning each into a click, a field edit, a pointer gesture, a scroll,
 * a pause or a screen dump. Screen walks the active hierarchy to print what a player sees and can
 * press.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DuelDesChateaux.Host
{
    /// <summary>
    /// The duel scene, built in code: portrait (540×976, every component) or desktop (1200×900,
    /// DuelGameController without DuelMobileUI, the code's other branch). The trees below say
    /// which objects go under which parents; SceneBuilder fills the rest.
    /// </summary>
    public static class GameScene
    {
        /// <summary>
        /// Each line names a parent, then its children. The numbers after @ on the battle bands
        /// stack down the 976-pixel height: 0 + 170, 170 + 606 = 776, 776 + 200 = 976.
        /// </summary>
        const string Portrait = @"
Canvas: menuPanel=menuInput battlePanel=battleInput bonusPanel infoPanel profilePanel difficultyPanel detailPanel chestDialog rewardPanel castlePanel=DuelCastleCustomization.panel roadPanel friendsPanel=DuelFriendsUI.panel,DuelFriendsUI onlinePanel=DuelMultiplayer.panel,DuelMultiplayer shopPanel pausePanel quitPanel resultPanel toastPanel
menuPanel: homePanel deckPanel chestPanel wallets menuBar
menuBar: homeButton deckButton chestButton
deckButton: navigation
chestButton: chestBadge
homePanel: profileButton difficultyButton playButton homeHelp homeRecord menuMessage homeStage openHome pvp pve modeSwitch openRoad friendsButton
friendsButton: friendsBadge
profileButton: homeAvatar profileName profileStats
difficultyButton: difficultyTitle difficultyHelp
homeStage: homeGround homeCastle homeCannon
friendsBadge: badge
deckPanel: deckGroup collectionHeader collectionHint replacementHint cancelReplacement collectionViewport homeFromDeck ghost
deckGroup: deckSlots
collectionHeader: deckTab collectionTab sortButton
sortButton: sortLabel
collectionViewport: collectionContent
collectionContent: collectionCards
ghost: ghostArtwork ghostTitle ghostLevel
chestPanel: chestSlots chestRule homeFromChests
battlePanel: hudTop@0,0,540,170 arena@0,170,540,606=DuelBattleCamera.viewport hudBottom@0,776,540,200
hudTop: battleTitle healthText healthFill turnText windText messageText viewTitle menuButton infoButton zoomIn zoomOut wide playerCastle enemyCastle miniMap
miniMap: Paysage miniFrame miniProjectiles
Paysage: miniTerrain
hudBottom: commandSoil weaponSlots repairButton supplyText
infoPanel: guideTitle guideTabs guideBody guideCatalog closeInfoButton
guideCatalog: guideCounter infoText guidePrevious guideNext
profilePanel: profileCards profileChoices profileSummaries profileRecord playerNameInput profileApply avatarChoices openProfile
difficultyPanel: difficultyCards difficultyChoices
detailPanel: detailSwipe detailTitle detailLevel detailState detailDescription detailStats statBars priceLabel cardsLabel detailReason detailActions equipStrip
detailSwipe: detailArtwork=DuelMissileSwipe.artwork,DuelMissileSwipe.artworkOpacity
detailActions: detailEquip detailUpgrade
detailEquip: equipLabel
detailUpgrade: upgradeLabel
equipStrip: equipSlots equipChoices
chestDialog: chestArtwork chestMessage chestClaim
chestClaim: chestClaimLabel
rewardPanel: rewardArtwork rewardMessage rewardCards rewardContinue
castlePanel: preview previewName castleStats colours variants matchedCannon classicCannon apply close skinIcon cannonIcon
preview: previewGround previewCastle previewCannon
apply: applyLabel
roadPanel: total currentArena nextArena remaining percentage roadFill railFill playerMarker arenaArt arenaSelection arenaLocks closeRoad
playerMarker: playerLabel
friendsPanel: ownAvatar ownName ownId copyId notice searchPanel offlinePanel scroll confirmation back
searchPanel: byName byId query search
offlinePanel: connect
scroll: results invitations requests outgoing friends
confirmation: confirmationText confirmRemove cancelRemove
pausePanel: pauseResume pauseQuit
quitPanel: quitConfirm quitCancel
resultPanel: resultArtwork resultTitle resultMessage resultContinue resultHome
resultContinue: resultAction
toastPanel: toastText";
        /// <summary>
        /// For the 1200×900 window the arena band runs from 120 to 780, 660 pixels high, the height
        /// of PlaceholderArt's world layers.
        /// </summary>
        const string Desktop = @"
Canvas: menuPanel battlePanel bonusPanel infoPanel
menuPanel: menuBar homePanel deckPanel menuMessage
menuBar: homeButton deckButton
homePanel: profileButton difficultyButton playButton chestSlots
profileButton: profileName profileStats
difficultyButton: difficultyTitle difficultyHelp
deckPanel: deckSlots collectionCards
battlePanel: hudTop@0,0,1200,120 arena@0,120,1200,660 hudBottom@0,780,1200,120
hudTop: battleTitle healthText healthFill turnText windText messageText
hudBottom: weaponSlots repairButton menuButton infoButton supplyText
infoPanel: infoText closeInfoButton";
        /// <summary>
        /// Appended to either tree; each verbatim string opens with a line break, so the joined
        /// text still has one parent per line.
        /// </summary>
        const string Both = @"
repairButton: repairText
arena: mapBackgrounds world
world: terrain gateView cannons projectileViews explosionViews missile explosion aimLine aimTarget aimDots trailDots trail blasts
gateView: gateBeam gateLabel
bonusPanel: heading timer timerFill reels bonusMessage bonusChoices spinButton";

        public static void Build(bool desktop)
        {
            var size = desktop ? new Vector2(1200, 900) : new Vector2(540, 976);
            Screen.width = (int)size.x; Screen.height = (int)size.y;
            new GameObject("EventSystem").AddComponent<EventSystem>();
            // Built inactive, so that every field is set before the first Awake.
            var canvas = new GameObject("Canvas");
            canvas.SetActive(false);
            canvas.AddComponent<RectTransform>().sizeDelta = size;
            var scene = new SceneBuilder(canvas, size);
            scene.Nodes((desktop ? Desktop : Portrait) + Both);
            // Kept in a local because its missile sprites also become the controller's icons
            // below, in catalog order.
            DuelCatalog catalog = PlaceholderArt.Catalog();
            scene.Assets(catalog, PlaceholderArt.Maps(), PlaceholderArt.Skins());
            var game = scene.Add<DuelGameController>(canvas);
            game.missileIcons = catalog.missiles.Select(m => m.artwork).ToArray();
            // Desktop gets only the controller, the bonus roulette and the arena's view, aim and
            // effects; the mobile, arsenal, friends, castle, multiplayer, minimap, swipe and
            // battle camera components are portrait-only.
            if (!desktop)
            {
                scene.Add<DuelMobileUI>(canvas).portraitLayout = true;
                scene.Add<DuelArsenalUI>(canvas);
                scene.Add<DuelArsenalGestures>(canvas);
                scene.Add<DuelFriendsUI>(canvas);
                scene.Add<DuelCastleFightUI>(canvas);
                scene.Add<DuelCastleCustomization>(canvas).responsivePortrait = true;
                scene.Add<DuelPortraitUI>(canvas);
                scene.Add<DuelUpgradeNotices>(canvas);
                scene.Add<DuelMultiplayer>(canvas);
                scene.Add<DuelCastlePanel>(scene.Node("castlePanel"));
                // As with the arena viewport below, the Image gives the minimap and the swipe area
                // a graphic for pointer input.
                scene.Node("miniMap").AddComponent<Image>();
                scene.Add<DuelMiniMapInput>(scene.Node("miniMap"));
                scene.Node("detailSwipe").AddComponent<Image>();
                scene.Add<DuelMissileSwipe>(scene.Node("detailSwipe"));
            }
            scene.Add<DuelBonusRoulette>(scene.Node("bonusPanel"));
            // The viewport graphic takes the arena's touches.
            GameObject viewport = scene.Node("arena");
            viewport.AddComponent<Image>();
            scene.Add<DuelArenaView>(viewport).originalTerrain = PlaceholderArt.TerrainLayers();
            if (!desktop) scene.Add<DuelBattleCamera>(viewport);
            scene.Add<DuelPointerAim>(viewport);
            scene.Add<DuelShotEffects>(viewport);
            // FillAll comes before Arrange, which reads fields such as game.arena, game.mobileUI
            // and the arsenal's lists; activation comes last.
            scene.FillAll();
            Arrange(game, scene, desktop);
            canvas.SetActive(true);
        }

        /// <summary>What the trees cannot say: per-item children, frames, pivots and starting states.</summary>
        static void Arrange(DuelGameController game, SceneBuilder scene, bool desktop)
        {
            DuelArenaView arena = game.arena;
            // The world lies from the viewport's top-left corner, y down; its views are placed from that corner.
            arena.world.anchorMin = arena.world.anchorMax = arena.world.pivot = new Vector2(0, 1);
            // The world keeps the simulation's size in pixels, so its views sit at simulation
            // coordinates measured from the top-left corner.
            arena.world.sizeDelta = new Vector2(DuelSimulation.Width, DuelSimulation.Height);
            // Every terrain layer stretches over the whole world.
            foreach (RawImage layer in arena.terrain) DuelResponsiveRect.Fill(layer.rectTransform);
            // Only views anchored at a single point are re-anchored to the top-left corner;
            // stretched views (anchorMin ≠ anchorMax) keep their anchors.
            foreach (RectTransform view in Descendants(arena.world))
                if (view.anchorMin == view.anchorMax) view.anchorMin = view.anchorMax = new Vector2(0, 1);
            // Each side's muzzle becomes a child of that side's cannon, so it follows the barrel.
            for (int side = 0; side < 2; side++) Move(arena.cannonMuzzles[side], arena.cannons[side], "cannonMuzzle");
            // Desktop has none of the portrait components read below, so it stops here.
            if (desktop) return;
            DuelMobileUI mobile = game.mobileUI;
            var arsenal = game.GetComponent<DuelArsenalUI>();
            var notices = game.GetComponent<DuelUpgradeNotices>();
            var gestures = game.GetComponent<DuelArsenalGestures>();
            var drags = new List<DuelArsenalCardDrag>();
            // One pass covers the deck slots first, then the collection cards: with D deck slots,
            // i = D + 2 is collection card 2, which is also missile 2.
            for (int i = 0; i < game.deckSlots.Length + game.collectionCards.Length; i++)
            {
                bool deck = i < game.deckSlots.Length;
                DuelUIItem card = deck ? game.deckSlots[i] : game.collectionCards[i - game.deckSlots.Length];
                // The notice becomes a child of its card named upgradeNotice, the name Screen
                // checks before reporting it.
                Move(deck ? notices.deck[i] : notices.collection[i - game.deckSlots.Length], card.transform, "upgradeNotice");
                // The collection's art is fixed per card; the code draws only the deck's.
                if (!deck) card.artwork.sprite = game.missileIcons[i - game.deckSlots.Length];
                // A collection card's level label moves under the card's levelBadge child.
                if (!deck) Move(arsenal.collectionLevels[i - game.deckSlots.Length], SceneBuilder.Child("levelBadge", card.transform).transform, "collectionLevel");
                // Each card gets a drag handler with a CanvasGroup for its opacity; a deck card
                // records its slot, a collection card its missile id, the same index that picked
                // its sprite.
                var drag = card.gameObject.AddComponent<DuelArsenalCardDrag>();
                drag.card = card;
                drag.opacity = card.gameObject.AddComponent<CanvasGroup>();
                if (deck) drag.deckSlot = i; else drag.missileId = i - game.deckSlots.Length;
                scene.Fill(drag, card.transform);
                drags.Add(drag);
            }
            // The gestures receive deck drags first, then collection drags. The deck slots placed
            // next are 98×145 at y 290, slot i starting at x = 15 + 103i, so slot 0 covers 15–113
            // and slot 1 118–216, 5 pixels apart.
            gestures.cards = drags.ToArray();
            // The deck is a row of cards above the collection, whose content scrolls from the viewport's top.
            for (int i = 0; i < game.deckSlots.Length; i++) DuelResponsiveRect.Place(game.deckSlots[i].transform, 15 + i * 103, 290, 98, 145, new Vector2(540, 976));
            // Anchors (0,1)–(1,1) stretch the content across the viewport's width with its top
            // edge pinned, and the top-left pivot makes height changes extend downward.
            arsenal.collectionContent.anchorMin = arsenal.collectionContent.pivot = new Vector2(0, 1);
            arsenal.collectionContent.anchorMax = Vector2.one;
            // The collection's viewport is a masked scroll view over its content, as in the Unity scene.
            arsenal.collectionViewport.gameObject.AddComponent<ScrollRect>().content = arsenal.collectionContent;
            arsenal.collectionViewport.gameObject.AddComponent<RectMask2D>();
            // The navigation badge takes the card notices' name, so Screen reports it the same
            // way.
            notices.navigation.name = "upgradeNotice";
            gestures.ghost.gameObject.SetActive(false);
            // Each statistic of the sheet sits in a row beside its label, which the arsenal finds by name.
            for (int j = 0; j < mobile.detailStats.Length; j++)
            {
                // Row j holds a label child named Statistique with raycasts off, so it takes no
                // touches, then detail statistic j.
                GameObject row = SceneBuilder.Child("stat" + j, mobile.detailPanel.transform);
                SceneBuilder.Child("Statistique", row.transform).AddComponent<Text>().raycastTarget = false;
                Move(mobile.detailStats[j], row.transform, "detailStat");
            }
            // The guide has one close button: the controller's.
            UnityEngine.Object.Destroy(mobile.closeButtons[5].gameObject);
            // Index 5 pairs with game.infoPanel in the array below, so the loop moves
            // closeInfoButton into the info panel under the name close.
            mobile.closeButtons[5] = game.closeInfoButton;
            // The order matches closeButtons: panel i receives button i as a child named close.
            GameObject[] closable = { mobile.profilePanel, mobile.difficultyPanel, mobile.detailPanel, mobile.chestDialog, mobile.rewardPanel, game.infoPanel };
            for (int i = 0; i < closable.Length; i++) Move(mobile.closeButtons[i], closable[i].transform, "close");
            var friends = game.GetComponent<DuelFriendsUI>();
            // The friends' badge sits on the home screen's friends button, which opens their panel (an inspector listener in Unity).
            var friendsButton = (RectTransform)scene.Node("friendsButton").transform;
            // Centred in its parent at 160×48; the Image gives the button a visible graphic to
            // click.
            friendsButton.anchorMin = friendsButton.anchorMax = new Vector2(.5f, .5f);
            friendsButton.sizeDelta = new Vector2(160, 48);
            friendsButton.gameObject.AddComponent<Image>();
            friendsButton.gameObject.AddComponent<Button>().onClick.AddListener(friends.Open);
            // Each of the five lists gets a pager child under its root, and the page label and
            // both arrows move into it, so hiding the pager hides all three.
            foreach (DuelFriendSection section in new[] { friends.results, friends.invitations, friends.requests, friends.outgoing, friends.friends })
            {
                // The page counter's parent is the pager that shows only when there are several pages.
                Transform pager = SceneBuilder.Child("pager", section.root.transform).transform;
                Move(section.page, pager, "page"); Move(section.previous, pager, "previous"); Move(section.next, pager, "next");
            }
            // The minimap is laid out from its top-left corner, and the camera reads viewport points from it too.
            arena.cameraControl.viewport.pivot = new Vector2(0, 1);
            RectTransform mini = arena.cameraControl.miniMap;
            mini.anchorMin = mini.anchorMax = mini.pivot = new Vector2(0, 1);
            // 10 pixels right of the parent's left edge and 105 down from its top, 200×60.
            mini.anchoredPosition = new Vector2(10, -105);
            mini.sizeDelta = new Vector2(200, 60);
        }

        /// <summary>
        /// Depth-first, each child before its own descendants; a child that is not a RectTransform
        /// is skipped with its whole subtree.
        /// </summary>
        static IEnumerable<RectTransform> Descendants(Transform rect)
        {
            for (int i = 0; i < rect.childCount; i++)
                if (rect.GetChild(i) is RectTransform child)
                {
                    yield return child;
                    foreach (RectTransform below in Descendants(child)) yield return below;
                }
        }

        /// <summary>
        /// SetParent with false keeps the item's local position, rotation and scale instead of its
        /// world placement; the new name is what Screen's paths and its upgradeNotice check see.
        /// </summary>
        static void Move(Component item, Transform parent, string name)
        {
            item.transform.SetParent(parent, false);
            item.name = name;
        }
    }

    /// <summary>
    /// The typed commands: a background thread reads standard input into a queue, and the loop's
    /// beforeFrame callback runs them on the main thread, one step a frame (end of input quits).
    /// </summary>
    public sealed class Commands
    {
        /// <summary>
        /// Written by the reader thread and read on the main thread, hence concurrent; steps is
        /// touched only by Next and Run.
        /// </summary>
        readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        readonly Queue<Action> steps = new Queue<Action>();
        /// <summary>
        /// Set by wait; Next does nothing until unscaled time reaches it.
        /// </summary>
        float resumeAt;

        public Commands(TextReader input)
        {
            // A background thread, so a ReadLine still blocked at exit does not keep the process
            // alive; at end of input it queues quit.
            new Thread(() =>
            {
                for (string line; (line = input.ReadLine()) != null;) lines.Enqueue(line);
                lines.Enqueue("quit");
            }) { IsBackground = true }.Start();
        }

        /// <summary>A command that fails is logged and play goes on, as Unity's event system does.</summary>
        public void Next()
        {
            // As in Unity, input comes once the first frame has run the Start calls.
            if (Time.unscaledTime < resumeAt || Time.frameCount == 0) return;
            // Queued steps run before any new line, one per call, so a drag's ten steps take ten
            // frames and the next command waits for them.
            try
            {
                if (steps.Count > 0) steps.Dequeue()();
                else if (lines.TryDequeue(out string line)) Run(line.Trim());
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        void Run(string line)
        {
            // At most three words (command, path, rest), so type keeps the spaces inside its text;
            // blank lines and lines starting with # are skipped.
            string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return;
            Console.WriteLine("» " + line);
            GameObject target = words.Length > 1 ? Find(words[1]) : null;
            switch (words[0])
            {
                case "click":
                    var button = target ? target.GetComponent<Button>() : null;
                    // A click counts only on an active, enabled, interactable button; otherwise
                    // the message tells a missing object or button from an inactive one.
                    if (button && button.isActiveAndEnabled && button.IsInteractable()) button.onClick.Invoke();
                    else Console.WriteLine(button ? "Bouton inactif : " + words[1] : "Bouton introuvable : " + (words.Length > 1 ? words[1] : ""));
                    break;
                case "type":
                    var field = target ? target.GetComponent<InputField>() : null;
                    // A missing third word clears the field.
                    if (field && field.isActiveAndEnabled) field.text = words.Length > 2 ? words[2] : "";
                    else Console.WriteLine("Champ introuvable : " + (words.Length > 1 ? words[1] : ""));
                    break;
                case "drag":
                    // Drag needs four numbers, and a missing or malformed one throws and is logged
                    // by Next. Down, eight moves and up make ten steps: from (0, 0) to (80, 0) the
                    // moves land at x = 10, 20 … 80.
                    float[] p = Numbers(line);
                    Vector2 from = new Vector2(p[0], p[1]), to = new Vector2(p[2], p[3]);
                    steps.Enqueue(() => StandInPlayer.PointerDown(from));
                    // at is declared inside the loop, so each lambda keeps its own point.
                    for (int i = 1; i <= 8; i++) { Vector2 at = Vector2.Lerp(from, to, i / 8f); steps.Enqueue(() => StandInPlayer.PointerMove(at)); }
                    steps.Enqueue(() => StandInPlayer.PointerUp(to));
                    break;
                case "pinch":
                    // Two fingers (pointers 0 and 1) press, their gap grows by FACTOR about their middle in eight moves, and both lift.
                    float[] q = Numbers(line);
                    Vector2 a = new Vector2(q[0], q[1]), b = new Vector2(q[2], q[3]), middle = (a + b) * .5f;
                    // Scales a finger's offset from the middle by a factor going linearly from 1
                    // to FACTOR: fingers at x 100 and 200 with factor 2 have middle 150 and end at
                    // 50 and 250.
                    Func<Vector2, float, Vector2> spread = (finger, t) => middle + (finger - middle) * Mathf.Lerp(1, q[4], t);
                    steps.Enqueue(() => { StandInPlayer.PointerDown(a, 0); StandInPlayer.PointerDown(b, 1); });
                    for (int i = 1; i <= 8; i++) { float t = i / 8f; steps.Enqueue(() => { StandInPlayer.PointerMove(spread(a, t), 0); StandInPlayer.PointerMove(spread(b, t), 1); }); }
                    steps.Enqueue(() => { StandInPlayer.PointerUp(spread(a, 1), 0); StandInPlayer.PointerUp(spread(b, 1), 1); });
                    break;
                case "scroll":
                    float[] w = Numbers(line);
                    // Position from the first two numbers; the third is the vertical scroll
                    // amount, CRANS in the usage line.
                    StandInPlayer.Scroll(new Vector2(w[0], w[1]), new Vector2(0, w[2]));
                    break;
                // Only the resume time changes; Next holds every later step and line until then.
                case "wait": resumeAt = Time.unscaledTime + float.Parse(words[1], CultureInfo.InvariantCulture); break;
                case "show": Console.Write(Screen()); break;
                case "background": StandInPlayer.Background(); break;
                case "quit": Application.Quit(); break;
                default: Console.WriteLine("Commandes : click CHEMIN, type CHEMIN TEXTE, drag X1 Y1 X2 Y2, pinch X1 Y1 X2 Y2 FACTEUR, scroll X Y CRANS, wait SECONDES, show, background, quit."); break;
            }
        }

        /// <summary>
        /// Every word after the command, parsed with the invariant culture, so decimals take a dot
        /// whatever the locale.
        /// </summary>
        static float[] Numbers(string line) => line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>A root's name, then child names: "Canvas/menuPanel/homePanel/playButton".</summary>
        static GameObject Find(string path)
        {
            // Split at the first slash only: the first part picks the first root with that name
            // and the rest goes to Transform.Find as a relative path; without a slash the root
            // itself is returned, and an unknown root or path gives null.
            string[] parts = path.Split('/', 2);
            GameObject root = StandInPlayer.Roots.FirstOrDefault(r => r.name == parts[0]);
            Transform found = !root ? null : parts.Length > 1 ? root.transform.Find(parts[1]) : root.transform;
            return found ? found.gameObject : null;
        }

        /// <summary>
        /// The screen: every active Text, input field and image with a sprite (card frames left out), every
        /// button that takes a click with its centre (screen pixels), the upgrade badges that show, and the
        /// battle camera's view.
        /// </summary>
        public static string Screen()
        {
            var screen = new StringBuilder("=== écran ===\n");
            foreach (GameObject root in StandInPlayer.Roots) Walk(root.transform, root.name, screen);
            // Only active and enabled battle cameras are reported.
            foreach (DuelBattleCamera view in UnityEngine.Object.FindObjectsOfType<DuelBattleCamera>())
                if (view.isActiveAndEnabled) screen.AppendLine(string.Format(CultureInfo.InvariantCulture, "caméra : zoom {0:0.00}, centre {1:0} {2:0}", view.Zoom, view.Center.x, view.Center.y));
            return screen.ToString();
        }

        static void Walk(Transform t, string path, StringBuilder screen)
        {
            // An inactive object is skipped with everything under it.
            if (!t.gameObject.activeSelf) return;
            var text = t.GetComponent<Text>();
            if (text && text.enabled && text.text.Length > 0) screen.AppendLine(path + " : " + text.text.Replace("\n", " ⏎ "));
            var image = t.GetComponent<Image>();
            var button = t.GetComponent<Button>();
            // An image is listed only with a named sprite, no button on the same object and a name
            // other than background.
            if (image && image.enabled && image.sprite && image.sprite.name.Length > 0 && !button && t.name != "background") screen.AppendLine(path + " [image " + image.sprite.name + "]");
            var field = t.GetComponent<InputField>();
            if (field && field.enabled) screen.AppendLine(path + " [champ] : " + field.text);
            if (button && button.enabled && button.IsInteractable())
            {
                // The rect's centre in world coordinates, which is printed and tested against the
                // nearest parent mask.
                Vector3 centre = t.TransformPoint(((RectTransform)t).rect.center);
                // A button that a mask clips away takes no click.
                var mask = t.GetComponentInParent<RectMask2D>();
                if (!mask || mask.IsRaycastLocationValid(new Vector2(centre.x, centre.y), null)) screen.AppendLine(path + " [bouton " + Mathf.RoundToInt(centre.x) + "," + Mathf.RoundToInt(centre.y) + "]");
            }
            if (t.name == "upgradeNotice" && image.enabled) screen.AppendLine(path + " [amélioration]");
            // A child's path is its parent's path plus its name, the format Find accepts.
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), path + "/" + t.GetChild(i).name, screen);
        }
    }
}
