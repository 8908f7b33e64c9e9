/*
 * Serializable groups of Unity UI references for a paged friends list: each row holds one entry's
 * widgets, and each section holds its heading, paging controls and rows.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DuelDesChateaux
{
    [System.Serializable]
    public sealed class DuelFriendRow
    {
        public GameObject root;
        public Image avatar, statusDot;
        public Text name, detail, actionLabel;
        public Button primary, secondary;
    }

    [System.Serializable]
    public sealed class DuelFriendSection
    {
        public GameObject root;
        public Text heading, page, empty;
        public Button previous, next;
        public DuelFriendRow[] rows;
        /// <summary>
        /// Excluded from Unity serialization, so it holds runtime state only and starts at zero.
        /// </summary>
        [System.NonSerialized] public int index;
    }
}
