/*
 * Runs the local player's three-reel bonus roulette display. Begin sets the heading and resets the
 * three choice buttons. The caller then calls Animate repeatedly with a progress from 0 to 1,
 * which scrolls each reel and lands it on that player's offer, and calls Status on each update to
 * rewrite the timer and choice labels. Prizes and filler symbols are read from the game's
 * simulation (bonusOffers, decks, bonusRound), so the same round always draws the same sequence.
 * The caller owns all timing and passes in progress and seconds.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DuelDesChateaux
{
    /// <summary>Vertical three-reel bonus roulette. Each reel stops independently.</summary>
    public sealed class DuelBonusRoulette : MonoBehaviour
    {
        [Serializable]
        public sealed class Reel
        {
            public RectTransform viewport;
            public Image[] symbols;
            public Image glow;
        }

        public DuelGameController game;
        public Reel[] reels;
        public Sprite fortification;
        public Sprite heal;
        public Text heading;
        public Text timer;
        public Image timerFill;

        /// <summary>
        /// Missile offers use the game's per-missile icon, Heal uses the heal sprite, and every
        /// other kind falls back to the fortification sprite.
        /// </summary>
        public Sprite Icon(DuelBonusOffer offer)
        {
            if (offer.kind == DuelBonusKind.Missile) return game.missileIcons[offer.missile];
            return offer.kind == DuelBonusKind.Heal ? heal : fortification;
        }

        public void Begin()
        {
            // The start-of-game wording is chosen while the local player has taken no turn yet.
            heading.text = game.Simulation.turnsTaken[game.LocalPlayer] == 0 ?
                "TON BONUS DE DÉPART" : "TA ROULETTE BONUS";
            foreach (var choice in game.bonusChoices)
            {
                choice.Highlight(false);
                choice.actionText.text = "TIRAGE…";
            }
            // Draws the reels at their fully wound-up starting offset, so no stale result shows
            // before the first Animate call.
            Animate(0f);
        }

        public void Animate(float progress)
        {
            // Fast eased scrolling that suddenly arrives at the reel's actual prize.
            for (int r = 0; r < 3; r++)
            {
                // Each reel has its own stop point, which staggers the stops: reel 0 lands when
                // progress reaches 0.76, reel 1 at 0.88 and reel 2 at 1.0.
                float raw = Mathf.Clamp01(progress / (0.76f + 0.12f * r));
                // This is the offset, in symbols, still left to scroll: it starts at 12, 15 or 18
                // and falls cubically to 0. For example, reel 0 at raw 0.5 gives 12 × 0.125 = 1.5,
                // so whole is 1 and fraction is 0.5.
                float wave = (12f + r * 3f) * Mathf.Pow(1f - raw, 3f);
                int whole = Mathf.FloorToInt(wave);
                float fraction = wave - whole;
                Reel reel = reels[r]; float pitch = reel.viewport.rect.height * 0.46f;
                for (int k = 0; k < reel.symbols.Length; k++)
                {
                    // Slot 2 is the centre line and index 0 is the prize row, so at rest (whole 0)
                    // slot 2 shows the real offer. bonusOffers holds three offers per player, one
                    // per reel.
                    int index = whole + k - 2;
                    DuelBonusOffer item = game.Simulation.bonusOffers[game.LocalPlayer * 3 + r];
                    if (index != 0)
                    {
                        // Use a deterministic filler sequence.
                        int value = Math.Abs(index * 7 + r * 11 + game.Simulation.bonusRound * 3);
                        // Example: index 1 on reel 0 in round 0 gives value 7. Since 7 % 4 is 3,
                        // the kind is (DuelBonusKind)1 and the missile comes from deck slot 2.
                        // Half the remainders give fortifications, and the cast yields only kinds
                        // 0 and 1.
                        item = new DuelBonusOffer {
                            kind = value % 4 < 2 ? DuelBonusKind.Fortification : (DuelBonusKind)(value % 4 - 2),
                            missile = game.Simulation.decks[game.LocalPlayer, value % 5]
                        };
                    }
                    Image symbol = reel.symbols[k];
                    symbol.sprite = Icon(item);
                    // Slot 2 sits fraction × pitch above the centre and the other slots are one
                    // pitch apart, so the symbols settle onto the centre line as fraction reaches
                    // 0.
                    symbol.rectTransform.anchoredPosition = new Vector2(0f, (2 - k + fraction) * pitch);
                    // Alpha and scale shrink with distance from the centre line, reaching 0.25 and
                    // 0.72 at one pitch away and staying there beyond it.
                    float distance = Mathf.Abs(2 - k + fraction);
                    symbol.color = new Color(1f, 1f, 1f, Mathf.Lerp(1f, 0.25f, Mathf.Clamp01(distance)));
                    symbol.rectTransform.localScale = Vector3.one * Mathf.Lerp(1f, 0.72f, Mathf.Clamp01(distance));
                }
                // A landed reel glows steadily at 0.85 alpha. A reel still spinning pulses between
                // 0.05 and 0.45, with the phase shifted per reel.
                reel.glow.color = new Color(.2f, .85f, 1f, raw >= 1f ? .85f :
                    .25f + .20f * Mathf.Sin(progress * 42f + r));
            }
        }

        public void Status(float seconds, bool rolling, bool waiting, bool paused, int selected)
        {
            // The label priority is paused, then rolling, then waiting, then the countdown. The
            // countdown is rounded up, so 4.2 s reads as 5 s.
            timer.text = paused ? "RECONNEXION…" :
                (rolling ? "LA ROULETTE TOURNE…" : waiting ? "EN ATTENTE DE L’ADVERSAIRE" :
                Mathf.CeilToInt(seconds) + " s POUR CHOISIR");
            // The bar assumes a 10-second choice window, so 4.2 s left fills 0.42; it stays full
            // while rolling.
            timerFill.fillAmount = rolling ? 1f : Mathf.Clamp01(seconds / 10f);
            for (int i = 0; i < 3; i++)
            {
                game.bonusChoices[i].Highlight(i == selected);
                // While rolling, every button reads as drawing. Afterwards the selected button
                // reads as chosen, and the others show a dash while waiting for the opponent.
                game.bonusChoices[i].actionText.text = rolling ? "TIRAGE…" :
                    (i == selected ? "CHOISI" : waiting ? "—" : "CHOISIR");
            }
        }
    }
}
