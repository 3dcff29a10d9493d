/*
 * Stores each player's upgrade cards for each save so the server can restore them. Load resolves
 * the current save name and hashes it with SHA-256 to name a JSON file. It checks the whole file
 * before it restores the available count and each player's cards through the plugin, and it
 * remembers the slot so repeated calls return early. Save calls Load first, rebuilds each saved
 * session's row from catalog counts, and writes through a temporary file that replaces the old one
 * and keeps a .previous backup. Reset forgets the slot so the next Load reads the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace RoguelikeUpgrades
{
    public enum Rarity
    {
        Common = 0,
        Rare = 1,
        Legendary = 2
    }

    /// <summary>
    /// Network message that carries upgrade data as one JSON string.
    /// </summary>
    public struct UpgradePacket : NetworkMessage
    {
        public string Json;
    }

    [Serializable]
    public sealed class SavedCardPlayer
    {
        public string steamId;
        public string playerName;
        public string[] cards;
        public int earned;
    }

    [Serializable]
    public sealed class SavedCardSlot
    {
        public string saveName;
        /// <summary>
        /// Load accepts only format 1 and treats any other value as an invalid file.
        /// </summary>
        public int format = 1;
        /// <summary>
        /// Load rejects files where available is below one, and no player's earned count may exceed
        /// it.
        /// </summary>
        public int available = 1;
        public List<SavedCardPlayer> players = new List<SavedCardPlayer>();
    }

    // Cards must survive a leave or host restart. The file lives in the
    // BepInEx config folder, keyed by a hash of the save name.
    internal sealed class SavedCards
    {
        readonly Plugin plugin;
        string activeSlot;
        /// <summary>
        /// Stays null when the file could not be loaded, which makes Save write nothing.
        /// </summary>
        string path;
        SavedCardSlot data;

        internal SavedCards(Plugin plugin) { this.plugin = plugin; }

        internal bool Load()
        {
            // Only the server owns the card file; clients get false.
            if (!NetworkServer.active) return false;
            string save = null;

            // Prefer the save manager's current save, then the selected local save.
            SaveManager saveManager = UnityEngine.Object.FindAnyObjectByType<SaveManager>();
            // CurrentSaveName is read by reflection, and so is the static SelectedSaveName below.
            if (saveManager != null)
                save = (string)AccessTools.Property(typeof(SaveManager), "CurrentSaveName")
                    .GetValue(saveManager, null);
            if (string.IsNullOrEmpty(save))
                save = (string)AccessTools.Property(typeof(LocalSaveManager), "SelectedSaveName")
                    .GetValue(null, null);
            if (string.IsNullOrEmpty(save)) return false;
            // The same save returns true without reading again, so Save can call Load every time.
            if (activeSlot == save) return true;

            // activeSlot is set before the read, so a failed load is not retried until Reset or a
            // different save.
            activeSlot = save;
            string key;
            // The file name is the SHA-256 of the UTF-8 save name as 64 uppercase hex characters,
            // so any characters in the save name give a valid file name.
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                key = BitConverter.ToString(sha.ComputeHash(
                    System.Text.Encoding.UTF8.GetBytes(save))).Replace("-", "");
            path = Path.Combine(BepInEx.Paths.ConfigPath, "RogueGambling-saves",
                key + ".json");
            // A fresh slot is used when no file exists, so the first Save creates the file.
            data = new SavedCardSlot { saveName = save };
            try
            {
                if (File.Exists(path))
                {
                    SavedCardSlot loaded =
                        UnityEngine.JsonUtility.FromJson<SavedCardSlot>(File.ReadAllText(path));
                    // A saveName that does not match rejects a file that belongs to another save.
                    if (loaded == null || loaded.format != 1 || loaded.saveName != save
                        || loaded.available < 1 || loaded.players == null)
                        throw new InvalidDataException("Invalid card save");
                    foreach (SavedCardPlayer player in loaded.players)
                    {
                        ulong steamId;
                        // SteamIDs must parse as nonzero ulongs, and earned must lie between 0 and
                        // available; for example, available 3 with earned 4 rejects the whole
                        // file.
                        if (!ulong.TryParse(player.steamId, out steamId) || steamId == 0
                            || player.cards == null || player.earned < 0
                            || player.earned > loaded.available)
                            throw new InvalidDataException("Invalid player record");
                        // Malformed or old IDs fail before mutating runtime state.
                        foreach (string id in player.cards) Catalog.Get(id);
                    }
                    data = loaded;
                    // Restoring starts only after every record has passed the checks above.
                    plugin.Progress.RestoreAvailable(data.available);
                    foreach (SavedCardPlayer player in data.players)
                    {
                        var upgrades = new PlayerUpgrades();
                        foreach (string id in player.cards) upgrades.Grant(id);
                        // steamId passed TryParse above, so Parse cannot fail here.
                        plugin.RestoreSavedPlayer(ulong.Parse(player.steamId), upgrades,
                            player.earned);
                    }
                    plugin.Log("Restored Rogue Gambling cards for save " + save +
                        " (" + data.players.Count + " players).");
                }
            }
            catch (Exception e)
            {
                plugin.Log("Card save could not be loaded; preserving original: " +
                    e.Message);
                // With path cleared, Save writes nothing and the file on disk is left as it was.
                path = null;
            }
            // True means a save name was resolved, even when loading failed.
            return true;
        }

        internal void Save()
        {
            // A failed load leaves path null, so nothing is written.
            if (!Load() || path == null) return;
            try
            {
                data.available = plugin.Progress.Available;
                foreach (var pair in plugin.SavedSessions)
                {
                    // Session key zero has no SteamID and is not saved.
                    if (pair.Key == 0) continue;
                    // Rows are matched by the SteamID string, and players missing from
                    // SavedSessions keep their existing rows.
                    SavedCardPlayer row = data.players.Find(p => p.steamId == pair.Key.ToString());
                    if (row == null)
                    {
                        // New rows use the SteamID as the name until a connected profile supplies
                        // one.
                        row = new SavedCardPlayer { steamId = pair.Key.ToString(),
                            playerName = pair.Key.ToString() };
                        data.players.Add(row);
                    }
                    // Names are friendly only; cards are keyed by SteamID.
                    foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
                    {
                        if (connection.identity == null) continue;
                        var profile = connection.identity.GetComponent<PlayerProfile>();
                        if (profile != null && profile.steamId == pair.Key) row.playerName = profile.playerName;
                    }
                    var cards = new List<string>();
                    // Cards are stored as repeated ids, one entry per copy, in catalog order; two
                    // copies of a card give two identical entries.
                    foreach (Card card in Catalog.All)
                        for (int i = 0; i < pair.Value.Count(card.Id); i++) cards.Add(card.Id);
                    row.cards = cards.ToArray();
                    row.earned = plugin.Progress.Earned(pair.Key);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writing to .tmp first means a failed write leaves the existing file intact;
                // File.Replace then swaps the new file in and keeps the old one as .previous.
                string temporary = path + ".tmp";
                File.WriteAllText(temporary,
                    UnityEngine.JsonUtility.ToJson(data, true));
                if (File.Exists(path)) File.Replace(temporary, path, path + ".previous");
                else File.Move(temporary, path);
            }
            catch (Exception e)
            {
                plugin.Log("Could not save Rogue Gambling cards: " + e.Message);
            }
        }

        internal void Reset()
        {
            // Clearing activeSlot makes the next Load read the file again, even for the same save.
            activeSlot = null;
            path = null;
            data = null;
        }
    }
}
