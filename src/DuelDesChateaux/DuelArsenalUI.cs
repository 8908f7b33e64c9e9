/*
 * Drives the deck and collection screen. It switches between a deck view, which has a compact
 * five-column collection grid, and a collection-only view, which has a wide two-column grid. It
 * lays out every card and fills the missile detail panel. Button handlers, ResetPage, PrepareDrag
 * and HandleEquip change PendingSlot, CollectionOnly or SortMode, then rebuild the screen through
 * SetCollection or Refresh. PendingSlot drives the hints, which cards can be tapped and the detail
 * labels. The order array is re-sorted on each Refresh and gives the shared display order for the
 * grid layout, StepDetail and the detail counter.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DuelDesChateaux
{
    public sealed class DuelArsenalUI : MonoBehaviour
    {
        public DuelGameController game;
        public GameObject deckGroup;
        public RectTransform collectionHeader;
        public Button deckTab;
        public Button collectionTab;
        public Button sortButton;
        public Button cancelReplacement;
        public Text sortLabel;
        public Text collectionHint;
        public Text replacementHint;
        public Text priceLabel;
        public Text cardsLabel;
        public Text detailState;
        public Text[] collectionLevels;
        public Image[] statBars;
        public Sprite tabNormal;
        public Sprite tabSelected;
        public Sprite compactCardFrame;
        public Sprite wideCardFrame;
        public RectTransform collectionViewport;
        public RectTransform collectionContent;
        /// <summary>
        /// Deck slot index chosen for replacement, or -1 when no replacement is under way.
        /// HandleEquip sets it; the deck tab, the cancel button, ResetPage, PrepareDrag and a
        /// successful equip clear it.
        /// </summary>
        public int PendingSlot { get; private set; } = -1;
        public bool CollectionOnly { get; private set; }
        /// <summary>
        /// 0 is catalog order, 1 is level and 2 is damage. The sort button cycles 0→1→2→0, and the
        /// value indexes the label array in Refresh.
        /// </summary>
        public int SortMode { get; private set; }
        /// <summary>
        /// Missile ids in display order. It is only meaningful after Refresh has filled and sorted
        /// it, and StepDetail and RefreshDetail read it so that swiping follows the grid order.
        /// </summary>
        readonly int[] order = new int[DuelCatalog.MissileCount];
        /// <summary>
        /// Records whether the open detail was reached from a deck slot. It decides whether
        /// StepDetail and the counter walk the deck or the sorted collection.
        /// </summary>
        bool detailFromDeck;
        public DuelArsenalGestures gestures;
        public DuelMissileSwipe detailSwipe;

        void Start()
        {
            deckTab.onClick.AddListener(() =>
            {
                PendingSlot = -1;
                SetCollection(false);
            });
            collectionTab.onClick.AddListener(() => SetCollection(true));
            sortButton.onClick.AddListener(() =>
            {
                SortMode = (SortMode + 1) % 3;
                Refresh();
            });
            cancelReplacement.onClick.AddListener(() =>
            {
                PendingSlot = -1;
                SetCollection(false);
            });
            // Going back to the deck or home screen drops any pending replacement and shows the
            // deck view again.
            game.deckButton.onClick.AddListener(ResetPage);
            game.homeButton.onClick.AddListener(ResetPage);
        }

        public void ResetPage()
        {
            PendingSlot = -1;
            SetCollection(false);
        }

        public void SetCollection(bool value)
        {
            CollectionOnly = value;
            // Scrolls the grid back to the top, because content height and card layout differ
            // between the two views.
            if (collectionContent) collectionContent.anchoredPosition = Vector2.zero;
            Refresh();
        }

        public void Refresh()
        {
            // Does nothing until save data is loaded.
            if (!game || game.SaveData == null) return;
            DuelProfile profile = game.Profile;
            deckGroup.SetActive(!CollectionOnly);
            deckTab.image.sprite = CollectionOnly ? tabNormal : tabSelected;
            collectionTab.image.sprite = CollectionOnly ? tabSelected : tabNormal;
            string[] labels = { "Tri : défaut", "Tri : niveau", "Tri : dégâts" };
            sortLabel.text = labels[SortMode] + " ▾";
            // Positions are given on a 540×976 reference canvas. The header moves up to y 173 when
            // the deck group is hidden.
            DuelResponsiveRect.Place(collectionHeader, 14, CollectionOnly ? 173 : 555, 512, 52, new Vector2(540, 976));
            cancelReplacement.gameObject.SetActive(PendingSlot >= 0);
            replacementHint.gameObject.SetActive(PendingSlot >= 0);
            replacementHint.text = PendingSlot < 0 ? "" : "Remplacer : " + game.catalog.missiles[profile.deck[PendingSlot]].title;
            collectionHint.text = PendingSlot >= 0 ? "Choisis un missile qui n’est pas déjà dans ton deck." : "Glisse pour équiper · touche pour voir la fiche.";
            // The deck is read as exactly five slots. Each slot shows its missile's title and
            // level, and missile 0 gets a two-line title.
            for (int i = 0; i < 5; i++)
            {
                int missile = profile.deck[i];
                DuelUIItem slot = game.deckSlots[i];
                slot.title.text = game.catalog.missiles[missile].title;
                slot.body.text = "Niv. " + profile.levels[missile];
                slot.Highlight(true);
                if (missile == 0) slot.title.text = "Brise-\nchâteau";
            }
            if (collectionViewport)
            {
                // With the deck hidden, the grid area starts higher and grows from 304 to 646
                // tall.
                DuelResponsiveRect.Place(collectionViewport, 0, CollectionOnly ? 278 : 620, 540, CollectionOnly ? 646 : 304, new Vector2(540, 976));
                // Height is rows times row height. For example, with 12 missiles the wide view
                // needs ceil(12/2)=6 rows × 132 = 792, and the compact view needs ceil(12/5)=3
                // rows × 154 = 462.
                collectionContent.sizeDelta = new Vector2(0, CollectionOnly ? Mathf.CeilToInt(order.Length / 2f) * 132 : Mathf.CeilToInt(order.Length / 5f) * 154);
            }
            // Resets to catalog order before sorting, so each Refresh sorts the same input.
            for (int i = 0; i < order.Length; i++) order[i] = i;
            // The level and damage sorts are descending, and damage uses each missile's stats at
            // its current level. Ties fall back to ascending id, so the result is deterministic
            // even though Array.Sort is not stable.
            Array.Sort(order, (a, b) =>
            {
                int comparison;
                switch (SortMode)
                {
                    case 1:
                        comparison = profile.levels[b].CompareTo(profile.levels[a]);
                        break;
                    case 2:
                        MissileStats statsA = game.catalog.missiles[a].AtLevel(profile.levels[a]);
                        MissileStats statsB = game.catalog.missiles[b].AtLevel(profile.levels[b]);
                        comparison = statsB.damage.CompareTo(statsA.damage);
                        break;
                    default:
                        comparison = 0;
                        break;
                }
                return comparison != 0 ? comparison : a.CompareTo(b);
            });
            // The loop variable is the display position, not a missile id.
            for (int position = 0; position < order.Length; position++)
            {
                int missile = order[position];
                DuelUIItem card = game.collectionCards[missile];
                bool inDeck = Array.IndexOf(profile.deck, missile) >= 0;
                card.title.text = game.catalog.missiles[missile].title;
                collectionLevels[missile].text = "Niv. " + profile.levels[missile];
                card.body.text = inDeck ? (CollectionOnly ? "Dans le deck" : "Équipé") : (CollectionOnly ? profile.cards[missile] + " cartes" : "");
                // While a slot is pending, missiles already in the deck cannot be picked, which
                // matches the hint text. Otherwise every card stays tappable.
                card.primary.interactable = PendingSlot < 0 || !inDeck;
                if (compactCardFrame && wideCardFrame)
                {
                    card.background.sprite = CollectionOnly ? wideCardFrame : compactCardFrame;
                    card.background.type = CollectionOnly ? Image.Type.Sliced : Image.Type.Simple;
                    card.background.preserveAspect = false;
                    card.background.pixelsPerUnitMultiplier = CollectionOnly ? 1.5f : 1f;
                }
                if (CollectionOnly)
                {
                    // Two-column grid: position 3 lands at x = 16 + 1×259 = 275, y = 1×132 = 132.
                    PlaceCard(card.transform, 16 + position % 2 * 259, position / 2 * 132, 249, 124);
                    SetRect(card.artwork.transform, 14, 30, 96, 68);
                    SetText(card.title, 115, 29, 110, 53, 18);
                    if (missile == 0) card.title.text = "Brise-\nchâteau";
                    SetText(card.body, 119, 89, 116, 25, 16);
                    SetRect(card.selectionMarker.transform, 92, 94, 23, 23);
                    SetRect(collectionLevels[missile].transform.parent, 173, 8, 62, 24);
                }
                else
                {
                    // Five-column grid: position 7 lands at x = 15 + 2×103 = 221, y = 1×154 = 154.
                    // The first three missiles get hand-split two-line titles to fit the narrow
                    // card.
                    PlaceCard(card.transform, 15 + position % 5 * 103, position / 5 * 154, 98, 145);
                    PolishCompactCard(card, collectionLevels[missile]);
                    if (missile == 0) card.title.text = "Brise-\nchâteau";
                    else if (missile == 1) card.title.text = "Démo-\nlisseur";
                    else if (missile == 2) card.title.text = "Missile\nlourd";
                    SetRect(collectionLevels[missile].transform.parent, 43, 5, 49, 22);
                }
                // The level label fills its badge, and its best-fit maximum is pinned to the
                // chosen size (16 or 13) so it never grows beyond it.
                Text subtitle = collectionLevels[missile];
                DuelResponsiveRect.Fill(subtitle.rectTransform);
                subtitle.fontSize = CollectionOnly ? 16 : 13;
                subtitle.resizeTextMaxSize = subtitle.fontSize;
            }
        }

        public void OpenCard(int missile, bool fromDeck)
        {
            // Taps are ignored while the gesture handler reports BlockCardClick. detailFromDeck is
            // stored before ShowDetail so that later StepDetail calls walk the right list.
            if (gestures && gestures.BlockCardClick) return;
            detailFromDeck = fromDeck;
            game.mobileUI.ShowDetail(missile);
        }

        public void PrepareDrag()
        {
            // Starting a drag cancels any pending replacement and switches back to the view where
            // the deck group is shown.
            PendingSlot = -1;
            SetCollection(false);
        }

        public void StepDetail(int direction)
        {
            // Does nothing unless the detail panel is open.
            if (!game.mobileUI.detailPanel.activeSelf || direction == 0) return;
            int[] items = detailFromDeck ? game.Profile.deck : order;
            int current = Array.IndexOf(items, game.mobileUI.SelectedMissile);
            // Wraps at both ends. With 5 items, stepping +1 from index 4 gives (4+1+5)%5 = 0, and
            // stepping -1 from 0 gives 4. A missile not found in the list (index -1) is treated as
            // index 0.
            int next = (Mathf.Max(0, current) + (direction > 0 ? 1 : -1) + items.Length) % items.Length;
            game.mobileUI.ShowDetail(items[next]);
            if (detailSwipe) detailSwipe.Animate(direction);
        }

        public static void PolishCompactCard(DuelUIItem card, Text level)
        {
            // Every placement uses the 98×145 compact card as its reference size, the same size
            // Refresh gives compact cards through PlaceCard.
            Vector2 parent = new Vector2(98, 145);
            DuelResponsiveRect.Place(card.artwork.transform, 7, 26, 84, 52, parent);
            DuelResponsiveRect.Place(card.title.transform, 6, 80, 86, 40, parent);
            card.title.fontSize = card.title.resizeTextMaxSize = 14;
            card.title.resizeTextMinSize = 13;
            card.title.resizeTextForBestFit = true;
            card.title.horizontalOverflow = HorizontalWrapMode.Wrap;
            card.title.verticalOverflow = VerticalWrapMode.Truncate;
            card.title.lineSpacing = 1f;
            DuelResponsiveRect.Place(card.body.transform, 24, 120, 65, 18, parent);
            card.body.fontSize = card.body.resizeTextMaxSize = 12;
            card.body.resizeTextMinSize = 11;
            card.body.resizeTextForBestFit = true;
            DuelResponsiveRect.Place(card.selectionMarker.transform, 8, 121, 16, 16, parent);
            // level may be null, in which case the badge is left as it was.
            if (level)
            {
                DuelResponsiveRect.Place(level.transform.parent, 42, 7, 48, 21, parent);
                DuelResponsiveRect.Fill(level.rectTransform);
                level.fontSize = level.resizeTextMaxSize = 13;
                level.resizeTextMinSize = 12;
                level.resizeTextForBestFit = true;
            }
        }

        /// <summary>
        /// A missile already in the deck starts a replacement of its own slot: the detail closes
        /// and the collection opens so the player can pick the newcomer. A missile outside the deck
        /// is equipped into the pending slot. Returns false only when the missile is outside the
        /// deck and no slot is pending.
        /// </summary>
        public bool HandleEquip(int missile)
        {
            int current = Array.IndexOf(game.Profile.deck, missile);
            if (current >= 0)
            {
                PendingSlot = current;
                game.mobileUI.Close();
                SetCollection(true);
                return true;
            }
            if (PendingSlot < 0) return false;
            // Saving and resetting the UI happen only when EquipMissile reports success. Otherwise
            // the pending slot stays set and true is still returned.
            if (game.EquipMissile(PendingSlot, missile))
            {
                game.Persist();
                PendingSlot = -1;
                game.mobileUI.Close();
                SetCollection(false);
                game.mobileUI.RefreshMenu();
                game.mobileUI.Notify("Missile remplacé dans le deck.", false);
            }
            return true;
        }

        public void RefreshDetail(int id)
        {
            DuelMobileUI mobile = game.mobileUI;
            DuelProfile profile = game.Profile;
            int level = profile.levels[id];
            // Level 10 is treated as the cap throughout the panel: there is no price and no
            // next-level preview.
            bool max = level >= 10;
            if (detailSwipe && detailSwipe.counter)
            {
                int[] choices = detailFromDeck ? profile.deck : order;
                // The counter shows a 1-based position: the third missile of a 5-card deck reads
                // "3 / 5", and an id not in the list counts as position 1.
                detailSwipe.counter.text = (Math.Max(0, Array.IndexOf(choices, id)) + 1) + " / " + choices.Length;
            }
            bool inDeck = Array.IndexOf(profile.deck, id) >= 0;
            mobile.detailLevel.text = "NIVEAU " + level;
            mobile.detailEquip.interactable = true;
            mobile.equipLabel.text = inDeck ? "REMPLACER DANS LE DECK" : PendingSlot >= 0 ? "CONFIRMER LE REMPLACEMENT" : "AJOUTER AU DECK";
            mobile.upgradeLabel.text = max ? "NIVEAU MAXIMUM" : "AMÉLIORER";
            detailState.text = inDeck ? "✓ Dans le deck" : PendingSlot >= 0 ? "À la place de " + game.catalog.missiles[profile.deck[PendingSlot]].title : "Disponible dans la collection";
            priceLabel.text = max ? "MAX" : DuelEconomy.UpgradePrice(level, id) + " Or";
            cardsLabel.text = max ? profile.cards[id] + " cartes" : profile.cards[id] + " / " + DuelEconomy.CardsRequired(level, id) + " cartes";
            // Reasons are checked in this order: max level, then coins below the upgrade price,
            // then CanUpgrade failing, and otherwise the green-preview hint.
            mobile.detailReason.text = max ? "Niveau maximum atteint" : profile.coins < DuelEconomy.UpgradePrice(level, id) ? "Il te manque des pièces." : !profile.CanUpgrade(id) ? "Obtiens les cartes manquantes dans les coffres." : "En vert : les valeurs après amélioration.";
            int[] current = Values(game.catalog.missiles[id].AtLevel(level));
            int[] next = Values(game.catalog.missiles[id].AtLevel(Mathf.Min(level + 1, 10)));
            // Per-stat maxima over every missile at level 10, so each bar is relative to the
            // strongest value in the catalog.
            int[] maxima = new int[4];
            foreach (MissileDefinition definition in game.catalog.missiles)
            {
                int[] values = Values(definition.AtLevel(10));
                for (int j = 0; j < 4; j++) maxima[j] = Math.Max(maxima[j], values[j]);
            }
            string[] names = { "Dégâts au château", "Dégâts au décor", "Portée · château", "Portée · décor" };
            for (int j = 0; j < 4; j++)
            {
                Transform label = mobile.detailStats[j].transform.parent.Find("Statistique");
                if (label) label.GetComponent<Text>().text = names[j];
                mobile.detailStats[j].text = current[j] + (max ? "" : " <color=#8CFFA5>→ " + next[j] + "</color>");
                statBars[j].gameObject.SetActive(true);
                // Math.Max(1, …) prevents division by zero. For example, damage 30 against a
                // maximum of 120 fills the bar to 0.25.
                statBars[j].fillAmount = current[j] / (float)Math.Max(1, maxima[j]);
            }
            // When Rows returns data, it replaces all four rows and the bars are hidden. Even
            // indices hold labels and odd indices hold values, and the green arrow appears only
            // when the next level's value text differs.
            string[] royal = DuelRoyalMissileStats.Rows(game.catalog.missiles[id], level);
            if (royal != null)
            {
                for (int j = 0; j < 4; j++)
                {
                    Transform label = mobile.detailStats[j].transform.parent.Find("Statistique");
                    if (label) label.GetComponent<Text>().text = royal[j * 2];
                    string[] preview = DuelRoyalMissileStats.Rows(game.catalog.missiles[id], Mathf.Min(level + 1, 10));
                    mobile.detailStats[j].text = royal[j * 2 + 1] + (!max && royal[j * 2 + 1] != preview[j * 2 + 1] ? " <color=#8CFFA5>→ " + preview[j * 2 + 1] + "</color>" : "");
                    statBars[j].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Same order as the row labels in RefreshDetail: castle damage, scenery damage, castle
        /// radius, ground radius.
        /// </summary>
        static int[] Values(MissileStats stats) { return new[] { stats.damage, stats.environmentDamage, stats.castleRadius, stats.groundRadius }; }
        /// <summary>
        /// Anchors and pivots at the parent's top-left, so x and y are offsets from the content's
        /// top-left corner. y is negated because UI y grows upward while the grid counts rows
        /// downward.
        /// </summary>
        void PlaceCard(Transform target, float x, float y, float w, float h)
        {
            RectTransform rect = (RectTransform)target;
            Vector2 topLeft = new Vector2(0, 1);
            rect.anchorMin = rect.anchorMax = topLeft;
            rect.pivot = topLeft;
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
        }
        void SetRect(Transform target, float x, float y, float w, float h)
        {
            // Chooses the reference size DuelResponsiveRect scales from: the 540×976 canvas for
            // direct children of the deck panel, otherwise the current card size. That card size
            // (249×124 wide or 98×145 compact) matches what PlaceCard gives the cards.
            Vector2 parent = target.parent == game.deckPanel.transform ? new Vector2(540, 976) : CollectionOnly ? new Vector2(249, 124) : new Vector2(98, 145);
            DuelResponsiveRect.Place(target, x, y, w, h, parent);
        }
        void SetText(Text text, float x, float y, float w, float h, int size)
        {
            SetRect(text.transform, x, y, w, h);
            text.fontSize = size;
            text.resizeTextMaxSize = size;
            // Best fit may shrink text by up to 2 points but not below 13: size 18 gives 16–18,
            // and size 16 gives 14–16.
            text.resizeTextMinSize = Mathf.Max(13, size - 2);
            text.resizeTextForBestFit = true;
        }
    }
}
