using System;

namespace DuelDesChateaux
{
    public static class DuelRoyalMissileStats
    {
        /// <summary>
        /// Label/value pairs that replace the generic stats of a missile at a level, or null
        /// when the missile has none.
        /// </summary>
        public static string[] Rows(MissileDefinition definition, int level)
        {
            throw new NotImplementedException();
        }
    }
}
