using System;

namespace DuelDesChateaux
{
    /// <summary>
    /// One JSON frame between client and server. JsonUtility writes a null profile as an empty
    /// one, so hasProfile tells whether profile is real.
    /// </summary>
    [Serializable]
    public sealed class DuelNetMessage
    {
        public string type;
        public int request, revision;
        public string error;
        public DuelProfile profile;
        public bool hasProfile;
        public int maxRooms, maxConnections, occupiedRooms, connectedClients;
        public string rules;
        public int version;
        public string token, name;
        public bool fresh;
        public string code, match;
        public int turn, value;
        public float angle, power;
        public int slot;
        public int[] deck;
        public bool chest;
        public DuelNetState state;
        public DuelSocialState social;
        public DuelSocialPlayer[] people;
        public string query;
        public bool searchById;
        public string target, invitation;
    }

    [Serializable]
    public sealed class DuelSocialState
    {
        public DuelSocialPlayer self;
        public DuelSocialPlayer[] friends, incoming, outgoing;
        public DuelSocialInvitation[] invitations, sentInvitations;
    }

    [Serializable]
    public sealed class DuelSocialPlayer
    {
        public string publicId, name;
        public int avatar, castleColour, trophies;
        /// <summary>"self", "friend", "outgoing", "incoming" or "none".</summary>
        public string relation;
        /// <summary>"offline", "online", "room" or "match".</summary>
        public string presence;
    }

    [Serializable]
    public sealed class DuelSocialInvitation
    {
        public string id;
        public DuelSocialPlayer from, to;
        /// <summary>Seconds left when the state was sent.</summary>
        public float remaining;
    }
}
