/*
 * Carries funding requests between server and clients over Mirror. A client probes the server by
 * sending CmdRequestAccount with a sentinel id and name, and the server patch turns that into
 * Join, which registers the connection in Participants. Only registered connections can take part
 * in funding. The server pushes a FundingState to every participant when the request changes, and
 * clients answer with FundingVote messages quoting the Id and Revision they last saw, while View,
 * Draft, Ready and Feedback hold the client's latest state for the interface.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace SeparateWallets {
    static class FundingNet {
        internal const string Probe = "SeparateWallets/funding/1?";
        internal static readonly Dictionary<NetworkConnectionToClient, ulong> Participants = new();
        internal static FundingState View;
        internal static bool Ready;
        internal static int Draft;
        internal static string Feedback = "";
        static int probes;
        static float nextProbe;

        /// <summary>
        /// Writer and reader must list the same fields in the same order and types, or every field
        /// after a mismatch is misread.
        /// </summary>
        internal static void Codecs() {
            Writer<FundingVote>.write = (w, m) => { w.WriteUInt(m.Id); w.WriteUInt(m.Revision); w.WriteInt(m.Cents);
                w.WriteByte(m.Action); };
            Reader<FundingVote>.read = r => new FundingVote { Id = r.ReadUInt(), Revision = r.ReadUInt(),
                Cents = r.ReadInt(), Action = r.ReadByte() };
            Writer<FundingState>.write = (w, m) => { w.WriteUInt(m.Id); w.WriteUInt(m.Revision); w.WriteInt(m.Price);
                w.WriteInt(m.Gap); w.WriteInt(m.Left); w.WriteInt(m.Mine); w.WriteBool(m.Buyer);
                w.WriteDouble(m.Deadline); w.WriteString(m.Name); w.WriteString(m.Item); w.WriteString(m.Notice); };
            Reader<FundingState>.read = r => new FundingState { Id = r.ReadUInt(), Revision = r.ReadUInt(),
                Price = r.ReadInt(), Gap = r.ReadInt(), Left = r.ReadInt(), Mine = r.ReadInt(), Buyer = r.ReadBool(),
                Deadline = r.ReadDouble(), Name = r.ReadString(), Item = r.ReadString(), Notice = r.ReadString() };
        }

        /// <summary>
        /// StopServer runs first, so connections and any request from an earlier session are
        /// dropped.
        /// </summary>
        internal static void StartServer() { StopServer(); NetworkServer.ReplaceHandler<FundingVote>(Funding.Respond); }
        internal static void StopServer() { Participants.Clear(); Funding.Active = null; }
        internal static void StartClient() {
            ResetClient(); NetworkClient.ReplaceHandler<FundingState>(Receive);
        }
        internal static void ResetClient() {
            View = default; Draft = 0; Ready = false; probes = 0; nextProbe = 0; Feedback = "";
        }
        internal static bool Supports(NetworkConnectionToClient c) { return c != null && Participants.ContainsKey(c); }
        /// <summary>
        /// True only if some participant connection for that id still has an eligible player with
        /// the same steam id.
        /// </summary>
        internal static bool Online(ulong id) {
            foreach (KeyValuePair<NetworkConnectionToClient, ulong> i in Participants) {
                if (i.Value == id && Wallets.Eligible(i.Key, out PlayerController p) && p.steamId == id) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Probes at most five times, three unscaled seconds apart, once the finance object is
        /// spawned and the local balance is known; the first FundingState sets Ready and stops
        /// probing.
        /// </summary>
        internal static void TickClient() {
            if (Ready || probes >= 5 || Time.unscaledTime < nextProbe || !NetworkClient.ready ||
                NetworkClient.localPlayer == null || FinanceManager.instance == null ||
                FinanceManager.instance.netId == 0 ||
                !NetworkClient.spawned.ContainsKey(FinanceManager.instance.netId)) return;
            PlayerController local = NetworkClient.localPlayer.GetComponent<PlayerController>();
            if (local == null || !local.balanceKnown) return;
            probes++;
            nextProbe = Time.unscaledTime + 3;
            FinanceManager.instance.CmdRequestAccount(ulong.MaxValue, Probe, null);
        }

        internal static void Join(NetworkConnectionToClient conn) {
            // When the connection's transport steam id can be read, it must match the player's, so
            // a connection cannot register under another id.
            if (Wallets.Eligible(conn, out PlayerController p) &&
                (!MyNetworkManager.TryGetSteamId(conn, out ulong steam) || steam == p.steamId)) {
                Participants[conn] = p.steamId;
                Push(conn);
            }
        }

        internal static void Leave(NetworkConnectionToClient conn) {
            // Funding.Leave runs before removal because it looks the connection up in Participants
            // to release its pledge.
            Funding.Leave(conn);
            Participants.Remove(conn);
        }

        internal static void Broadcast(string notice = "") {
            foreach (NetworkConnectionToClient c in new List<NetworkConnectionToClient>(Participants.Keys)) {
                Push(c, notice);
            }
        }

        /// <summary>
        /// Only registered, ready connections get a state; with no open request it carries Id 0 and
        /// just the notice. Mine is the recipient's own pledge.
        /// </summary>
        internal static void Push(NetworkConnectionToClient c, string notice = "") {
            if (!Participants.TryGetValue(c, out ulong id) || !c.isReady) return;
            Funding f = Funding.Active;
            var m = new FundingState { Notice = notice };
            if (f != null) {
                m.Id = f.Id; m.Revision = f.Revision; m.Price = f.Price; m.Gap = f.Gap;
                m.Left = f.Remaining; f.Pledges.TryGetValue(id, out m.Mine); m.Deadline = f.Deadline;
                m.Buyer = c == f.Buyer; m.Name = f.BuyerName; m.Item = f.Item;
            }
            c.Send(m);
        }

        internal static void Receive(FundingState s) {
            // A new Id or Revision clears the typed Draft and Feedback, a notice also clears
            // Draft, and a new nonzero Id is announced as a new request.
            bool changed = s.Id != View.Id || s.Revision != View.Revision;
            bool started = s.Id != 0 && s.Id != View.Id;
            if (changed || !string.IsNullOrEmpty(s.Notice)) Draft = 0;
            if (changed) Feedback = "";
            Ready = true;
            View = s;
            if (started) Announce(s.Name + " needs " + Money.ExactGrouped(s.Gap) + " for " + s.Item +
                ". Press " + Plugin.BudgetKey.Value + " and choose Crew funding to contribute.");
            if (!string.IsNullOrEmpty(s.Notice)) Announce(s.Notice);
        }

        /// <summary>
        /// Stores the line as Feedback and, when the chat plugin with that id is loaded and has its
        /// ChatView component, adds the line there by reflection.
        /// </summary>
        static void Announce(string line) {
            Feedback = line;
            if (Chainloader.PluginInfos.TryGetValue("crack.textchat", out PluginInfo chat) &&
                chat.Instance != null) {
                var view = AccessTools.TypeByName("CrackTextChat.ChatView");
                Component component = view == null ? null : chat.Instance.GetComponent(view);
                if (component != null) {
                    AccessTools.Method(component.GetType(), "Add")
                        .Invoke(component, new object[] { "Crew funding", line, true });
                }
            }
        }

        /// <summary>
        /// Votes carry the viewed Id and Revision; the server rejects a pledge whose Revision is
        /// out of date.
        /// </summary>
        internal static void Submit(byte action, int cents = 0) {
            if (!Ready || View.Id == 0 || !NetworkClient.ready) return;
            NetworkClient.Send(new FundingVote { Id = View.Id, Revision = View.Revision, Action = action,
                Cents = cents });
        }
    }

    [HarmonyPatch(typeof(FinanceManager), "UserCode_CmdRequestAccount__UInt64__String__NetworkConnectionToClient")]
    static class FundingProbe {
        /// <summary>
        /// Only the sentinel pair from TickClient is intercepted, and it skips the original
        /// handler; every other account request runs normally.
        /// </summary>
        static bool Prefix(ulong steamId, string displayName, NetworkConnectionToClient sender) {
            if (!GameMode.IsIncremental || steamId != ulong.MaxValue || displayName != FundingNet.Probe) return true;
            FundingNet.Join(sender);
            return false;
        }
    }
}
