using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace DuelDesChateaux
{
    /// <summary>
    /// The online client, on the controller's GameObject: one connection to the dedicated server
    /// (hello with the stored guest token, numbered requests, keep-alive pings), the matchmaking
    /// panel, the network duel drawn from the server's states, the online account and the friends'
    /// messages. Messages are read on the connection's threads and handled here, in Update.
    /// </summary>
    public sealed class DuelMultiplayer : MonoBehaviour
    {
        public GameObject panel;
        public Button quickButton, createButton, joinButton, leaveButton, closeButton;
        public InputField codeInput;
        public Text statusText;
        /// <summary>HOST:PORT; `-duel-server HOST:PORT` on the command line replaces it.</summary>
        public string serverAddress = "127.0.0.1:7777";

        DuelGameController game;
        DuelFriendsUI friends;
        Task<TcpClient> connecting;
        DuelTcpConnection connection;
        string tokenPath, match, roomCode;
        bool fresh, quick;
        int requests, pending, revision, winner = -2;
        float nextPing, noticeUntil;

        public bool Connected { get; private set; }
        /// <summary>A request awaits its reply.</summary>
        public bool Busy { get { return pending > 0; } }
        public bool InMatch { get; private set; }
        public int Seat { get; private set; }
        /// <summary>The server's copy of the player's profile; null when offline.</summary>
        public DuelProfile OnlineProfile { get; private set; }
        public DuelProfile[] Players { get; private set; }
        public bool CanAct { get { return InMatch && Connected && winner == -2 && !Suspended && !Busy; } }
        public bool CanCustomize { get { return Connected && !Busy && !InMatch && roomCode == null; } }
        public bool Suspended { get; private set; }
        public float Remaining { get; private set; }
        public float BonusRevealRemaining { get; private set; }
        public string Status { get; private set; }
        public bool PanelOpen { get { return panel && panel.activeSelf; } }

        void Awake()
        {
            game = GetComponent<DuelGameController>();
            friends = GetComponent<DuelFriendsUI>();
            serverAddress = DuelDedicatedServer.Argument("-duel-server", serverAddress);
            Status = "";
        }

        void Start()
        {
            quickButton.onClick.AddListener(() => Join("quick", null));
            createButton.onClick.AddListener(() => Join("create", null));
            joinButton.onClick.AddListener(() => Join("join", codeInput.text.Trim().ToUpperInvariant()));
            leaveButton.onClick.AddListener(LeaveRoom);
            closeButton.onClick.AddListener(ClosePanel);
        }

        public void Open()
        {
            if (connection == null && connecting == null) Connect(false);
            game.mobileUI.Close();
            game.pointerAim.CancelAim();
            panel.SetActive(true);
            panel.transform.SetAsLastSibling();
            game.mobileUI.SyncInput();
        }

        public void ClosePanel()
        {
            panel.SetActive(false);
            game.mobileUI.SyncInput();
        }

        /// <summary>fresh asks the server for a new guest account instead of the stored one.</summary>
        public void Connect(bool fresh)
        {
            if (connection != null || connecting != null) return;
            tokenPath = Path.Combine(Application.persistentDataPath, "invite-en-ligne.txt");
            this.fresh = fresh || !File.Exists(tokenPath);
            int colon = serverAddress.LastIndexOf(':');
            string host = serverAddress.Substring(0, colon);
            int port = int.Parse(serverAddress.Substring(colon + 1));
            connecting = Task.Run(() => new TcpClient(host, port));
            Status = "Connexion à " + serverAddress + "…";
        }

        public void Disconnect() { Drop(""); }

        /// <summary>Leaves the waiting room or the match (a match still running is lost by forfeit).</summary>
        public void LeaveRoom()
        {
            if (InMatch || roomCode != null) Send(new DuelNetMessage { type = "leave" }, false);
            InMatch = false; match = roomCode = null; Status = "";
        }

        /// <summary>bonus (slot), fire (missile, with the local aim), skip or forfeit, for this match and turn.</summary>
        public bool Command(string type, int value)
        {
            DuelAim aim = game.Simulation.aim[Seat];
            return InMatch && Send(new DuelNetMessage { type = type, value = value, match = match, turn = game.Simulation.turn, angle = aim.angle, power = aim.power }, true);
        }

        public bool Equip(int slot, int missile) { return Account(new DuelNetMessage { type = "equip", slot = slot, value = missile }); }
        public bool Upgrade(int missile) { return Account(new DuelNetMessage { type = "upgrade", value = missile }); }
        public bool OpenChest(int slot) { return Account(new DuelNetMessage { type = "chest", slot = slot }); }
        /// <summary>Sends the name, avatar, castle and cannon of draft, or of the online profile.</summary>
        public bool SaveCosmetics(DuelProfile draft = null) { return Account(new DuelNetMessage { type = "customize", profile = draft ?? OnlineProfile }); }

        bool Account(DuelNetMessage message)
        {
            message.revision = revision;
            return CanCustomize && Send(message, true);
        }

        /// <summary>
        /// Numbers and sends a message; an awaited one makes the client Busy until a reply echoes
        /// its number. False when offline or, for an awaited one, while another is awaited.
        /// </summary>
        public bool Send(DuelNetMessage message, bool awaited)
        {
            if (connection == null || connection.Closed || (awaited && Busy)) return false;
            message.request = ++requests;
            if (awaited) pending = requests;
            return connection.Send(JsonUtility.ToJson(message));
        }

        void Join(string type, string code)
        {
            quick = type == "quick";
            Send(new DuelNetMessage { type = type, code = code }, true);
        }

        void Update()
        {
            if (connecting != null && connecting.IsCompleted) Opened();
            if (connection == null) return;
            string json;
            while (connection != null && connection.TryRead(out json)) Handle(JsonUtility.FromJson<DuelNetMessage>(json));
            if (connection == null) return;
            if (connection.Closed) { Drop("Connexion au serveur perdue."); return; }
            // The server drops a connection after 15 s of silence.
            if (Time.unscaledTime >= nextPing) { nextPing = Time.unscaledTime + 5f; connection.Send(JsonUtility.ToJson(new DuelNetMessage { type = "ping" })); }
            if (InMatch) game.RenderNetwork(Time.deltaTime);
        }

        /// <summary>The open panel shows the status, also the reason a refused or lost connection was dropped.</summary>
        void LateUpdate()
        {
            if (!PanelOpen) return;
            quickButton.interactable = createButton.interactable = joinButton.interactable = CanCustomize;
            leaveButton.interactable = roomCode != null;
            statusText.text = Status;
        }

        void Opened()
        {
            Task<TcpClient> task = connecting;
            connecting = null;
            if (task.IsFaulted) { Status = "Serveur injoignable : " + serverAddress; return; }
            connection = new DuelTcpConnection(task.Result, 1 << 22);
            requests = pending = 0;
            nextPing = Time.unscaledTime + 5f;
            game.UseTransientProgress = true;
            Send(new DuelNetMessage { type = "hello", version = 2, rules = DuelNetworkProtocol.Fingerprint(game.catalog),
                token = fresh ? "" : File.ReadAllText(tokenPath).Trim(), name = game.Profile.playerName, fresh = fresh }, true);
        }

        void Drop(string status)
        {
            bool battle = InMatch;
            if (connection != null) connection.Dispose();
            connection = null; connecting = null;
            Connected = InMatch = Suspended = false;
            OnlineProfile = null; pending = 0; match = roomCode = null; Status = status;
            game.UseTransientProgress = false;
            // Back to the local profile: the battle view closes, the menus show the local save.
            if (battle) game.ShowMenu(); else game.RefreshMenu();
        }

        void Handle(DuelNetMessage m)
        {
            if (m.type == "pong") return;
            if (pending > 0 && m.request >= pending) pending = 0;
            if (m.hasProfile)
            {
                bool changed = OnlineProfile == null || m.revision != revision || m.type != "social";
                OnlineProfile = m.profile; revision = m.revision;
                if (changed && !InMatch) { game.RefreshMenu(); game.mobileUI.RefreshOpenDetail(); }
            }
            switch (m.type)
            {
                case "welcome":
                    Directory.CreateDirectory(Path.GetDirectoryName(tokenPath));
                    File.WriteAllText(tokenPath, m.token);
                    Connected = true;
                    Status = "En ligne : " + m.profile.playerName;
                    break;
                case "error":
                    // A refused hello closes the connection; any other refusal is shown.
                    if (!Connected) { Drop(m.error); return; }
                    Status = m.error; noticeUntil = Time.unscaledTime + 3f;
                    break;
                case "waiting":
                    roomCode = m.code; match = m.match;
                    Status = quick ? "Recherche d’un adversaire…" : "Code du salon : " + m.code + " · en attente d’un adversaire…";
                    break;
                case "left":
                    InMatch = false; match = roomCode = null;
                    Status = m.error;
                    break;
                case "reward":
                    game.mobileUI.ShowNetworkReward(m.value, m.deck);
                    break;
                case "state":
                    State(m);
                    break;
            }
            if (m.type == "social" || m.type == "friends_results" || m.type == "social_notice" || m.type == "error" || m.type == "state") friends.Receive(m);
        }

        void State(DuelNetMessage m)
        {
            DuelNetState s = m.state;
            bool full = s.players.Length == 2;
            if (full)
            {
                // A match starts, or is resumed after a reconnect: a fresh terrain, then every hole.
                Players = s.players; Seat = s.seat; match = s.match; roomCode = null; InMatch = true;
                panel.SetActive(false);
                game.StartNetworkBattle(Players, Seat, s.map);
            }
            if (!InMatch || s.match != match) return;
            Apply(game.Simulation, s, Seat, full);
            winner = s.winner; Suspended = s.suspended; Remaining = s.remaining; BonusRevealRemaining = s.bonusRevealRemaining;
            if (!string.IsNullOrEmpty(s.status) || Time.unscaledTime >= noticeUntil) Status = s.status;
            game.SyncNetworkPhase();
            if (winner != -2) game.ShowNetworkResult(winner, m.chest);
        }

        /// <summary>
        /// Copies a received state into the local simulation. The local seat keeps its own aim
        /// while it aims in the same turn; holes are carved from the first one this copy lacks.
        /// </summary>
        static void Apply(DuelSimulation sim, DuelNetState s, int seat, bool full)
        {
            DuelAim own = sim.aim[seat];
            bool keepAim = !full && s.turn == sim.turn && s.phase == DuelPhase.Aim && s.player == seat;
            sim.phase = s.phase; sim.player = s.player; sim.turn = s.turn; sim.wind = s.wind; sim.bonusRound = s.bonusRound; sim.message = s.message;
            sim.hp = s.hp; sim.maxHp = s.maxHp; sim.shots = s.shots; sim.turnsTaken = s.turnsTaken; sim.repairs = s.repairs; sim.bonusSelections = s.bonusSelections;
            int missiles = sim.charges.GetLength(1);
            for (int i = 0; i < s.charges.Length; i++) sim.charges[i / missiles, i % missiles] = s.charges[i];
            for (int i = 0; i < s.decks.Length; i++) sim.decks[i / 5, i % 5] = s.decks[i];
            sim.aim = s.aim;
            if (keepAim) sim.aim[seat] = own;
            sim.bonusOffers = s.bonusOffers; sim.projectiles = s.projectiles; sim.explosions = s.explosions; sim.gate = s.gate;
            sim.clouds = s.clouds; sim.eggs = s.eggs; sim.quakes = s.quakes; sim.paint = s.paint;
            sim.trail.Clear(); sim.trail.AddRange(s.trail);
            for (int layer = 0, first = 0; layer < 4; first += s.holeCount[layer++])
                for (int i = 0; i < s.holeCount[layer]; i++)
                    if (s.holeStart[layer] + i >= sim.holes[layer].Count) sim.Carve(layer, s.holes[first + i]);
        }

        void OnDestroy() { if (connection != null) connection.Dispose(); }
    }
}
