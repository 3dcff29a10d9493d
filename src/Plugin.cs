/*
 * Runs a card-upgrade layer over the game's Mirror networking, with the host dealing three-card
 * offers, validating choices and broadcasting each player's card counts. Clients say hello until
 * the host answers with every player's state, then show offers and send back the chosen index.
 * Upgrade state lives in PlayerUpgrades objects shared between a per-netId map and a
 * per-session-key map, so a returning player keeps earned cards. Offers open when a round returns
 * to waiting or when a player first walks out of the spawn box. Every half second the cards are
 * applied as speed and scale changes. All of it is cleared when the connection drops.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace RoguelikeUpgrades
{
    [BepInPlugin("local.gwyf.roguelikeupgrades", "Rogue Gambling", "0.2.11")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Solves 1 - (1 - w/100)^3 = 0.12, so three independent draws at this weight give a 12%
        /// chance of at least one hit; w is about 4.17.
        /// </summary>
        static readonly double LegendaryWeight = 100.0 * (1.0 - Math.Pow(0.88, 1.0 / 3.0));
        internal static Plugin Instance;
        internal RuntimeEffects Effects;
        /// <summary>
        /// Per-netId view of upgrade state; State() keeps each entry the same object as the
        /// matching sessions entry.
        /// </summary>
        readonly Dictionary<uint, PlayerUpgrades> states = new Dictionary<uint, PlayerUpgrades>();
        readonly Dictionary<ulong, PlayerUpgrades> sessions = new Dictionary<ulong, PlayerUpgrades>();
        /// <summary>
        /// Card ids granted per netId. Having an entry also marks a player who has been offered
        /// cards, which the half-second pruning in Update relies on.
        /// </summary>
        readonly Dictionary<uint, List<string>> granted = new Dictionary<uint, List<string>>();
        /// <summary>
        /// Session keys allowed to receive catch-up offers, added on a box exit or a restored save
        /// with earned cards.
        /// </summary>
        readonly HashSet<ulong> startingRolls = new HashSet<ulong>();
        readonly Dictionary<uint, BoxExit> boxExits = new Dictionary<uint, BoxExit>();
        readonly Dictionary<uint, Card[]> unsentStartingOffers = new Dictionary<uint, Card[]>();
        SavedCards savedCards;
        /// <summary>
        /// The two non-legendary weights split the remaining share two to one, about 63.89 and
        /// 31.94.
        /// </summary>
        readonly CardDealer dealer = new CardDealer(new System.Random(), (100.0 - LegendaryWeight) * 2.0 / 3.0, (100.0 - LegendaryWeight) / 3.0, LegendaryWeight);
        UpgradeProgress progress = new UpgradeProgress();
        internal UpgradeProgress Progress { get { return progress; } }
        internal IEnumerable<KeyValuePair<ulong, PlayerUpgrades>> SavedSessions
        {
            // Yields only keys above uint.MaxValue, which cannot be netId fallbacks.
            get { foreach (KeyValuePair<ulong, PlayerUpgrades> pair in sessions) if (pair.Key > uint.MaxValue) yield return pair; }
        }
        /// <summary>
        /// Puts the saved state under its session key so State() adopts it when the player appears,
        /// and restores their earned count.
        /// </summary>
        internal void RestoreSavedPlayer(ulong id, PlayerUpgrades state, int earned)
        {
            sessions[id] = state;
            progress.RestoreEarned(id, earned);
            // A player who had earned cards may get catch-up offers without leaving the spawn box
            // again.
            if (earned > 0) startingRolls.Add(id);
        }
        readonly Dictionary<uint, SelectionRound> pendingRounds = new Dictionary<uint, SelectionRound>();
        uint lastHello;
        int epoch;
        bool serverRegistered, clientRegistered;
        bool wasConnected, sawRun;
        bool syncConfirmed;
        float nextHello;
        EscapeMenu escapeMenu;
        Card[] localOffer;
        int localEpoch;
        float scanAt;
        readonly ActiveCardsPanel activeCards = new ActiveCardsPanel();
        readonly CardScreen screen = new CardScreen();
        Harmony harmony;
        readonly Dictionary<uint, Card[]> pendingOffers = new Dictionary<uint, Card[]>();
        readonly Dictionary<PlayerController, PlayerSettings> originals = new Dictionary<PlayerController, PlayerSettings>();
        readonly Dictionary<Transform, Vector3> baseScales = new Dictionary<Transform, Vector3>();
        static readonly FieldInfo Settings = AccessTools.Field(typeof(PlayerController), "_ps");

        void Awake()
        {
            Instance = this;
            savedCards = new SavedCards(this);
            Effects = new RuntimeEffects(this);
            // Mirror needs these serializers to send UpgradePacket; the packet is a single JSON
            // string.
            Mirror.Writer<UpgradePacket>.write = (w, m) => w.WriteString(m.Json);
            Mirror.Reader<UpgradePacket>.read = r => new UpgradePacket { Json = r.ReadString() };
            harmony = new Harmony("local.gwyf.roguelikeupgrades");
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Roguelike alpha loaded. All players must install the plugin; all twelve cards enabled.");
        }

        /// <summary>
        /// Looks up state by session key first and aliases it under the netId. Otherwise it reuses
        /// or creates the netId entry and files it under the key. Both maps then point at one
        /// object, so grants through either are seen by both.
        /// </summary>
        internal PlayerUpgrades State(uint id)
        {
            ulong key = RuntimeEffects.Key(id);
            PlayerUpgrades state;
            if (sessions.TryGetValue(key, out state)) { states[id] = state; return state; }
            if (!states.TryGetValue(id, out state)) { state = new PlayerUpgrades(); states[id] = state; }
            sessions[key] = state;
            return state;
        }

        internal static UpgradePacket Packet(Wire wire) { return new UpgradePacket { Json = JsonUtility.ToJson(wire) }; }
        internal static void SendAll(Wire wire) { NetworkServer.SendToAll(Packet(wire)); }
        internal void SendOwner(uint id, Wire wire)
        {
            // Sends to the first connection whose player object has this netId; does nothing if
            // none matches.
            foreach (NetworkConnectionToClient c in NetworkServer.connections.Values)
                if (c.identity != null && c.identity.netId == id) { c.Send(Packet(wire)); return; }
        }
        internal void Log(string text) { Logger.LogInfo(text); }

        /// <summary>
        /// Answers a client's hello with every player's cards, then effect state, then "synced",
        /// then any offer still waiting for that client. The "synced" packet carries the asker's
        /// netId, and the client counts itself synced only if it matches its own player.
        /// </summary>
        void SyncAll(NetworkConnectionToClient connection)
        {
            foreach (NetworkConnectionToClient owner in NetworkServer.connections.Values)
            {
                if (owner.identity == null) continue;
                uint id = owner.identity.netId;
                PlayerUpgrades state = State(id);
                List<string> ids = new List<string>();
                foreach (Card card in Catalog.All)
                    for (int i = 0; i < state.Count(card.Id); i++) ids.Add(card.Id);
                connection.Send(Packet(new Wire { kind = "state", player = id, steamId = RuntimeEffects.Key(id).ToString(), cards = ids.ToArray() }));
            }
            Effects.Sync(connection);
            connection.Send(Packet(new Wire { kind = "synced", player = connection.identity != null ? connection.identity.netId : 0 }));
            if (connection.identity != null)
            {
                uint id = connection.identity.netId;
                SelectionRound round; Card[] offer;
                // Resends an unanswered offer after a reconnect or a late hello so the choice
                // screen can come back.
                if (pendingRounds.TryGetValue(id, out round) && pendingOffers.TryGetValue(id, out offer)) SendOffer(connection, id, offer);
            }
        }

        void LateUpdate()
        {
            screen.Tick();
            UpdateActiveCards();
            if (Effects != null) Effects.Tick();
        }

        void UpdateActiveCards()
        {
            // The active-cards panel appears only while the escape menu is open and no choice
            // screen covers it.
            if (NetworkClient.localPlayer == null || screen.Visible) { activeCards.Hide(); return; }
            if (escapeMenu == null) escapeMenu = FindAnyObjectByType<EscapeMenu>();
            // The menu's open flag is a private field read through reflection.
            bool open = escapeMenu != null && escapeMenu.isActiveAndEnabled && (bool)AccessTools.Field(typeof(EscapeMenu), "_isOpen").GetValue(escapeMenu);
            if (!open) { activeCards.Hide(); return; }
            PlayerUpgrades state;
            states.TryGetValue(NetworkClient.localPlayer.netId, out state);
            activeCards.Show(escapeMenu, state);
        }

        void Update()
        {
            // The registration flags drop back to false when a side goes inactive, so handlers are
            // registered again in the next session.
            if (NetworkServer.active && !serverRegistered) { NetworkServer.RegisterHandler<UpgradePacket>(OnServer, true); serverRegistered = true; }
            if (NetworkClient.active && !clientRegistered) { NetworkClient.RegisterHandler<UpgradePacket>(OnClient, true); clientRegistered = true; }
            if (!NetworkServer.active) serverRegistered = false;
            if (!NetworkClient.active) clientRegistered = false;
            bool connected = NetworkClient.active || NetworkServer.active;
            // Runs once on the frame the connection drops. Player settings and scales are restored
            // before the tracking maps are cleared, because restoring needs them.
            if (wasConnected && !connected)
            {
                RestorePlayers();
                Effects.Reset();
                lastHello = 0; syncConfirmed = false; nextHello = 0f;
                pendingOffers.Clear(); sessions.Clear(); states.Clear(); granted.Clear(); startingRolls.Clear(); boxExits.Clear(); unsentStartingOffers.Clear(); pendingRounds.Clear(); progress = new UpgradeProgress(); localOffer = null; screen.Hide(); activeCards.Destroy(); escapeMenu = null; screen.SetReadout(null); sawRun = false; savedCards.Reset();
            }
            wasConnected = connected;
            if (NetworkServer.active) savedCards.Load();
            if (NetworkClient.active && NetworkClient.ready && NetworkClient.localPlayer != null)
            {
                // A new local player object restarts the handshake.
                if (NetworkClient.localPlayer.netId != lastHello) { lastHello = NetworkClient.localPlayer.netId; syncConfirmed = false; nextHello = 0; }
                if (!syncConfirmed && Time.unscaledTime >= nextHello)
                {
                    // Hello repeats every two seconds until a matching "synced" reply arrives.
                    nextHello = Time.unscaledTime + 2f;
                    NetworkClient.Send(Packet(new Wire { kind = "hello" }));
                }
            }
            GameManager manager = FindAnyObjectByType<GameManager>();
            if (NetworkServer.active && manager != null)
            {
                // A round end is seen as Active followed by Waiting; sawRun makes BeginRound fire
                // once per return to waiting.
                if (manager.state == GameState.Active) sawRun = true;
                if (sawRun && manager.state == GameState.Waiting)
                {
                    sawRun = false;
                    BeginRound();
                }
            }
            if (NetworkServer.active && manager != null && manager.state == GameState.Waiting) CheckBoxExits();
            if (Time.unscaledTime >= scanAt)
            {
                scanAt = Time.unscaledTime + 0.5f;
                ApplyPlayers();
                UpdateReadout();
                if (NetworkServer.active)
                {
                    List<uint> ended = new List<uint>();
                    // Players whose object is no longer spawned lose their round, offer, grants
                    // and netId state. Their sessions entry stays, so a rejoin can find it.
                    foreach (uint id in granted.Keys) if (!NetworkServer.spawned.ContainsKey(id)) ended.Add(id);
                    foreach (uint id in ended) { pendingRounds.Remove(id); pendingOffers.Remove(id); granted.Remove(id); states.Remove(id); }
                    CheckPendingUpgrades();
                }
            }
        }

        /// <summary>
        /// Normally asks the dealer for three cards. A test setting of exactly three
        /// comma-separated ids forces those cards instead, but a unique card the player already
        /// holds becomes a random non-unique card of the same rarity.
        /// </summary>
        Card[] DealOffer(uint id)
        {
            PlayerUpgrades state = State(id);
            string test = Effects.TestOffers.Value;
            if (!string.IsNullOrWhiteSpace(test))
            {
                string[] ids = test.Split(',');
                if (ids.Length == 3)
                {
                    try
                    {
                        Card[] offered = new Card[3];
                        for (int i = 0; i < 3; i++)
                        {
                            Card testCard = Catalog.Get(ids[i].Trim());
                            if (testCard.Unique && state.Has(testCard.Id))
                            {
                                var replacements = new List<Card>();
                                foreach (Card card in Catalog.All)
                                    if (!card.Unique && card.Rarity == testCard.Rarity) replacements.Add(card);
                                // With no candidates, Range(0, 0) gives 0 and the index throws
                                // ArgumentOutOfRangeException, a subclass that the catch below
                                // takes. The deal then falls back to the dealer.
                                testCard = replacements[UnityEngine.Random.Range(0, replacements.Count)];
                            }
                            offered[i] = testCard;
                        }
                        return offered;
                    }
                    catch (ArgumentException error) { Logger.LogWarning("Invalid test offer: " + error.Message); }
                }
            }
            return dealer.Deal(state);
        }

        /// <summary>
        /// Reads the epoch from pendingRounds, so the round must be stored before this is called.
        /// The offer must hold at least three cards.
        /// </summary>
        void SendOffer(NetworkConnectionToClient c, uint id, Card[] offer)
        {
            c.Send(Packet(new Wire { kind = "offer", epoch = pendingRounds[id].Epoch, player = id, cards = new[] { offer[0].Id, offer[1].Id, offer[2].Id } }));
            Logger.LogInfo("Upgrade offer sent to player " + id + " (round " + epoch + ").");
        }

        /// <summary>
        /// Moves progress to the next run and saves before offering, so Missing() already counts
        /// this round's choice.
        /// </summary>
        void BeginRound()
        {
            progress.NextRun();
            savedCards.Save();
            CheckPendingUpgrades();
        }

        void CheckPendingUpgrades()
        {
            var manager = Extensions.NetworkSingleton<GameManager>.Instance;
            if (!NetworkServer.active || manager == null || manager.state != GameState.Waiting) return;
            foreach (NetworkConnectionToClient c in NetworkServer.connections.Values)
            {
                // Skips connections that have no player object yet or are not ready to receive
                // messages.
                if (c.identity == null || !c.isReady) continue;
                uint id = c.identity.netId;
                ulong key = RuntimeEffects.Key(id);
                // Offers only to players already allowed catch-up who still owe choices and have
                // no open offer.
                if (startingRolls.Contains(key) && progress.Missing(key) != 0 && !pendingRounds.ContainsKey(id)) OfferPending(c);
            }
        }

        void OfferPending(NetworkConnectionToClient c)
        {
            uint id = c.identity.netId;
            Card[] offer = DealOffer(id);
            // Each offer gets a new epoch, so a late choice or reply from an older offer fails
            // validation or is ignored by the client.
            SelectionRound round = new SelectionRound(++epoch); round.Add(id, offer);
            pendingRounds[id] = round;
            pendingOffers[id] = offer;
            // Creates the grant list that OnServer clears and refills after a choice.
            if (!granted.ContainsKey(id)) granted[id] = new List<string>();
            SendOffer(c, id, offer);
            Log("Catch-up choices remaining for player " + id + ": " + progress.Missing(RuntimeEffects.Key(id)) + ".");
        }

        /// <summary>
        /// Records the region a player must leave before getting their first offer: the union of
        /// the box's non-empty colliders, grown by 0.2. With no usable collider it is a 3-unit cube
        /// around the player. A player already being watched keeps their first region.
        /// </summary>
        internal void WatchBoxExit(SpawnBoxPlayerRagdollTrigger box, PlayerController player)
        {
            if (!NetworkServer.active || player == null) return;
            if (boxExits.ContainsKey(player.netId)) return;
            Bounds bounds = new Bounds(player.transform.position, new Vector3(3f, 3f, 3f));
            bool hasBounds = false;
            foreach (Collider collider in box.GetComponentsInChildren<Collider>(true))
            {
                if (collider.bounds.size.sqrMagnitude == 0f) continue;
                if (!hasBounds) { bounds = collider.bounds; hasBounds = true; }
                else bounds.Encapsulate(collider.bounds);
            }
            bounds.Expand(0.2f);
            boxExits[player.netId] = new BoxExit { Player = player, Bounds = bounds };
        }

        /// <summary>
        /// For each watched player, waits until they are unlocked, alive, outside the region and on
        /// a ready connection. It then allows catch-up and offers cards if any are owed. Entries
        /// for destroyed players are dropped; the rest stay until they leave.
        /// </summary>
        void CheckBoxExits()
        {
            List<uint> finished = new List<uint>();
            foreach (KeyValuePair<uint, BoxExit> pair in boxExits)
            {
                PlayerController player = pair.Value.Player;
                if (player == null) { finished.Add(pair.Key); continue; }
                if (player.IsLocked || player.State != PlayerController.PlayerState.Alive || pair.Value.Bounds.Contains(player.transform.position)) continue;
                NetworkConnectionToClient connection = player.connectionToClient;
                if (connection == null || connection.identity == null || !connection.isReady) continue;
                PlayerProfile profile = player.GetComponent<PlayerProfile>();
                // The key is the profile's steamId when set, otherwise the netId.
                ulong rejoinKey = profile != null && profile.steamId != 0 ? profile.steamId : player.netId;
                startingRolls.Add(rejoinKey);
                if (!pendingRounds.ContainsKey(connection.identity.netId) && progress.Missing(rejoinKey) > 0) OfferPending(connection);
                finished.Add(pair.Key);
            }
            foreach (uint id in finished) boxExits.Remove(id);
        }

        /// <summary>
        /// Handles client packets on the host. "hello" triggers a full sync; "choose" is accepted
        /// only when the sender has an open round and SelectionRound.Choose approves the player,
        /// epoch and index. Any parsing or handling exception is logged and the packet dropped.
        /// </summary>
        void OnServer(NetworkConnectionToClient c, UpgradePacket packet)
        {
            try
            {
                Wire w = JsonUtility.FromJson<Wire>(packet.Json);
                if (w != null && w.kind == "hello") { SyncAll(c); return; }
                if (w == null || w.kind != "choose" || c.identity == null) return;
                uint id = c.identity.netId;
                SelectionRound pending;
                if (!pendingRounds.TryGetValue(id, out pending) || !pending.Choose(id, w.player, w.epoch, w.index, State(id))) return;
                // Closing the round before anything else means a repeated choose for the same
                // offer finds no round and is ignored.
                pendingRounds.Remove(id);
                pendingOffers.Remove(id);
                progress.Earn(RuntimeEffects.Key(id));
                savedCards.Save();
                // Rebuilds the grant list from the updated state rather than appending, so it
                // always mirrors current counts.
                granted[id].Clear();
                foreach (Card card in Catalog.All)
                    for (int i = 0; i < State(id).Count(card.Id); i++) granted[id].Add(card.Id);
                Logger.LogInfo("Player " + id + " accepted upgrades: " + string.Join(", ", granted[id].ToArray()) + "; size=" + State(id).Scale.ToString("P0") + "; speed=" + State(id).SpeedMultiplier.ToString("F2") + "x; payout=" + State(id).PayoutMultiplier(true).ToString("F2") + "x.");
                NetworkServer.SendToAll(Packet(new Wire { kind = "state", epoch = epoch, player = id, steamId = RuntimeEffects.Key(id).ToString(), cards = granted[id].ToArray() }));
                // Chains the next catch-up offer right away while choices are still owed;
                // otherwise tells the client it is done.
                if (progress.Missing(RuntimeEffects.Key(id)) > 0) OfferPending(c);
                else c.Send(Packet(new Wire { kind = "complete", epoch = w.epoch, player = id }));
            }
            catch (Exception error) { Logger.LogWarning("Invalid upgrade packet: " + error.Message); }
        }

        /// <summary>
        /// Handles host packets on a client, giving RuntimeEffects the first chance at each one.
        /// </summary>
        void OnClient(UpgradePacket packet)
        {
            try
            {
                Wire w = JsonUtility.FromJson<Wire>(packet.Json);
                if (w == null) return;
                bool synced = w.kind == "synced";
                if (synced) { syncConfirmed = NetworkClient.localPlayer != null && w.player == NetworkClient.localPlayer.netId; return; }
                if (Effects.Handle(w)) return;
                if (w.kind == "offer")
                {
                    // Ignores a repeat of the offer already on screen, such as the resend after a
                    // hello.
                    if (w.epoch == localEpoch && localOffer != null && screen.Visible) return;
                    localEpoch = w.epoch;
                    localOffer = new Card[] { Catalog.Get(w.cards[0]), Catalog.Get(w.cards[1]), Catalog.Get(w.cards[2]) };
                    screen.Show(localOffer, Select);
                }
                else if (w.kind == "locked" && w.epoch == localEpoch) { localOffer = null; screen.Waiting(); }
                else if (w.kind == "complete" && w.epoch == localEpoch) { localOffer = null; screen.Hide(); }
                else if (w.kind == "state" && !NetworkServer.active)
                {
                    PlayerUpgrades state = new PlayerUpgrades();
                    foreach (string id in w.cards) state.Grant(id);
                    states[w.player] = state;
                    ulong parsedKey;
                    // Uses the broadcast steamId when it parses to a non-zero value, else falls
                    // back to the netId-based key.
                    ulong key = ulong.TryParse(w.steamId, out parsedKey) && parsedKey != 0 ? parsedKey : RuntimeEffects.Key(w.player);
                    sessions[key] = state;
                    Log("Received active cards for player " + w.player + ": " + w.cards.Length + ".");
                }
            }
            catch (Exception error) { Logger.LogWarning("Invalid host upgrade packet: " + error.Message); }
        }

        /// <summary>
        /// Callback from the choice screen; sends the index with the epoch of the offer shown.
        /// </summary>
        void Select(int index)
        {
            if (NetworkClient.localPlayer != null)
                NetworkClient.Send(Packet(new Wire { kind = "choose", epoch = localEpoch, player = NetworkClient.localPlayer.netId, index = index }));
        }

        /// <summary>
        /// Builds the local player's stat line, hidden until they hold at least one card. Size is
        /// measured from the transform against the recorded base, so a base of 1 and a current 1.25
        /// shows "125%". A payout multiplier of 1.35 shows "+35%".
        /// </summary>
        void UpdateReadout()
        {
            if (NetworkClient.localPlayer == null) { screen.SetReadout(null); return; }
            uint id = NetworkClient.localPlayer.netId;
            PlayerUpgrades state;
            if (!states.TryGetValue(id, out state)) { screen.SetReadout(null); return; }
            bool any = false;
            foreach (Card card in Catalog.All) if (state.Has(card.Id)) { any = true; break; }
            if (!any) { screen.SetReadout(null); return; }
            string scale;
            PlayerController player = NetworkClient.localPlayer.GetComponent<PlayerController>();
            Vector3 original;
            if (player != null && baseScales.TryGetValue(player.transform, out original) && Math.Abs(original.x) > 0.0001f)
            {
                float measured = player.transform.localScale.x / original.x;
                scale = measured.ToString("P0");
            }
            else scale = "...";
            screen.SetReadout("Size " + scale + "  |  Speed " + state.SpeedMultiplier.ToString("F2") + "x\nPayout +" + ((state.PayoutMultiplier(true) - 1.0) * 100.0).ToString("F0") + "%  |  Luck Base" + (state.Has("TaxTheRich") ? "\nCredit " + MoneyFormatter.FormatWithDollar(Effects.Credit(id), false) : "") + (string.IsNullOrEmpty(Effects.NoticeText) ? "" : "\n" + Effects.NoticeText));
        }

        /// <summary>
        /// Applies speed and size to every player holding a card. The first time, it stores the
        /// original settings and installs a clone, so edits stay off the shared asset. Speeds are
        /// always scaled from the stored original, so repeated runs do not compound: maxSpeed 6 at
        /// 1.25x stays 7.5.
        /// </summary>
        void ApplyPlayers()
        {
            foreach (PlayerController player in FindObjectsByType<PlayerController>(FindObjectsSortMode.None))
            {
                PlayerUpgrades state = State(player.netId);
                bool any = false;
                foreach (Card card in Catalog.All) if (state.Has(card.Id)) { any = true; break; }
                if (!any) continue;
                PlayerSettings orig;
                if (!originals.TryGetValue(player, out orig))
                {
                    orig = (PlayerSettings)Settings.GetValue(player);
                    // Players whose settings are not set yet are tried again on the next scan.
                    if (orig == null) continue;
                    originals[player] = orig;
                    Settings.SetValue(player, UnityEngine.Object.Instantiate(orig));
                }
                PlayerSettings current = (PlayerSettings)Settings.GetValue(player);
                current.maxSpeed = orig.maxSpeed * (float)state.SpeedMultiplier;
                current.sprintMaxSpeed = orig.sprintMaxSpeed * (float)state.SpeedMultiplier;
                Vector3 scale;
                if (!baseScales.TryGetValue(player.transform, out scale))
                {
                    scale = player.transform.localScale;
                    baseScales[player.transform] = scale;
                }
                // Scale is likewise taken from the first recorded base, not the current value.
                player.transform.localScale = scale * (float)state.Scale;
            }
        }

        /// <summary>
        /// Puts back each stored settings object and base scale, then forgets them. Called on
        /// disconnect and on destroy.
        /// </summary>
        void RestorePlayers()
        {
            foreach (KeyValuePair<PlayerController, PlayerSettings> pair in originals)
            {
                UnityEngine.Object applied = Settings.GetValue(pair.Key) as UnityEngine.Object;
                if (pair.Key != null) Settings.SetValue(pair.Key, pair.Value);
                // Destroys the clone installed by ApplyPlayers once the original is back, and the
                // clone of a player who has since left.
                if (applied != null && applied != pair.Value) UnityEngine.Object.Destroy(applied);
            }
            // Skips transforms already destroyed.
            foreach (KeyValuePair<Transform, Vector3> pair in baseScales)
                if (pair.Key != null) pair.Key.localScale = pair.Value;
            originals.Clear(); baseScales.Clear();
        }

        internal bool Choosing { get { return screen.Visible; } }
        /// <summary>
        /// False while any ready player still owes choices or any offer is open.
        /// </summary>
        internal bool CanStart
        {
            get
            {
                foreach (NetworkConnectionToClient c in NetworkServer.connections.Values)
                    if (c.identity != null && c.isReady && progress.Missing(RuntimeEffects.Key(c.identity.netId)) > 0) return false;
                return pendingRounds.Count == 0;
            }
        }

        /// <summary>
        /// Tears down effects, UI and artwork, restores player settings, and removes patches and
        /// handlers so nothing refers to the destroyed plugin.
        /// </summary>
        void OnDestroy()
        {
            if (Effects != null) Effects.Reset();
            activeCards.Destroy();
            screen.Destroy();
            CardArtwork.Release();
            RestorePlayers();
            if (harmony != null) harmony.UnpatchAll(harmony.Id);
            if (serverRegistered) NetworkServer.UnregisterHandler<UpgradePacket>();
            if (clientRegistered) NetworkClient.UnregisterHandler<UpgradePacket>();
            Instance = null;
        }

        /// <summary>
        /// A watched player and the region they must leave before their first offer.
        /// </summary>
        sealed class BoxExit
        {
            public PlayerController Player;
            public Bounds Bounds;
        }
    }
}
