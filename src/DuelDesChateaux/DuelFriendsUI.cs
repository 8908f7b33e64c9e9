/*
 * Runs the friends panel of the multiplayer menu. It turns the social state pushed by the server
 * into paged lists of search results, received and sent friend requests, friends and duel
 * invitations, and sends each button press back as a typed message. Receive stores incoming
 * messages and redraws the panel. LateUpdate watches the connection, keeps the badge count current
 * and, while the panel is open, redraws every second and asks for a sync at most every ten
 * seconds. Refresh rebuilds every visible element from the stored state, using People and Row to
 * fill sections and rows.
 */
namespace DuelDesChateaux
{
    public sealed class DuelFriendsUI : UnityEngine.MonoBehaviour
    {
        public DuelGameController game;
        public UnityEngine.GameObject panel, searchPanel, offlinePanel, confirmation;
        public UnityEngine.UI.Button back; public UnityEngine.UI.Button copyId, byName, byId, search;
        public UnityEngine.UI.Button connect, confirmRemove, cancelRemove;
        public UnityEngine.UI.Text ownName, ownId, notice;
        public UnityEngine.UI.Text confirmationText;
        /// <summary>
        /// Replaced whole by each "social" message; null until the first one arrives and again
        /// after a disconnection.
        /// </summary>
        public DuelSocialState State {get;private set;}
        public UnityEngine.UI.Text badge; public UnityEngine.UI.Image ownAvatar;
        public DuelNameInput query; public UnityEngine.UI.ScrollRect scroll;
        public DuelFriendSection results, invitations, requests, outgoing, friends;
        /// <summary>
        /// searched marks that results came back since the last mode switch or disconnection,
        /// awaitingSearch hides the results while a search is in flight, and lastBusy lets
        /// LateUpdate redraw as soon as the busy flag flips.
        /// </summary>
        public UnityEngine.Sprite tabNormal, tabSelected; bool searched, wasConnected, awaitingSearch, lastBusy;
        string removeTarget, lastNotice;
        /// <summary>
        /// refreshAt is the next forced redraw, stateAt is when State arrived and is the base for
        /// invitation countdowns, and lastSync is the last time a sync request was actually sent.
        /// </summary>
        float refreshAt,stateAt,lastSync;
        DuelSocialPlayer[] found=System.Array.Empty<DuelSocialPlayer>();
        public bool IsOpen => panel && panel.activeSelf; public bool SearchById {get;private set;}
        DuelMultiplayer Net => game.Multiplayer;
        void Start()
        {
            back.onClick.AddListener(Close); copyId.onClick.AddListener(CopyId);
            byName.onClick.AddListener(()=>SetSearchMode(false)); byId.onClick.AddListener(()=>SetSearchMode(true));
            search.onClick.AddListener(Search);
            connect.onClick.AddListener(()=>{Close();Net.Open();});
            // The removal is sent only when a target was chosen; the dialog closes either way.
            confirmRemove.onClick.AddListener(()=>{if(!string.IsNullOrEmpty(removeTarget))Action("friend_remove",removeTarget);confirmation.SetActive(false);});
            cancelRemove.onClick.AddListener(()=>confirmation.SetActive(false));
            // Each lambda captures its own section because the foreach variable is per iteration.
            // Next has no upper bound here; the redraw clamps the index back to the last page.
            foreach(DuelFriendSection s in new[]{results,invitations,requests,outgoing,friends})
            {
                s.previous.onClick.AddListener(()=>{s.index=UnityEngine.Mathf.Max(0,s.index-1);Refresh();});
                s.next.onClick.AddListener(()=>{s.index++;Refresh();});
            }
            panel.SetActive(false);confirmation.SetActive(false);Refresh();
        }
        /// <summary>
        /// The panel is moved to last sibling so it draws above the other UI, and it is scrolled
        /// back to the top before the redraw and sync.
        /// </summary>
        public void Open() {game.mobileUI.Close();Net.ClosePanel();game.pointerAim.CancelAim();panel.SetActive(true);panel.transform.SetAsLastSibling();scroll.verticalNormalizedPosition=1f;confirmation.SetActive(false);game.mobileUI.SyncInput();Refresh();Sync();}
        public void Close() {panel.SetActive(false);confirmation.SetActive(false);game.mobileUI.SyncInput();}
        public void Receive(DuelNetMessage message)
        {
            if(message.type=="social"&&message.social!=null)
            {
                // The old invitation count is read before State is replaced, so the toast fires
                // only when the count grows while the panel is closed: 1 to 2 notifies, 2 to 1
                // does not.
                int old=State?.invitations?.Length??0;State=message.social;stateAt=UnityEngine.Time.realtimeSinceStartup;
                if(!IsOpen&&(State.invitations?.Length??0)>old) game.mobileUI.Notify("Invitation reçue · retrouve-la dans Amis",false);
            }
            // Results reopen on their first page. The notice follows the count: 0 gives "Aucun
            // joueur trouvé.", 1 the singular, and 3 gives "3 joueurs trouvés.".
            if(message.type=="friends_results"){found=message.people??System.Array.Empty<DuelSocialPlayer>();searched=true;awaitingSearch=false;results.index=0;lastNotice=found.Length==0?"Aucun joueur trouvé.":found.Length==1?"1 joueur trouvé.":found.Length+" joueurs trouvés.";}
            if(message.type=="social_notice"){lastNotice=message.error;awaitingSearch=false;}
            // General errors are shown only while the panel is open, whereas social notices are
            // always stored.
            if(message.type=="error"&&IsOpen){lastNotice=message.error;awaitingSearch=false;}
            // A "state" message closes the panel and returns before any redraw.
            if(message.type=="state"){Close();return;}
            if(message.type=="social"||message.type=="friends_results"||message.type=="social_notice"||message.type=="error")Refresh();
        }
        void LateUpdate()
        {
            if(!game||!Net)return;
            // On a change of connection, losing it drops every server-derived value, and the panel
            // is redrawn in both directions.
            bool connected=Net.Connected;if(wasConnected!=connected){wasConnected=connected;if(!connected){State=null;found=System.Array.Empty<DuelSocialPlayer>();searched=false;lastNotice=null;awaitingSearch=false;}Refresh();}
            int count=(State?.incoming?.Length??0)+(State?.invitations?.Length??0);
            // The badge counts received requests plus invitations. It is hidden when offline or at
            // zero, and shows "99+" above 99.
            if(badge){badge.transform.parent.gameObject.SetActive(connected&&count>0);badge.text=count>99?"99+":count.ToString();}
            // The one-second redraw keeps invitation countdowns ticking. The sync check sits
            // inside this block, so it runs at most once a second.
            if(IsOpen&&(lastBusy!=Net.Busy||UnityEngine.Time.realtimeSinceStartup>=refreshAt)){lastBusy=Net.Busy;refreshAt=UnityEngine.Time.realtimeSinceStartup+1f;Refresh();if(connected&&UnityEngine.Time.realtimeSinceStartup-lastSync>10)Sync();}
        }
        void Sync()
        {
            // lastSync moves only when Send succeeds, so a refused sync is retried on the next
            // one-second tick.
            if(Net.Connected&&!Net.Busy&&Net.Send(new DuelNetMessage{type="friends_sync"},true))lastSync=UnityEngine.Time.realtimeSinceStartup;
        }
        /// <summary>
        /// Switching mode clears the query, the results and the notice.
        /// </summary>
        public void SetSearchMode(bool id){SearchById=id;lastNotice=null;found=System.Array.Empty<DuelSocialPlayer>();searched=false;query.text="";Refresh();}
        public void Search()
        {
            string value=query.text.Trim();
            // The length is taken after trimming, so " a " counts as one character and nothing is
            // sent.
            if(value.Length<2){lastNotice="Saisis au moins 2 caractères.";Refresh();return;}
            awaitingSearch=true;lastNotice="Recherche en cours…";
            // When the send is refused, the wait flag is undone and the notice says whether the
            // connection is busy or absent.
            if(!Net.Send(new DuelNetMessage{type="friends_search",query=value,searchById=SearchById},true)){awaitingSearch=false;lastNotice=Net.Busy?"Patiente un instant…":"Connecte-toi pour continuer.";}
            Refresh();
        }
        void CopyId()
        {
            if(State?.self==null)return;
            UnityEngine.GUIUtility.systemCopyBuffer=State.self.publicId;
            lastNotice="Ton ID a été copié.";Refresh();
        }
        /// <summary>
        /// Every friend action goes through here: player actions pass a target id, invitation
        /// actions pass an invitation id. The notice stays optimistic until a reply or error
        /// replaces it.
        /// </summary>
        void Action(string type,string target=null,string invitation=null)
        {
            lastNotice="Demande envoyée…";
            if(!Net.Send(new DuelNetMessage{type=type,target=target,invitation=invitation},true))
                lastNotice=Net.Busy?"Patiente un instant…":"Connecte-toi pour continuer.";
            Refresh();
        }
        /// <summary>
        /// Only opens the confirmation; the removal itself is sent by the confirmRemove handler.
        /// </summary>
        void Remove(DuelSocialPlayer player)
        {
            removeTarget=player.publicId;
            confirmationText.text="Retirer "+player.name+"\nde ta liste d’amis ?";
            confirmation.SetActive(true);confirmation.transform.SetAsLastSibling();
        }
        UnityEngine.Sprite Avatar(DuelSocialPlayer player)
        {
            // A null player falls back to the local profile colour, and the colour is clamped to
            // 0..3 before picking the castle sprite.
            return game.mobileUI.castleCustomization.skins.Castle(
                UnityEngine.Mathf.Clamp(player?.castleColour??game.Profile.castleColour,0,3),0);
        }
        /// <summary>
        /// Any presence value other than the three known ones reads as offline.
        /// </summary>
        static string Presence(string value)=>value=="match"?"En combat":value=="room"?"Au salon":value=="online"?"En ligne":"Hors ligne";
        static bool Has(DuelSocialPlayer[] list,string id)=>list!=null&&System.Linq.Enumerable.Any(list,p=>p.publicId==id);
        /// <summary>
        /// Checks run in order: self, friend, received, sent. The first match wins.
        /// </summary>
        string Relation(DuelSocialPlayer p)
        {
            if(State?.self?.publicId==p.publicId)return "self";
            if(Has(State?.friends,p.publicId))return "friend";
            if(Has(State?.incoming,p.publicId))return "incoming";
            if(Has(State?.outgoing,p.publicId))return "outgoing";
            return "none";
        }
        void Row(DuelFriendRow row,DuelSocialPlayer player,string detail,string primary,bool enabled,System.Action action,System.Action secondary=null)
        {
            row.root.SetActive(true);row.name.text=player.name;row.detail.text=detail;row.avatar.sprite=Avatar(player);
            // Rich text is turned off so names and details are shown literally.
            row.name.supportRichText=row.detail.supportRichText=false;
            // Green means online, grey means offline, and amber covers every other presence such
            // as "match" or "room".
            row.statusDot.color=player.presence=="online"?new UnityEngine.Color(.2f,.95f,.35f):player.presence=="offline"?new UnityEngine.Color(.45f,.54f,.67f):new UnityEngine.Color(1,.75f,.2f);
            // The primary button needs the caller's flag plus a connected, idle network. The
            // secondary button ignores the caller's flag.
            row.actionLabel.text=primary;row.primary.interactable=enabled&&Net.Connected&&!Net.Busy;
            // Rows are reused on every redraw, so old listeners are removed before the new one is
            // added.
            row.primary.onClick.RemoveAllListeners();if(action!=null)row.primary.onClick.AddListener(()=>action());
            row.secondary.gameObject.SetActive(secondary!=null);row.secondary.interactable=Net.Connected&&!Net.Busy;
            row.secondary.onClick.RemoveAllListeners();if(secondary!=null)row.secondary.onClick.AddListener(()=>secondary());
        }
        void People(DuelFriendSection section,DuelSocialPlayer[] people,string title,string empty,string kind,bool always=false)
        {
            people=people??System.Array.Empty<DuelSocialPlayer>();
            section.root.SetActive(always||people.Length>0);
            section.heading.text=title+" · "+people.Length;
            // Ceiling division with at least one page: 7 people in 3 rows gives (7+2)/3 = 3 pages,
            // and 0 people gives 1 page.
            int size=section.rows.Length,pages=UnityEngine.Mathf.Max(1,(people.Length+size-1)/size);
            // The clamp catches a list that shrank and the unbounded next button.
            section.index=UnityEngine.Mathf.Clamp(section.index,0,pages-1);
            section.page.text=(section.index+1)+" / "+pages;section.previous.interactable=section.index>0;
            section.next.interactable=section.index<pages-1;section.page.transform.parent.gameObject.SetActive(pages>1);
            section.empty.gameObject.SetActive(people.Length==0);section.empty.text=empty;
            for(int i=0;i<size;i++)
            {
                // On page index 2 with 3 rows, row 1 shows entry 7.
                int position=section.index*size+i;DuelFriendRow row=section.rows[i];
                if(position>=people.Length){row.root.SetActive(false);continue;}
                DuelSocialPlayer person=people[position];string relation=Relation(person);
                // The actual relation overrides the section kind, so a search result who already
                // sent a request shows accept and decline.
                if(kind=="incoming"||relation=="incoming")
                    Row(row,person,"ID : "+person.publicId,"ACCEPTER",true,()=>Action("friend_accept",person.publicId),()=>Action("friend_decline",person.publicId));
                else if(kind=="outgoing"||relation=="outgoing")
                    Row(row,person,"Demande en attente","ANNULER",true,()=>Action("friend_cancel",person.publicId));
                else if(kind=="friends"||relation=="friend")
                {
                    // A friend counts as pending when any sent invitation targets them.
                    bool pending=State?.sentInvitations!=null&&System.Linq.Enumerable.Any(State.sentInvitations,v=>v.to.publicId==person.publicId);
                    // The label checks pending first, then in match. Inviting needs the friend
                    // online, no pending invitation and no match of our own.
                    Row(row,person,person.trophies+" trophées · "+Presence(person.presence),pending?"INVITÉ":person.presence=="match"?"EN COMBAT":"INVITER",person.presence=="online"&&!pending&&!Net.InMatch,()=>Action("friend_invite",person.publicId),()=>Remove(person));
                }
                else Row(row,person,"ID : "+person.publicId,relation=="self"?"TOI":"AJOUTER",relation!="self",()=>Action("friend_request",person.publicId));
            }
        }
        public void Refresh()
        {
            // Returns before touching any UI if the controller, save data or multiplayer object is
            // missing.
            if(!game||game.SaveData==null||!Net)return;
            // Authenticated needs both a connection and the player's own record from the server.
            bool connected=Net.Connected,authenticated=connected&&State?.self!=null;
            ownName.text=authenticated?State.self.name:game.Profile.playerName;
            ownAvatar.sprite=Avatar(authenticated?State.self:null);
            ownId.text=authenticated?"Mon ID : "+State.self.publicId:"Mon ID · connexion requise";
            copyId.interactable=authenticated;searchPanel.SetActive(connected);offlinePanel.SetActive(!connected);
            byName.image.sprite=SearchById?tabNormal:tabSelected;byId.image.sprite=SearchById?tabSelected:tabNormal;
            if(query.placeholder is UnityEngine.UI.Text placeholder)placeholder.text=SearchById?"ID du joueur : CF-…":"Nom du joueur…";
            search.interactable=authenticated&&!Net.Busy;query.interactable=connected&&!Net.Busy;
            // A stored notice always wins over the default text for the current connection stage.
            notice.text=lastNotice??(authenticated?"Retrouve tes amis par leur nom ou leur ID.":connected?"Chargement de tes amis…":"Les amis utilisent ton compte en ligne.");
            People(results,connected?found:null,"RÉSULTATS","Aucun joueur trouvé. Vérifie le nom ou l’ID.","search");
            // Overrides the visibility People set, showing results only after a search has
            // completed.
            results.root.SetActive(connected&&searched&&!awaitingSearch);
            People(requests,connected?State?.incoming:null,"DEMANDES REÇUES","Aucune demande reçue.","incoming");
            People(outgoing,connected?State?.outgoing:null,"DEMANDES ENVOYÉES","Aucune demande envoyée.","outgoing");
            // The friends section stays visible while connected even when empty, so its empty hint
            // can show.
            People(friends,connected?State?.friends:null,"MES AMIS","Ta liste est vide. Recherche un joueur pour l’ajouter.","friends",connected);
            // Invitations hold invitation records rather than players, so they are paged here with
            // the same ceiling-division math.
            DuelSocialInvitation[] inboxInvites=connected?State?.invitations:null;
            int inviteCount=inboxInvites?.Length??0,invitePages=UnityEngine.Mathf.Max(1,(inviteCount+invitations.rows.Length-1)/invitations.rows.Length);
            invitations.root.SetActive(inviteCount>0);invitations.heading.text="INVITATIONS · "+inviteCount;
            invitations.index=UnityEngine.Mathf.Clamp(invitations.index,0,invitePages-1);
            invitations.page.text=(invitations.index+1)+" / "+invitePages;
            invitations.page.transform.parent.gameObject.SetActive(invitePages>1);
            invitations.previous.interactable=invitations.index>0;invitations.next.interactable=invitations.index<invitePages-1;
            invitations.empty.gameObject.SetActive(false);
            for(int i=0;i<invitations.rows.Length;i++)
            {
                int position=invitations.index*invitations.rows.Length+i;DuelFriendRow row=invitations.rows[i];
                if(position>=inviteCount){row.root.SetActive(false);continue;}
                DuelSocialInvitation invitation=inboxInvites[position];
                // Seconds left are the server's remaining time minus the time since State arrived,
                // rounded up and floored at 0: 30 remaining after 12.4 s gives 18.
                int left=UnityEngine.Mathf.Max(0,UnityEngine.Mathf.CeilToInt(invitation.remaining-(UnityEngine.Time.realtimeSinceStartup-stateAt)));
                // Joining needs time left and no current match, and declining stays available even
                // after expiry.
                Row(row,invitation.from,"Duel privé · "+left+" s",left>0?"REJOINDRE":"EXPIRÉE",left>0&&!Net.InMatch,()=>Action("friend_invite_accept",null,invitation.id),()=>Action("friend_invite_decline",null,invitation.id));
            }
        }
    }
}
