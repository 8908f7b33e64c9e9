/*
 * Builds the mechanism-specific stat rows for a missile at a level. Rows reads that level's stats
 * once through AtLevel, then picks a fixed layout by mechanism. Every layout is eight strings,
 * alternating label and value, which makes four rows; a mechanism without a case gets null.
 */
namespace DuelDesChateaux
{
    public static class DuelRoyalMissileStats
    {
        /// <summary>
        /// Label/value pairs that replace the generic stats of a missile at a level, or null
        /// when the missile has none: the numbers its own mechanism adds to the four stats.
        /// </summary>
        public static string[] Rows(MissileDefinition definition, int level)
        {
            MissileStats s = definition.AtLevel(level);
            // Damage and castle radius are formatted once because most layouts show them; other
            // stats are formatted inline only in the layouts that use them.
            string damage = s.damage.ToString(), range = s.castleRadius.ToString();
            switch (definition.mechanism)
            {
                case MissileMechanism.Drill: return new[] { "Dégâts au château", damage, "Forage", "0,2 s", "Tunnel · château", range, "Tunnel · décor", s.wallRadius.ToString() };
                case MissileMechanism.GroundShock: return new[] { "Dégâts au château", damage, "Rayon de la zone", s.groundRadius.ToString(), "Secousse", "à l’impact", "Effondrement", "au prochain tir" };
                // The maximum shown is four times the starting damage: with damage 20 the rows
                // read 20 and 80.
                case MissileMechanism.Ricochet: return new[] { "Dégâts de départ", damage, "Rebonds", "3", "Bonus par rebond", "+100 %", "Dégâts max.", (s.damage * 4).ToString() };
                // Maximum healing is half the damage, joined to the unit as text: damage 30 gives
                // "15 PV".
                case MissileMechanism.LifeSteal: return new[] { "Dégâts au château", damage, "Vol de vie", "50 %", "Soin max.", (s.damage / 2) + " PV", "Portée · château", range };
                case MissileMechanism.Split: return new[] { "Dégâts par fragment", damage, "Fragments", "3", "Division après", "2 s", "Portée · château", range };
                // The three values grow in steps of the level's damage: damage 10 gives 10, 20 and
                // 30.
                case MissileMechanism.Egg: return new[] { "Après 1 tour", damage, "Après 2 tours", (s.damage * 2).ToString(), "Après 3 tours", (s.damage * 3).ToString(), "Portée · château", range };
                case MissileMechanism.Grapple: return new[] { "Diamètre", s.wallRadius.ToString(), "Décor détruit", "100 %", "Déploiement", "360°", "Dégâts au décor", s.environmentDamage.ToString() };
                case MissileMechanism.Balloon: return new[] { "Éclatement", "3 s", "Confettis", "8 à 10", "Dégâts par confetti", damage, "Chute", "45° max." };
                case MissileMechanism.Ghost: return new[] { "Château", damage, "Décor", s.environmentDamage.ToString(), "Traversée", "0,8 s", "Portée · château", range };
                case MissileMechanism.StickyStar: return new[] { "Boules", "3", "Rayon", "45", "Délai", "0,5 s", "Dégâts par boule", damage };
                case MissileMechanism.Paint: return new[] { "Dégâts au château", damage, "Bonus du marquage", "+50 %", "Marque", "1 impact allié", "Portée · château", range };
                case MissileMechanism.Hammer: return new[] { "Dégâts au château", damage, "Bande écrasée", "10 × 40", "Portée · château", range, "Décor", "écrasé" };
                case MissileMechanism.Cloud: return new[] { "Rayon du nuage", "35", "Durée", "2 tours", "Ralentissement", "40 %", "Dégâts au château", damage };
            }
            // Any mechanism without its own layout lands here, so the caller keeps the generic
            // stats.
            return null;
        }
    }
}
