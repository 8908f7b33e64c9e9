/*
 * Plays the portrait menus through the host's text commands. Each test builds the scene and feeds
 * lines (clicks by path, typing, drags, pinches, scrolls, waits and `show`) one per frame. It
 * captures what `show` prints and checks the text. HOME points at a fresh temp folder per test, so
 * the save starts empty, Start can reload it as a restart, and Dispose restores HOME and deletes
 * the folder. Duel gets past the bonus choice and can force a win.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DuelDesChateaux;
using DuelDesChateaux.Host;
using UnityEngine;
using Xunit;

/// <summary>The portrait menus as a player uses them: the host's typed commands, read back from `show`.</summary>
public class MenuTests : IDisposable
{
    /// <summary>
    /// These are command prefixes. Appending a child path gives a full click command, such as H +
    /// "profileButton".
    /// </summary>
    const string C = "click Canvas/", H = C + "menuPanel/homePanel/", P = C + "profilePanel/", Deck = C + "menuPanel/deckPanel/",
        Cards = Deck + "collectionViewport/collectionContent/collectionCards/", Sheet = C + "detailPanel/", Hud = C + "battlePanel/hudTop/";
    readonly string home = Environment.GetEnvironmentVariable("HOME");
    readonly string dir = Path.Combine(Path.GetTempPath(), "duel-menus-" + Guid.NewGuid().ToString("N"));
    DuelGameController game;

    /// <summary>
    /// HOME is changed before the first Start so the save the scene reads and writes sits under the
    /// temp folder.
    /// </summary>
    public MenuTests() { Environment.SetEnvironmentVariable("HOME", dir); Start(); }

    public void Dispose()
    {
        StandInPlayer.Reset();
        Environment.SetEnvironmentVariable("HOME", home);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>A (re)start on the save in HOME.</summary>
    void Start()
    {
        // Resetting before each build means a restart sees only what was saved, and the game field
        // is replaced.
        StandInPlayer.Reset();
        GameScene.Build(false);
        game = UnityEngine.Object.FindObjectsOfType<DuelGameController>()[0];
        StandInPlayer.Frame(1f / 60f);
    }

    static void Until(Func<bool> done)
    {
        // 3000 frames at 1/60 s is 50 simulated seconds before the assertion fails.
        for (int i = 0; i < 3000 && !done(); i++) StandInPlayer.Frame(1f / 60f);
        Assert.True(done());
    }

    /// <summary>Types the lines until the end of input quits (once per start); returns the screens `show` printed.</summary>
    static string[] Play(params string[] lines)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        // Console output is captured only for this run and restored before returning.
        Console.SetOut(output);
        var commands = new Commands(new StringReader(string.Join("\n", lines)));
        // Each iteration runs one command and then one frame. The loop stops on quit or after 6000
        // iterations.
        for (int i = 0; i < 6000 && !StandInPlayer.QuitRequested; i++) { commands.Next(); StandInPlayer.Frame(1f / 60f); }
        Console.SetOut(console);
        // The text before the first marker is dropped, so s[0] is the first `show`.
        return output.ToString().Split("=== écran ===").Skip(1).ToArray();
    }

    static void Has(string screen, params string[] parts) { foreach (string part in parts) Assert.Contains(part, screen); }

    void Duel(bool win = false)
    {
        game.playButton.onClick.Invoke();
        Until(() => game.bonusChoices[0].primary.interactable);
        game.bonusChoices[0].primary.onClick.Invoke();
        if (!win) return;
        // The AI's castle falls.
        game.Simulation.hp[1] = 0;
        // The AI's hp is set to 0 and the phase forced to Won directly, then frames run until the
        // result panel shows.
        game.Simulation.phase = DuelPhase.Won;
        Until(() => game.mobileUI.resultPanel.activeSelf);
    }

    [Fact]
    public void ProfilesAreSwitchedRenamedDressedAndKeptAFailedSaveIsTold()
    {
        const string Name = "type Canvas/profilePanel/playerNameInput";
        // The typed name has a tab in it. Profile 1 is applied, then an empty name is tried, and
        // avatar and difficulty are changed.
        string[] s = Play(H + "profileButton", P + "profileChoices/1", Name + " Mona\tLisa de la Tour Eiffel",
            P + "profileApply", "show", H + "profileButton", Name, P + "profileApply", "show",
            P + "avatarChoices/2", P + "close", H + "difficultyButton", C + "difficultyPanel/difficultyChoices/2");
        // The tab is dropped and the name is cut to 16 characters. The newline check proves
        // nothing follows.
        Has(s[0], "profileName : MonaLisa de la T" + Environment.NewLine);
        Has(s[1], "toastText : Choisis un nom de joueur.");
        // After a restart, profile 1 keeps its name, avatar 2 and difficulty, and profile 0 still
        // shows Azur.
        Start();
        s = Play("show", H + "profileButton", P + "profileChoices/0", "show");
        Has(s[0], "profileName : MonaLisa de la T", "homeAvatar [image 2]", "difficultyTitle : IA Difficile");
        Has(s[1], "profileName : Azur");
        // The save folder is taken by a file.
        Directory.Delete(Application.persistentDataPath, true);
        // A plain file now stands where the save folder was, so the next write fails and a toast
        // reports it.
        File.WriteAllText(Application.persistentDataPath, "");
        Start();
        s = Play(H + "profileButton", P + "avatarChoices/1", "show");
        Has(s[0], "toastText : Impossible d’enregistrer");
    }

    [Fact]
    public void ArsenalSheetsSwipeThroughAllMissilesAndUpgrade()
    {
        // 120 coins and two copies of card 5 are enough to upgrade it to level 2.
        game.Profile.coins = 120;
        game.Profile.cards[5] = 2;
        const string Next = Sheet + "detailSwipe/next";
        // A leftward drag on the sheet swipes to the next missile, and Next steps forward through
        // all 18.
        string[] s = Play(C + "menuPanel/menuBar/deckButton", "show", Cards + "12/primary", "show", "drag 420 800 200 800", "wait 0.3", "show",
            Next, Next, Next, Next, "show", Next, "show", Sheet + "close", Cards + "3/primary", "show", Sheet + "close", Cards + "5/primary", "show",
            Sheet + "detailActions/detailUpgrade", "show");
        Has(s[0], "collectionCards/5/upgradeNotice [amélioration]", "deckButton/upgradeNotice [amélioration]");
        Has(s[1], "detailTitle : Ballon farceur", "counter : 13 / 18");
        Has(s[2], "detailTitle : Missile fantôme", "detailStat : 20 <color=#8CFFA5>→ 21</color>");
        // From 18 / 18, Next wraps to 1 / 18.
        Has(s[3] + s[4], "counter : 18 / 18", "counter : 1 / 18");
        Has(s[5], "Obtiens les cartes manquantes");
        Has(s[6], "En vert : les valeurs après amélioration.", "detailActions/detailUpgrade [bouton");
        // The upgrade costs 50 of the 120 coins, leaving 70, and removes the upgrade notice.
        Has(s[7], "detailLevel : NIVEAU 2", "Il te manque des pièces.", "wallets/0 : 70", "toastText : Niveau 2 atteint !");
        Assert.DoesNotContain("upgradeNotice [amélioration]", s[7]);
    }

    [Fact]
    public void ArsenalEquipsDragsSwapsAndSorts()
    {
        // Level 3 on card 15 puts it first when sorting by level.
        game.Profile.levels[15] = 3;
        const string Equip = Sheet + "detailActions/detailEquip", Sort = Deck + "collectionHeader/sortButton";
        string[] s = Play(C + "menuPanel/menuBar/deckButton", Cards + "6/primary", Equip, Sheet + "equipStrip/equipChoices/2",
            Deck + "deckGroup/deckSlots/1/primary", Equip, Cards + "8/primary", "show", Equip,
            "drag 270 130 270 500", "show", "drag 476 288 64 614", "drag 64 614 476 614", Sort, "show", Sort, "show");
        Has(s[0], "CONFIRMER LE REMPLACEMENT", "À la place de Démolisseur");
        // A vertical drag scrolls the collection to its last rows; the first ones are clipped away.
        Has(s[1], "collectionCards/14/primary [bouton 476,288]", "collectionCards/17/primary [bouton 270,134]");
        Assert.DoesNotContain("collectionCards/0/primary [bouton", s[1]);
        // A sideways drag picks card 14 up and drops it on deck slot 0, which then swaps with slot 4.
        Assert.Equal(new[] { 4, 8, 6, 3, 14 }, game.Profile.deck);
        Has(s[2], "sortLabel : Tri : niveau ▾", "collectionCards/15/primary [bouton 64,284]");
        Has(s[3], "sortLabel : Tri : dégâts ▾", "collectionCards/2/primary [bouton 64,284]");
    }

    [Fact]
    public void GoingToTheBackgroundPausesTheDuelAndSaves()
    {
        Duel();
        string save = Path.Combine(Application.persistentDataPath, "progression.json");
        // No save file exists before the pause, so the file is written by going to the background.
        Assert.False(File.Exists(save));
        string[] s = Play("background", "show");
        Has(s[0], "pausePanel/pauseResume [bouton");
        Assert.True(File.Exists(save));
    }

    [Fact]
    public void AWonDuelGivesAChestUntilFourAreHeld()
    {
        Duel(true);
        string[] s = Play("show", C + "resultPanel/resultContinue", "show", C + "menuPanel/chestPanel/chestSlots/0/primary", "show",
            C + "chestDialog/chestClaim", "show");
        Has(s[0], "Un coffre gagné : pièces et cartes !");
        // The new chest's timer reads 10:00 or just under, depending on the frames that have
        // passed.
        Assert.Matches("chestSlots/0/body : (10:00|9:5[0-9])", s[1]);
        Has(s[1], "chestBadge : 1/4");
        Has(s[2], "CLÉ GRATUITE · OUVRIR");
        // A free chest gives 50 to 100 coins and six cards in total, summed over the reward rows.
        Assert.InRange(int.Parse(Regex.Match(s[3], @"rewardMessage : \+(\d+) pièces · 6 cartes").Groups[1].Value), 50, 100);
        Assert.Equal(6, Regex.Matches(s[3], @"rewardCards/\d/body : \+(\d)").Sum(m => int.Parse(m.Groups[1].Value)));
        // Four more chests fill the four slots, so the next win can't add one.
        for (int i = 0; i < 4; i++) game.Profile.chests.Add(new DuelChest());
        Duel(true);
        Has(game.mobileUI.resultMessage.text, "Coffres pleins : libère une place.");
    }

    [Fact]
    public void CastleIsAppliedKeptAndShownAtHome()
    {
        const string Castle = C + "castlePanel/";
        // next/0 twice, then next/1 and next/2, change each castle value one step before applying.
        string[] s = Play(H + "openHome", Castle + "next/0", Castle + "next/0", Castle + "next/1", Castle + "next/2", "show", Castle + "apply", "show");
        Has(s[0], "values/0 : Émeraude", "values/1 : II / IV", "values/2 : Classique", "homeCastle [image Azur 1]");
        Has(s[1], "applyLabel : APPLIQUÉ", "homeCastle [image Émeraude 2]", "homeCannon [image Canon 0]");
        Start();
        // After the restart the applied castle is still there, and stepping the cannon back from 0
        // gives cannon 3.
        s = Play("show", H + "openHome", Castle + "previous/2", Castle + "apply", "show");
        Has(s[0], "homeCastle [image Émeraude 2]");
        Has(s[1], "homeCannon [image Canon 3]");
    }

    [Fact]
    public void GuideTabsAndMissilePages()
    {
        const string Tab = C + "infoPanel/guideTabs/", Catalog = C + "infoPanel/guideCatalog/";
        // Previous on the first missile page wraps to the last one (18/18), and two Nexts from
        // there reach the second.
        string[] s = Play(H + "homeHelp", "show", Tab + 1, "show", Tab + 2, "show", Tab + 3, "show", Tab + 4, "show",
            Catalog + "guidePrevious", "show", Catalog + "guideNext", Catalog + "guideNext", "show", C + "infoPanel/close", "show");
        string[] titles = { "Viser au doigt", "Munitions et roulette", "Terrain, vent et porte", "Profil et progression", "Brise-château", "Nuage boudeur", "Démolisseur" };
        for (int i = 0; i < titles.Length; i++) Has(s[i], "guideTitle : " + titles[i]);
        Has(s[5], "guideCounter : Niveau 1 · 18/18");
        // Closing removes the info panel from the printed screen.
        Assert.DoesNotContain("infoPanel", s[7]);
    }

    [Fact]
    public void BattleCameraZoomsPinchesPansScrollsFocusesAndFollows()
    {
        Duel();
        Until(() => game.Simulation.phase == DuelPhase.Aim);
        // Each `show` is checked in order against views below. The zero-length drag at 110,840
        // selects missile follow.
        string[] s = Play("wait 0.5", "show", Hud + "zoomOut", "show", Hud + "zoomIn", Hud + "zoomIn", "show", "pinch 240 400 300 400 0.5", "show",
            "drag 400 400 300 400", "show", "scroll 270 400 1", "show", Hud + "wide", "show", Hud + "enemyCastle", "show",
            "drag 110 840 110 840", "show", Hud + "playerCastle", "drag 189 521 70 350", "wait 1", "show");
        // The pinch and the wheel keep the world point under the fingers (the left edge clamps x).
        string[] views = { "2.40, centre 250 275", "1.78, centre 338", "3.24, centre 338 322", "1.62, centre 370 251", "1.62, centre 508 251",
            "1.88, centre 508 271", "1.00, centre 600", "2.40, centre 950 275", "2.40, centre 600 275" };
        for (int i = 0; i < views.Length; i++) Has(s[i], "caméra : zoom " + views[i]);
        // Wide view is zoom 1.00, and following the missile reports its own title.
        Has(s[6], "viewTitle : VUE LARGE");
        Has(s[9], "viewTitle : SUIVI DU MISSILE");
    }

    [Fact]
    public void TrophyRoadAndPvpSwitch()
    {
        // 1450 trophies places the player in Forêt, 550 trophies short of the next arena.
        game.Profile.trophies = 1450;
        string[] s = Play(H + "openRoad", "show", C + "roadPanel/closeRoad", H + "pvp", "show", H + "pve", "show", H + "pvp", H + "playButton");
        Has(s[0], "Arène actuelle : <color=#FFE454>Forêt<", "550 trophées avant Îles célestes", "percentage : 45 %");
        Has(s[1], "difficultyTitle : DUEL EN LIGNE", "modeSwitch [image pvpSprite]");
        Has(s[2], "difficultyTitle : IA Moyen", "modeSwitch [image pveSprite]");
        // Pressing play in PvP mode opens the multiplayer panel instead of a duel.
        Assert.True(game.Multiplayer.PanelOpen);
    }
}
