/*
 * Runs an authoritative two-seat duel server. Peers are tracked by integer connection id, signed
 * in through the store, and paired into rooms by code, by quick match or by friend invitation.
 * Each room's simulation then runs in fixed steps, and every outgoing message goes through the
 * Send callback. Receive handles client messages after a rate limit and a strictly rising request
 * number; Tick must be called regularly to drive idle timeouts, invitation expiry, reconnect
 * countdowns, turn deadlines and simulation steps. Peers, rooms, invitations and per-account
 * social limits are shared state. Profile writes bump the account revision, call store.Save and
 * restore in-memory state if saving throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace DuelDesChateaux
{
    public sealed class DuelMatchServer
    {
        /// <summary>
        /// Per-connection state. lastRequest is the highest accepted request number, and messages
        /// counts commands in the one-second window that began at window. seen is the last receive
        /// time, which Tick uses for idle timeouts. seat is -1 outside a room, and cursor is handed
        /// to DuelNetState.Capture on every snapshot for this peer.
        /// </summary>
        public sealed class Peer { public int id, lastRequest, messages; public double seen, window, connectedAt; public DuelServerAccount account; public Room room; public int seat=-1; public readonly int[] cursor={0,0,0,0}; }
        /// <summary>
        /// Seats are indexed 0 and 1. accounts keeps the seat holders through disconnects, peers
        /// holds the live connection or null, and disconnected holds the drop time or -1. sim stays
        /// null while waiting. clock is room time that only advances while both peers are present,
        /// and deadline is measured on it. winner is -2 until Finish, which stores a seat or -1 for
        /// no winner.
        /// </summary>
        public sealed class Room { public string id, code; public bool quick, finished; public DuelProfile[] players; public DuelSimulation sim; public double deadline, expires, startedAt, clock; public float accumulator; public int winner=-2; public readonly DuelServerAccount[] accounts=new DuelServerAccount[2]; public readonly Peer[] peers=new Peer[2]; public readonly double[] disconnected={-1,-1}; public int deadlineTurn=-1; }
        /// <summary>
        /// A pending duel invite. id is a 32-character Guid in "N" format, and expires is an
        /// absolute time on the same clock as now.
        /// </summary>
        private sealed class Invitation { public string id; public DuelServerAccount from, to; public double expires; }
        /// <summary>
        /// Per-account throttles. search and sync hold last-use times, starting at -10 so the first
        /// call passes the 0.5 s cooldown. writes counts social writes since window, and requests
        /// maps a target account id to the time of the last friend request sent to it.
        /// </summary>
        private sealed class SocialLimit { public int writes; public double search=-10, sync=-10, window=-10; public readonly Dictionary<string, double> requests=new Dictionary<string, double>(); }
        private readonly DuelServerStore store;
        /// <summary>
        /// Builds a simulation from the two seat profiles and a random seed.
        /// </summary>
        private readonly Func<DuelProfile, DuelProfile, int, DuelSimulation> factory;
        private readonly string rules;
        private readonly Random random=new Random();
        private readonly Dictionary<int, Peer> peers=new Dictionary<int, Peer>();
        private readonly List<Room> rooms=new List<Room>();
        private readonly List<Invitation> invitations=new List<Invitation>();
        private readonly Dictionary<string, SocialLimit> socialLimits=new Dictionary<string, SocialLimit>();
        /// <summary>
        /// Host callbacks. Every use is null-checked, so if Send is unset, messages are dropped
        /// without error.
        /// </summary>
        public Action<int, DuelNetMessage> Send;
        public Action<int> Close;
        public const double ReconnectSeconds=30;
        /// <summary>
        /// An aim turn lasts TurnSeconds. A bonus phase lasts BonusSeconds plus BonusSpinSeconds,
        /// and choices are accepted only in the final BonusSeconds: with a deadline of 11.8 set at
        /// clock 0, bonuses are valid for clock values in [1.8, 11.8).
        /// </summary>
        public const double TurnSeconds=45, BonusSeconds=10, BonusSpinSeconds=1.8;
        public const int MaxFriends=100, MaxOutgoingRequests=20, MaxIncomingRequests=50, MaxSearchResults=20;
        public const double InvitationSeconds=60;
        public bool Maintenance { get; set; }
        public int MaxRooms { get; }
        public int MaxConnections { get; }
        public DuelServerTelemetry Telemetry;
        public System.Action<string> AdminLogin;
        public IReadOnlyList<Room> Rooms { get { return rooms; } }
        public long ClosedRoomCount { get; private set; }

        /// <summary>
        /// Throws unless there is at least one room and at least two connections.
        /// </summary>
        public DuelMatchServer(DuelServerStore store, Func<DuelProfile, DuelProfile, int, DuelSimulation> factory, string rules, int maxRooms=8, int maxConnections=24)
        {
            if(maxRooms<1||maxConnections<2) throw new ArgumentOutOfRangeException("Capacité du serveur invalide.");
            this.store=store; this.factory=factory; this.rules=rules; MaxRooms=maxRooms; MaxConnections=maxConnections;
        }

        /// <summary>
        /// Dictionary.Add throws if the id is already present. A new peer has no account until
        /// Hello succeeds.
        /// </summary>
        public void Connected(int id, double now) { peers.Add(id, new Peer{id=id,seen=now,window=now}); if(Telemetry!=null) Telemetry.Event("connected", null, -1,null); }
        /// <summary>
        /// Echoes the peer's lastRequest and current profile and revision. Telemetry is recorded
        /// only when an error text is given: as command_rejected for type "error", otherwise as
        /// notice.
        /// </summary>
        private void Reply(Peer p, string type, string error=null) { if(error!=null && Telemetry!=null) Telemetry.Event(type=="error"?"command_rejected":"notice", p.room==null?null:p.room.id, p.seat, error); if(Send!=null) Send(p.id, new DuelNetMessage{type=type,request=p.lastRequest,error=error,revision=p.account!=null?p.account.revision:0,profile=p.account==null?null:p.account.profile,hasProfile=p.account!=null}); }
        public void Disconnected(int id, double now)
        {
            // Unknown ids return at once, so a repeated call does nothing.
            Peer p; if(!peers.TryGetValue(id, out p)) return;
            peers.Remove(id);
            if(Telemetry!=null) Telemetry.Event("disconnected", p.room==null?null:p.room.id, p.seat,null);
            // The account keeps its seat in room.accounts so Hello can reclaim it, and the
            // recorded drop time starts Tick's reconnect countdown.
            if(p.room!=null) { p.room.peers[p.seat]=null; p.room.disconnected[p.seat]=now; }
            RemoveInvitations(p.account); BroadcastSocial(now);
        }
        /// <summary>
        /// Disconnected runs before Close, so the peer has already left the dictionary if the
        /// host's close handler reports the disconnect again.
        /// </summary>
        private void Remove(Peer p, double now) { Disconnected(p.id,now); if(Close!=null) Close(p.id); }

        /// <summary>
        /// Checks run in a fixed order: rate limit, ping, request numbering, commands allowed
        /// before sign-in, sign-in gate, social commands, then the rest.
        /// </summary>
        public void Receive(int id, DuelNetMessage message, double now)
        {
            Peer p; if(!peers.TryGetValue(id,out p)||message==null) return;
            // This is a fixed window, not a sliding one. It resets once a second or more has
            // passed since its start, so a 31st message within that second disconnects the peer.
            p.seen=now; if(now-p.window>=1){p.window=now;p.messages=0;}
            if(++p.messages>30){Reply(p,"error","Trop de commandes."); Remove(p,now); return;}
            // Pings count toward the rate limit but skip request numbering.
            if(message.type=="ping"){ if(Send!=null) Send(id,new DuelNetMessage{type="pong"}); return; }
            // Request numbers must strictly increase, and lastRequest starts at 0, so the first
            // numbered command needs 1 or more. A resent number gets an error and is never run
            // twice.
            if(message.request<=p.lastRequest){Reply(p,"error","Commande déjà traitée.");return;}
            p.lastRequest=message.request;
            // capacity and hello work before sign-in; every later branch needs an account.
            if(message.type=="capacity"){if(Send!=null) Send(p.id,new DuelNetMessage{type="capacity",request=p.lastRequest,maxRooms=MaxRooms,maxConnections=MaxConnections,occupiedRooms=rooms.Count,connectedClients=peers.Count,rules=rules,version=2});return;}
            if(message.type=="hello"){Hello(p,message,now);return;}
            if(p.account==null){Reply(p,"error","Connexion requise.");return;}
            // SocialCommand returns true whenever it recognised the type, even if it rejected the
            // command.
            if(SocialCommand(p,message,now)) return;
            switch(message.type)
            {
                case "create": case "quick": case "join": Join(p,message,now); break;
                case "leave": Leave(p,now); break;
                // Sends a full snapshot during a match, otherwise a profile reply.
                case "sync": if(p.room!=null && p.room.sim!=null) Snapshot(p,true,now); else Reply(p,"profile"); break;
                case "fire": case "bonus": case "skip": case "forfeit": Command(p,message,now); break;
                case "equip": case "upgrade": case "chest": case "customize": AccountCommand(p,message); break;
                default: Reply(p,"error","Commande inconnue."); break;
            }
        }

        private void Hello(Peer p, DuelNetMessage m, double now)
        {
            if(p.account!=null){Reply(p,"error","Déjà connecté.");return;}
            // The client must speak protocol version 2 and present exactly the same rules string.
            if(m.version!=2 || m.rules!=rules){Reply(p,"error","Versions du jeu différentes. Utilise les mêmes builds client et serveur.");return;}
            string token; var account=store.Authenticate(m.token,m.name,m.fresh,out token);
            if(account==null){Reply(p,"error","Compte invité inconnu sur ce serveur. Crée un nouvel invité ou restaure la base du serveur.");return;}
            // Only one live connection per account is allowed; a second one is refused while the
            // first stays connected.
            if(peers.Values.Any(x=>x!=p&&x.account==account)){Reply(p,"error","Ce compte est déjà connecté. Utilise un autre invité pour le second joueur.");return;}
            p.account=account; p.connectedAt=now;
            if(AdminLogin!=null) AdminLogin(account.id);
            if(Send!=null) Send(p.id,new DuelNetMessage{type="welcome",request=m.request,token=token,profile=account.profile,hasProfile=true,revision=account.revision});
            // If the account still holds a seat in any room, this connection takes over that seat,
            // and resetting disconnected to -1 stops the reconnect countdown.
            var room=rooms.FirstOrDefault(r=>r.accounts.Contains(account));
            if(room!=null)
            {
                int seat=Array.IndexOf(room.accounts,account);
                p.room=room;p.seat=seat;room.peers[seat]=p;room.disconnected[seat]=-1;
                if(Telemetry!=null) Telemetry.Event("reconnected", room.id, seat,null);
                if(room.sim!=null) Snapshot(p,true,now); else Waiting(room);
            }
            BroadcastSocial(now);
        }

        /// <summary>
        /// Accepts exactly six ASCII capitals, the same form NewCode produces.
        /// </summary>
        private static bool ValidCode(string code) { return code!=null&&code.Length==6&&code.All(c=>c>='A'&&c<='Z'); }
        private string NewCode()
        {
            string code;
            // Draws again until no current room uses the code. There are 26^6, or 308,915,776,
            // possible codes.
            do { code=new string(Enumerable.Range(0,6).Select(_=>(char)('A'+random.Next(26))).ToArray()); }
            while(rooms.Any(r=>r.code==code));
            return code;
        }

        /// <summary>
        /// Handles create, quick and join. InvitationCommand also calls it with built messages.
        /// </summary>
        private void Join(Peer p, DuelNetMessage m, double now)
        {
            if(Maintenance) {Reply(p,"error","Maintenance : les nouveaux duels sont temporairement fermés. Les parties en cours continuent.");return;}
            if(p.room!=null){Reply(p,"error","Quitte d’abord le salon actuel.");return;}
            Room room=null;
            // A code join only matches a room that has no simulation yet, has seat 1 free and has
            // seat 0 connected.
            if(m.type=="join"){ if(!ValidCode(m.code)){Reply(p,"error","Le code contient six lettres.");return;} room=rooms.FirstOrDefault(r=>r.code==m.code&&r.sim==null&&r.accounts[1]==null&&r.peers[0]!=null); if(room==null){Reply(p,"error","Salon introuvable ou déjà complet.");return;} }
            else if(m.type=="quick"){ room=rooms.FirstOrDefault(r=>r.quick&&r.sim==null&&r.accounts[1]==null&&r.peers[0]!=null); }
            // create, or a quick request with no open quick room, opens a new room. It is refused
            // once MaxRooms rooms exist, and Tick closes it if it is still waiting 300 s later.
            if(room==null) { if(rooms.Count>=MaxRooms){Reply(p,"error","Serveur complet. Réessaie après un duel.");return;} room=new Room{id=Guid.NewGuid().ToString("N"),code=NewCode(),quick=m.type=="quick",expires=now+300};rooms.Add(room);if(Telemetry!=null) Telemetry.Event("room_created", room.id, -1, room.quick?"quick":"private"); }
            // The peer takes seat 0 if it is free, otherwise seat 1.
            p.room=room;p.seat=room.accounts[0]==null?0:1;room.accounts[p.seat]=p.account;room.peers[p.seat]=p;if(Telemetry!=null) Telemetry.Event("room_joined", room.id, p.seat,null);
            RemoveInvitations(p.account);
            if(room.accounts[1]==null){Waiting(room);BroadcastSocial(now);return;}
            // Copies the profiles taken at match start. The fire check reads decks from these
            // copies, and Snapshot compares chest counts against them.
            room.players=room.accounts.Select(a=>DuelNetworkProtocol.Copy(a.profile)).ToArray();
            room.sim=factory(room.players[0],room.players[1],random.Next());
            // The first deadline covers one bonus window measured from clock 0. Setting
            // deadlineTurn stops RefreshDeadline from recomputing it until the turn number
            // changes.
            room.startedAt=now; room.deadline=BonusSeconds+BonusSpinSeconds; room.deadlineTurn=room.sim.turn;
            if(Telemetry!=null) Telemetry.Event("match_started", room.id, -1,null);
            foreach(var peer in room.peers) Snapshot(peer,true,now);
            BroadcastSocial(now);
        }
        private void Waiting(Room room) { foreach(var peer in room.peers) if(peer!=null) { if(Send!=null) Send(peer.id,new DuelNetMessage{type="waiting",code=room.code,match=room.id,request=peer.lastRequest}); } }
        /// <summary>
        /// Leaving a match in progress forfeits to the other seat. A room that is still waiting, or
        /// whose accounts are all gone, is removed at once; a finished room where the other player
        /// remains stays until it expires. A peer with no room still gets "left".
        /// </summary>
        private void Leave(Peer p, double now) { var room=p.room; if(room!=null) { if(Telemetry!=null) Telemetry.Event("room_left", room.id, p.seat,null); if(room.sim!=null && !room.finished) Finish(room,1-p.seat,now,"L’adversaire a abandonné."); room.peers[p.seat]=null; room.accounts[p.seat]=null; p.room=null;p.seat=-1; if(room.sim==null||room.accounts.All(a=>a==null)) RemoveRoom(room,"empty"); } Reply(p,"left"); RemoveInvitations(p.account); BroadcastSocial(now); }

        private void Command(Peer p, DuelNetMessage m, double now)
        {
            var room=p.room; var sim=room==null?null:room.sim;
            // The match id must equal the room id, so commands aimed at an earlier match are
            // rejected.
            if(sim==null||room.finished||m.match!=room.id){Reply(p,"error","Aucun duel actif.");return;}
            // A forfeit is accepted at any time, even while the opponent is disconnected.
            if(m.type=="forfeit"){Finish(room,1-p.seat,now,"Abandon.");return;}
            // Every other action waits while either seat is empty.
            if(room.peers.Any(x=>x==null)){Reply(p,"error","En attente de reconnexion.");return;}
            // The turn number must match. Either seat may choose a bonus, but skip and fire are
            // only for the current player.
            if(m.turn!=sim.turn||(m.type!="bonus"&&sim.player!=p.seat)){Reply(p,"error","Ce n’est pas ton tour.");return;}
            bool ok=false;
            // Bonus choices are accepted only in the last BonusSeconds before the deadline; the
            // earlier BonusSpinSeconds are the reveal.
            if(m.type=="bonus"&&room.clock>=room.deadline-BonusSeconds&&room.clock<room.deadline) ok=sim.TryChooseBonus(p.seat,m.value);
            // Skip needs the Aim phase. Fire also needs finite values, an angle from 5 to 85,
            // power from 10 to 100, and a missile index that is in range and present in the seat's
            // deck copied at match start.
            if(m.type=="skip"&&sim.phase==DuelPhase.Aim) ok=sim.SkipTurn();
            else if(m.type=="fire"&&sim.phase==DuelPhase.Aim
                &&DuelNetworkProtocol.Finite(m.angle)&&DuelNetworkProtocol.Finite(m.power)&&m.angle>=5&&m.angle<=85&&m.power>=10&&m.power<=100&&m.value>=0&&m.value<DuelCatalog.MissileCount
                &&room.players[p.seat].deck.Contains(m.value))
            { sim.aim[p.seat]=new DuelAim{angle=m.angle,power=m.power,missile=m.value}; ok=sim.Fire(); }
            if(!ok){Reply(p,"error","Action refusée : phase, visée ou munition invalide.");return;}
            if(Telemetry!=null) Telemetry.Event("action_"+m.type, room.id, p.seat,"turn="+sim.turn);
            // Once a bonus choice moves the simulation into Aim, the aim turn gets a fresh
            // TurnSeconds from the current clock.
            if(m.type=="bonus" && sim.phase==DuelPhase.Aim) room.deadline=room.clock+TurnSeconds;
            // Connected peers get delta snapshots, not full ones.
            foreach(var peer in room.peers) if(peer!=null) Snapshot(peer,false,now);
        }

        private void AccountCommand(Peer p, DuelNetMessage m)
        {
            // Profiles can only be changed outside a room.
            if(p.room!=null){Reply(p,"error","Quitte le salon avant de modifier ton profil.");return;}
            // The client's revision must equal the server's. A stale client gets an error reply
            // that carries the current profile and revision.
            if(m.revision!=p.account.revision){Reply(p,"error","Profil actualisé. Réessaie ton action.");return;}
            var profile=p.account.profile; var backup=DuelNetworkProtocol.Copy(profile); bool ok=false; DuelChestReward reward=null;
            // Equip slots run from 0 to 4, and missile indices must be below
            // DuelCatalog.MissileCount.
            if(m.type=="equip") ok=m.slot>=0&&m.slot<5&&m.value>=0&&m.value<DuelCatalog.MissileCount&&profile.Equip(m.slot,m.value);
            else if(m.type=="upgrade") ok=m.value>=0&&m.value<DuelCatalog.MissileCount&&profile.Upgrade(m.value);
            else if(m.type=="chest") { var rolled=DuelChestReward.Roll(random); ok=profile.OpenChest(m.slot,rolled); if(ok) reward=rolled; }
            else if(m.type=="customize"&&m.profile!=null)
            {
                var p2=m.profile; string name=DuelProfile.CleanName(p2.playerName);
                // After CleanName the name must be non-empty, and avatar, colour and variant must
                // each be between 0 and 3.
                ok=name.Length>0&&p2.avatar>=0&&p2.avatar<4&&p2.castleColour>=0&&p2.castleColour<4&&p2.castleVariant>=0&&p2.castleVariant<4;
                if(ok){profile.playerName=name;profile.avatar=p2.avatar;profile.castleColour=p2.castleColour;profile.castleVariant=p2.castleVariant;profile.classicCannon=p2.classicCannon;}
            }
            if(!ok){Reply(p,"error","Ressources insuffisantes ou choix invalide.");return;}
            // The revision goes up before saving. If Save throws, the backup profile and old
            // revision are restored and the exception reaches the caller of Receive.
            p.account.revision++;
            try { store.Save(); }
            catch{p.account.profile=backup;p.account.revision--;throw;}
            // The reward message goes before the profile reply.
            if(reward!=null&&Send!=null) Send(p.id,new DuelNetMessage{type="reward",value=reward.coins,deck=reward.cards,request=m.request});
            // p.seen equals the now that Receive set for this message.
            Reply(p,"profile");BroadcastSocial(p.seen);
        }

        private void Finish(Room room, int winner, double now, string reason)
        {
            // Returns early if the room is already finished, so one match never records its
            // results twice.
            if(room.finished) return;
            var backups=room.accounts.Select(a=>DuelNetworkProtocol.Copy(a.profile)).ToArray();
            bool[] chests=new bool[2];
            for(int i=0;i<2;i++)
            {
                // With winner -1, no result is recorded and no chest is granted, but both
                // revisions still go up.
                if(winner>=0) chests[i]=room.accounts[i].profile.RecordResult(winner==i,DuelProgress.Now);
                room.accounts[i].revision++;
            }
            // If saving fails, both profiles and revisions are restored and the room is not marked
            // finished.
            try{store.Save();}
            catch{for(int i=0;i<2;i++){room.accounts[i].profile=backups[i];room.accounts[i].revision--;}throw;}
            // A finished room stays for 120 s so players can see the outcome, then Tick closes it.
            room.finished=true;room.winner=winner;room.expires=now+120;room.sim.phase=DuelPhase.Won;room.sim.message=reason;
            if(Telemetry!=null) Telemetry.Event("match_finished", room.id, winner,reason);
            // Stops every projectile so the final state shows none still active.
            foreach(var shot in room.sim.projectiles) shot.active=false;
            // Each connected seat gets its updated profile with its own chest flag, then a delta
            // snapshot.
            for(int i=0;i<2;i++) if(room.peers[i]!=null) { var peer=room.peers[i]; if(Send!=null) Send(peer.id,new DuelNetMessage{type="profile",profile=peer.account.profile,hasProfile=true,revision=peer.account.revision,chest=chests[i],request=peer.lastRequest}); Snapshot(peer,false,now); }
            BroadcastSocial(now);
        }

        private void RemoveRoom(Room room, string reason)
        {
            // ClosedRoomCount rises only when the room was actually in the list.
            if(!rooms.Remove(room)) return;
            ClosedRoomCount++;
            if(Telemetry!=null) Telemetry.Event("room_closed", room.id, -1,reason);
        }

        public void Tick(float dt, double now)
        {
            if(ExpireInvitations(now)) BroadcastSocial(now);
            // Peers not yet signed in are dropped after 10 s of silence, signed-in peers after 15
            // s. Only Receive updates seen, and pings count as activity.
            foreach(var p in peers.Values.ToArray()) if(now-p.seen>(p.account==null?10:15)) Remove(p,now);
            // The loop runs over a copy because RemoveRoom changes the list.
            foreach(var room in rooms.ToArray())
            {
                // Waiting and finished rooms only check for expiry. Peers are detached and told
                // the room closed, and once the room leaves the list Hello cannot reclaim it.
                if(room.finished||room.sim==null)
                {
                    if(now>room.expires)
                    {
                        foreach(var peer in room.peers) if(peer!=null) { peer.room=null;peer.seat=-1;Reply(peer,"left","Salon fermé."); }
                        RemoveRoom(room,"expired"); BroadcastSocial(now);
                    }
                    continue;
                }
                // A room with an empty seat is paused, and its clock does not advance. A seat
                // whose drop time is at least ReconnectSeconds old ends the match: the other seat
                // wins if connected, otherwise there is no winner. A drop at 100 ends the match at
                // 130.
                if(room.peers.Any(p=>p==null))
                {
                    for(int seat=0;seat<2;seat++) if(room.peers[seat]==null&&room.disconnected[seat]>=0&&now-room.disconnected[seat]>=ReconnectSeconds)
                    {
                        Finish(room,room.peers[1-seat]==null?-1:1-seat,now,"Délai de reconnexion dépassé."); break;
                    }
                    continue;
                }
                room.clock+=dt; var sim=room.sim;
                // Called before the timeout check in case the turn changed since the last tick.
                RefreshDeadline(room);
                if(room.clock>=room.deadline)
                {
                    // At a bonus timeout, each seat that can still choose gets a random slot, and
                    // the aim turn then gets a full TurnSeconds.
                    if(sim.phase==DuelPhase.Bonus)
                    {
                        for(int i=0;i<2;i++) if(sim.CanChooseBonus(i)) { if(Telemetry!=null) Telemetry.Event("bonus_timeout", room.id, i,null); sim.TryChooseBonus(i,sim.RandomBonusSlot()); }
                        room.deadline=room.clock+TurnSeconds;
                    }
                    else if(sim.phase==DuelPhase.Aim){ if(Telemetry!=null) Telemetry.Event("turn_timeout", room.id, sim.player,null); sim.SkipTurn(); }
                }
                // Simulation runs in fixed 1/240 s steps, and any remainder carries to the next
                // tick. A dt of 0.02 s runs 4 steps and carries about 0.0033 s.
                room.accumulator+=dt;
                // Timing is measured only when telemetry is present and enabled; 0 means timing is
                // off.
                long simulationStart=Telemetry==null||!Telemetry.Enabled?0:Stopwatch.GetTimestamp();
                const float step=1f/240f; int steps=0;
                while(room.accumulator>=step){ sim.Step(step); room.accumulator-=step; steps++; }
                // Stepping may have started a new turn, so its deadline is set here.
                RefreshDeadline(room);
                if(simulationStart!=0 && steps>0) Telemetry.RecordSimulation(room.id, steps, DuelServerTelemetry.MillisecondsSince(simulationStart));
                // If seat 0 has zero hp, seat 1 wins unless its hp is also zero, which gives -1.
                // Any other result counts as a seat 0 win.
                if(sim.phase==DuelPhase.Won) Finish(room,sim.hp[0]==0?(sim.hp[1]==0?-1:1):0,now,"Duel terminé.");
            }
        }
        /// <summary>
        /// Sends delta snapshots to every peer whose room has a simulation, finished rooms
        /// included.
        /// </summary>
        public void Broadcast(double now) { foreach(var p in peers.Values) if(p.room!=null&&p.room.sim!=null) Snapshot(p,false,now); }
        /// <summary>
        /// Sets a new deadline only once per turn number, sized for the phase the simulation is in
        /// at that moment.
        /// </summary>
        private static void RefreshDeadline(Room room)
        {
            if(room.deadlineTurn==room.sim.turn) return;
            room.deadlineTurn=room.sim.turn;
            room.deadline=room.clock+(room.sim.phase==DuelPhase.Bonus?BonusSeconds+BonusSpinSeconds:TurnSeconds);
        }
        /// <summary>
        /// Requires p.room and its simulation to be non-null.
        /// </summary>
        private void Snapshot(Peer p, bool full, double now)
        {
            var room=p.room; var state=DuelNetState.Capture(room.sim,p.cursor,full);
            state.match=room.id; state.seat=p.seat; state.winner=room.winner;
            // Player profiles are sent only in full snapshots.
            state.players=full?room.players:null;
            state.suspended=!room.finished&&room.peers.Any(x=>x==null);
            state.remaining=(float)Math.Max(0,room.deadline-room.clock);
            // Counts down only the spin part of a bonus window. With deadline 11.8 and clock 1.0
            // it gives 0.8; once clock reaches 1.8 it stays at 0.
            state.bonusRevealRemaining=room.sim.phase==DuelPhase.Bonus?(float)Math.Max(0,room.deadline-room.clock-BonusSeconds):0;
            state.status=room.finished?room.sim.message:state.suspended?"Adversaire déconnecté · reconnexion pendant 30 s":"";
            // earned is true when the account now has more chests than its profile copy from match
            // start.
            bool earned=room.finished&&p.account.profile.chests.Count>room.players[p.seat].chests.Count; if(Send!=null) Send(p.id,new DuelNetMessage{type="state",state=state,request=p.lastRequest,chest=earned});
        }

        private Peer Online(DuelServerAccount account) { return peers.Values.FirstOrDefault(p=>p.account==account); }
        private string Presence(DuelServerAccount account) { var p=Online(account); return p==null?"offline":(p.room!=null?(p.room.sim==null||p.room.finished?"room":"match"):"online"); }
        /// <summary>
        /// The first match wins: self, friend, outgoing request, incoming request, then none.
        /// </summary>
        private string Relation(DuelServerAccount viewer, DuelServerAccount other) { return viewer==other?"self":viewer.friends.Contains(other.id)?"friend":viewer.requests.Contains(other.id)?"outgoing":other.requests.Contains(viewer.id)?"incoming":"none"; }
        /// <summary>
        /// Presence is shown only for the viewer and friends; everyone else is reported as offline.
        /// </summary>
        private DuelSocialPlayer Person(DuelServerAccount viewer, DuelServerAccount account) { var relation=Relation(viewer,account); return new DuelSocialPlayer{publicId=account.publicId,name=account.profile.playerName,avatar=account.profile.avatar,castleColour=account.profile.castleColour,trophies=account.profile.trophies,relation=relation,presence=relation=="friend"||relation=="self"?Presence(account):"offline"}; }
        private DuelSocialInvitation InvitationView(DuelServerAccount viewer, Invitation invite, double now) { return new DuelSocialInvitation{id=invite.id,from=Person(viewer,invite.from),to=Person(viewer,invite.to),remaining=(float)Math.Max(0,invite.expires-now)}; }
        /// <summary>
        /// Friends are listed online first, then by name ignoring case. Incoming requests are found
        /// by scanning every account, and invitations are filtered by expiry time, so expired ones
        /// still in the list are hidden.
        /// </summary>
        private DuelSocialState SocialState(Peer p, double now)
        {
            var self=p.account;
            return new DuelSocialState
            {
                self=Person(self,self),
                friends=self.friends.Select(store.Find).OrderByDescending(x=>Online(x)!=null).ThenBy(x=>x.profile.playerName,StringComparer.OrdinalIgnoreCase).Select(x=>Person(self,x)).ToArray(),
                incoming=store.Accounts.Where(x=>x.requests.Contains(self.id)).Select(x=>Person(self,x)).ToArray(),
                outgoing=self.requests.Select(store.Find).Select(x=>Person(self,x)).ToArray(),
                invitations=invitations.Where(x=>x.to==self&&x.expires>now).Select(x=>InvitationView(self,x,now)).ToArray(),
                sentInvitations=invitations.Where(x=>x.from==self&&x.expires>now).Select(x=>InvitationView(self,x,now)).ToArray()
            };
        }
        /// <summary>
        /// Sends nothing to peers that are not signed in.
        /// </summary>
        private void SendSocial(Peer p, double now) { if(p!=null&&p.account!=null&&Send!=null) Send(p.id,new DuelNetMessage{type="social",request=p.lastRequest,social=SocialState(p,now),profile=p.account.profile,hasProfile=true,revision=p.account.revision}); }
        private void BroadcastSocial(double now) { foreach(var p in peers.Values) SendSocial(p,now); }
        /// <summary>
        /// The notice text travels in the error field.
        /// </summary>
        private void Notice(Peer p, string text) { if(Send!=null) Send(p.id,new DuelNetMessage{type="social_notice",request=p.lastRequest,error=text}); }
        private void RemoveInvitations(DuelServerAccount account) { if(account!=null) invitations.RemoveAll(x=>x.from==account||x.to==account); }
        /// <summary>
        /// Removes invitations whose expiry is at or before now and notifies whichever parties are
        /// online. It returns true if any were removed, so callers know to broadcast.
        /// </summary>
        private bool ExpireInvitations(double now)
        {
            var expired=invitations.Where(x=>x.expires<=now).ToArray();
            foreach(var i in expired)
            {
                invitations.Remove(i);
                var from=Online(i.from);var to=Online(i.to);
                if(from!=null) Notice(from,"L’invitation a expiré.");
                if(to!=null) Notice(to,"L’invitation a expiré.");
            }
            return expired.Length>0;
        }

        private bool SocialCommand(Peer p, DuelNetMessage m, double now)
        {
            // Returns false for any other type so Receive goes on to its switch.
            if(m.type!="friends_sync"&&m.type!="friends_search"&&m.type!="friend_request"&&m.type!="friend_accept"&&m.type!="friend_decline"&&m.type!="friend_cancel"&&m.type!="friend_remove"&&m.type!="friend_invite"&&m.type!="friend_invite_accept"&&m.type!="friend_invite_decline") return false;
            if(ExpireInvitations(now)) BroadcastSocial(now);
            // Limits are stored by account id, so they survive reconnects.
            SocialLimit limit; if(!socialLimits.TryGetValue(p.account.id,out limit)) socialLimits.Add(p.account.id,limit=new SocialLimit());
            if(m.type=="friends_sync")
            {
                // Sync and search each have their own 0.5 s cooldown, apart from the write budget.
                if(now-limit.sync<0.5){Reply(p,"error","La liste vient d’être actualisée.");return true;}
                limit.sync=now;SendSocial(p,now);return true;
            }
            if(m.type=="friends_search")
            {
                if(now-limit.search<0.5){Reply(p,"error","Attends un instant avant une autre recherche.");return true;}
                limit.search=now;
                string q=(m.query??"").Trim();
                // After trimming, the query must be 2 to 35 characters with no control characters.
                if(q.Length<2||q.Length>35||q.Any(char.IsControl)){Reply(p,"error","Saisis au moins 2 caractères, ou un ID complet.");return true;}
                // searchById needs an exact public id match, ignoring case; otherwise the text is
                // matched as a name substring. Results are sorted by name, then id, and capped at
                // MaxSearchResults.
                var people=store.Accounts.Where(x=>x!=p.account&&(m.searchById?string.Equals(x.publicId,q,StringComparison.OrdinalIgnoreCase):x.profile.playerName.IndexOf(q,StringComparison.OrdinalIgnoreCase)>=0)).OrderBy(x=>x.profile.playerName,StringComparer.OrdinalIgnoreCase).ThenBy(x=>x.publicId,StringComparer.Ordinal).Take(MaxSearchResults).Select(x=>Person(p.account,x)).ToArray();
                if(Send!=null) Send(p.id,new DuelNetMessage{type="friends_results",request=m.request,people=people});
                return true;
            }
            // Social writes are limited to 8 per 10 s window. A repeat friend request to the same
            // player must wait 30 s.
            if(now-limit.window>=10){limit.window=now;limit.writes=0;}
            // Per-target cooldown entries older than 30 s are dropped.
            foreach(var expired in limit.requests.Where(x=>now-x.Value>=30).Select(x=>x.Key).ToArray()) limit.requests.Remove(expired);
            // The counter goes up before any checks, so rejected commands also use up the budget.
            if(++limit.writes>8){Reply(p,"error","Trop d’actions sociales. Réessaie dans quelques secondes.");return true;}
            // Invitation replies name an invitation id rather than a target player, so they skip
            // the target lookup.
            if(m.type=="friend_invite_accept"||m.type=="friend_invite_decline") { InvitationCommand(p,m,now); return true; }
            // Targets are looked up by public id of at most 35 characters, and users cannot target
            // themselves.
            var target=m.target!=null&&m.target.Length<=35?store.FindPublic(m.target):null;
            if(target==null||target==p.account){Reply(p,"error","Compte introuvable ou identique au tien.");return true;}
            var a=p.account; string error=null;
            if(m.type=="friend_invite"){Invite(p,target,now);return true;}
            if(m.type=="friend_request")
            {
                if(a.friends.Contains(target.id)) error="Ce joueur est déjà ton ami.";
                else if(a.requests.Contains(target.id)) error="Demande déjà envoyée.";
                else if(target.requests.Contains(a.id)) error="Ce joueur t’a déjà envoyé une demande. Accepte-la.";
                else if(a.friends.Count>=MaxFriends||target.friends.Count>=MaxFriends) error="Liste d’amis complète (100 maximum).";
                else if(a.requests.Count>=MaxOutgoingRequests||store.Accounts.Count(x=>x.requests.Contains(target.id))>=MaxIncomingRequests) error="Trop de demandes en attente.";
                else {double last; if(limit.requests.TryGetValue(target.id,out last)&&now-last<30) error="Attends 30 secondes avant de redemander ce joueur.";}
                // The per-target cooldown is recorded only when the request was actually added.
                if(error==null){store.ChangeSocial(a,target,delegate{a.requests.Add(target.id);});limit.requests[target.id]=now;}
            }
            else if(m.type=="friend_accept")
            {
                // Accepting needs a pending request from target to a. It removes that request and
                // adds each player to the other's list.
                if(!target.requests.Contains(a.id)) error="Cette demande n’est plus disponible.";
                else if(a.friends.Count>=MaxFriends||target.friends.Count>=MaxFriends) error="Liste d’amis complète (100 maximum).";
                else store.ChangeSocial(a,target,delegate{target.requests.Remove(a.id);a.friends.Add(target.id);target.friends.Add(a.id);});
            }
            else if(m.type=="friend_decline")
            {
                if(!target.requests.Contains(a.id)) error="Cette demande n’est plus disponible.";
                else store.ChangeSocial(a,target,delegate{target.requests.Remove(a.id);});
            }
            else if(m.type=="friend_cancel")
            {
                if(!a.requests.Contains(target.id)) error="Cette demande n’est plus disponible.";
                else store.ChangeSocial(a,target,delegate{a.requests.Remove(target.id);});
            }
            else if(m.type=="friend_remove")
            {
                if(!a.friends.Contains(target.id)) error="Ce joueur n’est pas dans tes amis.";
                else {store.ChangeSocial(a,target,delegate{a.friends.Remove(target.id);target.friends.Remove(a.id);});invitations.RemoveAll(x=>x.from==a&&x.to==target||x.from==target&&x.to==a);}
            }
            // On success, everyone gets fresh social state and the caller gets a notice chosen by
            // command type.
            if(error!=null) Reply(p,"error",error);
            else {BroadcastSocial(now);Notice(p,m.type=="friend_request"?"Demande envoyée.":m.type=="friend_accept"?"Ami ajouté.":m.type=="friend_remove"?"Ami retiré.":"Demande supprimée.");}
            return true;
        }

        /// <summary>
        /// Both players must be online and outside any room, with no invitation pending either way.
        /// The sender may have at most 3 outgoing invitations and the target at most 5 incoming;
        /// friendship is checked on the sender's list.
        /// </summary>
        private void Invite(Peer p, DuelServerAccount target, double now)
        {
            if(Maintenance){Reply(p,"error","Maintenance : les nouvelles invitations au duel sont fermées.");return;}
            var opponent=Online(target);
            if(!p.account.friends.Contains(target.id)){Reply(p,"error","Ajoute d’abord ce joueur à tes amis.");return;}
            if(p.room!=null||opponent==null||opponent.room!=null){Reply(p,"error","Les deux joueurs doivent être en ligne et disponibles.");return;}
            if(invitations.Any(x=>x.from==p.account&&x.to==target||x.from==target&&x.to==p.account)){Reply(p,"error","Une invitation est déjà en attente entre vous.");return;}
            if(invitations.Count(x=>x.from==p.account)>=3||invitations.Count(x=>x.to==target)>=5){Reply(p,"error","Trop d’invitations en attente.");return;}
            invitations.Add(new Invitation{id=Guid.NewGuid().ToString("N"),from=p.account,to=target,expires=now+InvitationSeconds});
            BroadcastSocial(now);Notice(p,"Invitation au duel envoyée.");Notice(opponent,p.account.profile.playerName+" t’invite en duel.");
        }
        private void InvitationCommand(Peer p, DuelNetMessage m, double now)
        {
            // Only matches an unexpired invitation with a 32-character id that is addressed to
            // this account.
            var invite=m.invitation!=null&&m.invitation.Length==32?invitations.FirstOrDefault(x=>x.id==m.invitation&&x.to==p.account&&x.expires>now):null;
            if(invite==null){Reply(p,"error","Cette invitation a expiré ou n’est pas destinée à ton compte.");SendSocial(p,now);return;}
            var from=Online(invite.from);
            if(m.type=="friend_invite_decline"){invitations.Remove(invite);BroadcastSocial(now);Notice(p,"Invitation refusée.");if(from!=null)Notice(from,"L’invitation au duel a été refusée.");return;}
            if(Maintenance){Reply(p,"error","Maintenance : les nouveaux duels sont fermés.");return;}
            // If either player has become unavailable, the invitation is dropped and the accepter
            // is told.
            if(from==null||from.room!=null||p.room!=null||!p.account.friends.Contains(invite.from.id)){invitations.Remove(invite);Reply(p,"error","L’un des joueurs n’est plus disponible.");BroadcastSocial(now);return;}
            // When the server is full, the invitation is kept so it can be accepted again later.
            if(rooms.Count>=MaxRooms){Reply(p,"error","Serveur complet. Réessaie après un duel.");return;}
            // The inviter creates a room in seat 0, then the accepter joins by its code. Join's
            // checks pass because the inviter's peer is connected in seat 0.
            invitations.Remove(invite);Join(from,new DuelNetMessage{type="create"},now);Join(p,new DuelNetMessage{type="join",code=from.room.code},now);
        }

        /// <summary>
        /// Reports time, process, capacity, signed-in players and each room's state: finished,
        /// waiting, suspended or active.
        /// </summary>
        public DuelAdminSnapshot AdminSnapshot(double now, string version, string maintenanceToken)
        {
            return new DuelAdminSnapshot
            {
                utc=DateTime.UtcNow.ToString("O",CultureInfo.InvariantCulture), version=version, rules=rules, protocol=2, process_id=Process.GetCurrentProcess().Id,
                maintenance=Maintenance, maintenance_token=maintenanceToken, connections=peers.Count, max_connections=MaxConnections, max_rooms=MaxRooms,
                players=peers.Values.Where(p=>p.account!=null).Select(p=>new DuelAdminPlayer{id=p.account.id,public_id=p.account.publicId,name=p.account.profile.playerName,trophies=p.account.profile.trophies,room=p.room==null?null:p.room.id,connected_seconds=Math.Max(0,now-p.connectedAt)}).ToArray(),
                rooms=rooms.Select(r=>new DuelAdminRoom{id=r.id,state=r.finished?"finished":(r.sim==null?"waiting":(r.peers.Any(p=>p==null)?"suspended":"active")),players=r.accounts.Where(a=>a!=null).Select(a=>a.profile.playerName).ToArray(),turn=r.sim==null?0:r.sim.turn,seconds=r.sim==null?0:Math.Max(0,now-r.startedAt)}).ToArray()
            };
        }
    }
}
