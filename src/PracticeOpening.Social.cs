/*
 * Sends the community hub's requests and draws the friends drawer's rows. SendHub wraps Ask: it
 * marks the hub busy unless the request is quiet, drops a reply that arrives after the account
 * changed (hubEpoch), shows a failure in hubMessage and hands a good reply to the caller once the
 * hub is free again, so the callback may start the next request. TradeAction answers a trade.
 * FriendRow lays out one drawer row in two passes, measuring first and then drawing, and shows
 * only the rows of the open tab: friends on the Friends tab, and notices, requests, sent and
 * blocked entries on the Requests tab.
 */
using System;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class PracticeOpening : MonoBehaviour
    {
        private async void SendHub(HubRequest request, Action<HubData> done, bool quiet = false)
        {
            int epoch = hubEpoch;
            if (!quiet) hubBusy = true;
            HubData data;
            try { data = await Ask(request); }
            catch (Exception e)
            {
                if (epoch != hubEpoch) return;
                if (!quiet) hubBusy = false;
                hubMessage = e.Message;
                return;
            }
            if (epoch != hubEpoch) return;
            if (!quiet) hubBusy = false;
            done?.Invoke(data);
        }

        /// <summary>
        /// Cancels the player's own listing, or declines or accepts another's offer, for the
        /// listing's id and version. Success refreshes the cards and gold it moved and returns to
        /// the trades list.
        /// </summary>
        private void TradeAction(Entry listing, string action)
        {
            SendHub(new HubRequest { op = action, id = listing.id, version = listing.version }, v =>
            {
                RefreshInventory();
                Hub(Hall.Tab.Trade, action == "cancel" ? 1 : subTab);
                hubMessage = action == "accept" ? "Trade complete." : action == "decline" ? "Offer declined." : "Trade canceled. Your items and fee are returned.";
            });
        }

        /// <summary>
        /// Rows of the other tab take no space. A notice takes 98 units and a member 68, or 80 for
        /// a received request, which stacks Accept over Decline. For the selected member, selected
        /// runs before y moves on, so it sees the row's top.
        /// </summary>
        private void FriendRow(bool notice, object entry, ref float y, float width, Event ev, bool draw, Action selected = null)
        {
            if (notice)
            {
                var n = (Ping)entry;
                if (!requests || UpdateOnly(n) && !showUpdates) return;
                if (draw)
                {
                    Caption(Box(0f, y, width, 28f), n.who, 19, Ivory, TextAnchor.MiddleLeft);
                    Caption(Box(0f, y + 26f, width, 26f), n.text, 16, Muted, TextAnchor.MiddleLeft);
                    if (RosterLink(Box(0f, y + 52f, 132f, 36f), n.kind == "duel" ? "Join Duel" : "Open", !hubBusy)) OpenNotice(n);
                    if (RosterLink(Box(136f, y + 52f, 115f, 36f), "Dismiss", !hubBusy)) SendHub(new HubRequest { op = "dismiss", id = n.id }, _ => nextPulse = 0);
                }
                y += 98f;
                return;
            }
            var m = (Member)entry;
            if (requests == (m.status == "friends")) return;
            bool received = m.status == "received";
            if (draw)
            {
                Rect band = Box(0f, y, width, 62f);
                bool chosen = selectedFriend == m.name;
                if (chosen || band.Contains(ev.mousePosition)) Fill(band, new Color(.90f, .59f, .14f, .12f));
                if (chosen) { Line(0f, y, width, Honey); Line(0f, y + 61f, width, Brass); Fill(Box(0f, y, 2f, 62f), Honey); }
                if (!CommanderPanel.Portrait(Box(8f, y + 7f, 48f, 48f), m.avatar))
                    TeamEmblems.Draw(Box(8f, y + 7f, 48f, 48f), string.IsNullOrEmpty(m.avatar) ? "vanguard" : m.avatar);
                if (m.status == "friends")
                {
                    Emblem("dot", Box(44f, y + 42f, 13f, 13f), m.online ? Mint : Muted);
                    BadgeArt(Box(width - 46f, y + 10f, 42f, 42f), m.tier);
                }
                Caption(Box(68f, y + 2f, width - (received ? 214 : 116), 32f), m.name, 20, Ivory, TextAnchor.MiddleLeft);
                Caption(Box(68f, y + 31f, width - (received ? 214 : 76), 24f), m.status == "friends" ? (m.online ? m.activity : "Offline")
                    : received ? "Friend request" : m.status == "sent" ? "Awaiting reply" : "Blocked", 16, m.online ? Mint : Muted, TextAnchor.MiddleLeft);
                // A received row's Accept and Decline sit outside its selection area.
                if (MenuHit(received ? Box(0f, y, width - 146f, 62f) : band, !hubBusy)) { selectedFriend = chosen ? "" : m.name; confirmFriend = ""; }
                if (received)
                {
                    if (GoldAction(Box(width - 142f, y + 5f, 140f, 34f), "Accept", !hubBusy, 18)) Relation("confirm", m.name);
                    if (RosterLink(Box(width - 142f, y + 39f, 140f, 31f), "Decline", !hubBusy)) Relation("remove", m.name);
                }
                if (selectedFriend == m.name) selected?.Invoke();
            }
            y += received ? 80f : 68f;
        }
    }
}
