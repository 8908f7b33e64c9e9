using System;
using UnityEngine;

namespace DuelDesChateaux
{
    /// <summary>
    /// The online client, on the controller's GameObject.
    /// </summary>
    public sealed class DuelMultiplayer : MonoBehaviour
    {
        public GameObject panel;

        public bool Connected { get; private set; }
        /// <summary>A request awaits its reply.</summary>
        public bool Busy { get; private set; }
        public bool InMatch { get; private set; }
        public int Seat { get; private set; }
        /// <summary>The server's copy of the player's profile; null when offline.</summary>
        public DuelProfile OnlineProfile { get; private set; }
        public DuelProfile[] Players { get; private set; }
        public bool CanAct { get; private set; }
        public bool CanCustomize { get; private set; }
        public bool Suspended { get; private set; }
        public float Remaining { get; private set; }
        public float BonusRevealRemaining { get; private set; }
        public string Status { get; private set; }
        public bool PanelOpen { get; private set; }

        public void Open()
        {
            throw new NotImplementedException();
        }

        public void ClosePanel()
        {
            throw new NotImplementedException();
        }

        public void Connect(bool fresh)
        {
            throw new NotImplementedException();
        }

        public void Disconnect()
        {
            throw new NotImplementedException();
        }

        public void LeaveRoom()
        {
            throw new NotImplementedException();
        }

        public bool Command(string type, int value)
        {
            throw new NotImplementedException();
        }

        public bool Equip(int slot, int missile)
        {
            throw new NotImplementedException();
        }

        public bool Upgrade(int missile)
        {
            throw new NotImplementedException();
        }

        public bool OpenChest(int slot)
        {
            throw new NotImplementedException();
        }

        public bool SaveCosmetics(DuelProfile draft = null)
        {
            throw new NotImplementedException();
        }

        public bool Send(DuelNetMessage message, bool flag)
        {
            throw new NotImplementedException();
        }
    }
}
