using System;
using System.Collections.Generic;

namespace DuelDesChateaux
{
    /// <summary>
    /// Everything the server persists: the guest accounts.
    /// </summary>
    [Serializable]
    public sealed class DuelServerDatabase
    {
        public List<DuelServerAccount> accounts = new List<DuelServerAccount>();
    }

    [Serializable]
    public sealed class DuelServerAccount
    {
        /// <summary>
        /// id is the private key; publicId ("CF-…") is what other players see and search.
        /// </summary>
        public string id, publicId;
        /// <summary>
        /// Hash of the session token, so the saved file never holds a usable token.
        /// </summary>
        public string tokenHash;
        public DuelProfile profile;
        public int revision;
        /// <summary>
        /// Account ids: friends, and the players this account has asked to be friends.
        /// </summary>
        public List<string> friends = new List<string>(), requests = new List<string>();
    }

    /// <summary>
    /// Admin status file; the snake_case names are the JSON keys.
    /// </summary>
    [Serializable]
    public sealed class DuelAdminSnapshot
    {
        public string utc, version, rules;
        public int protocol, process_id;
        public bool maintenance;
        public string maintenance_token;
        public int connections, max_connections, max_rooms;
        public DuelAdminPlayer[] players;
        public DuelAdminRoom[] rooms;
    }

    [Serializable]
    public sealed class DuelAdminPlayer
    {
        public string id, public_id, name;
        public int trophies;
        public string room;
        public double connected_seconds;
    }

    [Serializable]
    public sealed class DuelAdminRoom
    {
        public string id, state;
        public string[] players;
        public int turn;
        public double seconds;
    }
}
