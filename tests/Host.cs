using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Mirror;
using RoguelikeUpgrades;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Does the host part for a test: a config folder of its own, the plugin loaded as BepInEx would,
/// the game's managers, a host session with players, and frames. Disposing stops the session and
/// unloads everything.
/// </summary>
sealed class Host : IDisposable
{
    public readonly StringWriter Log = new StringWriter();
    readonly TextWriter console = Console.Out;
    public readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "rogue-tests-" + Guid.NewGuid().ToString("N"));
    public GameObject Loader;
    public GameManager Manager;
    public MoneyManager Money;
    public readonly List<GameObject> Players = new List<GameObject>();
    // One settings asset that every player shares, as the game's players do.
    public readonly PlayerSettings Settings = new PlayerSettings { maxSpeed = 4, sprintMaxSpeed = 8 };

    public Host(string offerCards = null, string settings = "", bool start = true)
    {
        Paths.ConfigPath = ConfigPath;
        Directory.CreateDirectory(ConfigPath);
        File.WriteAllText(Path.Combine(ConfigPath, "local.gwyf.roguelikeupgrades.cfg"),
            (offerCards == null ? "" : "[Testing]\nOfferCards = " + offerCards + "\n") + settings);
        Console.SetOut(Log);
        Manager = new GameObject("Managers", typeof(NetworkIdentity), typeof(GameManager), typeof(MoneyManager), typeof(GameResultsManager), typeof(OrganManager), typeof(SaveManager)).GetComponent<GameManager>();
        Money = Manager.GetComponent<MoneyManager>();
        Money.balance = 1000;
        Manager.currentQuota = 5000;
        Manager.GetComponent<SaveManager>().CurrentSaveName = "Save A";
        Load();
        if (start) { NetworkServer.StartHost(); Frames(); }
    }

    public void Load() { Loader = new GameObject("BepInEx_Manager"); Loader.AddComponent<Plugin>(); }

    /// <summary>A player: the host's own (connection 0) first, then other players' connections.</summary>
    public GameObject Join(ulong steamId = 0, bool started = true)
    {
        GameObject player = new GameObject("Player" + Players.Count, typeof(NetworkIdentity), typeof(PlayerProfile), typeof(PlayerController),
            typeof(PlayerInteract), typeof(PlayerInventory), typeof(PlayerOrgans), typeof(PlayerHead));
        player.GetComponent<PlayerProfile>().steamId = steamId == 0 ? 76561198000000001UL + (ulong)Players.Count : steamId;
        player.GetComponent<PlayerController>()._ps = Settings;
        NetworkServer.AddPlayerForConnection(Players.Count == 0 ? NetworkServer.connections[0] : NetworkServer.AddConnection(), player);
        Players.Add(player);
        if (started) WalkOut(player);
        return player;
    }

    /// <summary>Wakes the player in a spawn box and walks them out of it.</summary>
    public void WalkOut(GameObject player)
    {
        SpawnBoxPlayerRagdollTrigger box = new GameObject("SpawnBox", typeof(SpawnBoxPlayerRagdollTrigger), typeof(Collider)).GetComponent<SpawnBoxPlayerRagdollTrigger>();
        box.transform.position = player.transform.position;
        box.GetComponent<Collider>().size = new Vector3(2, 3, 2);
        box.assignedPlayer = player.GetComponent<PlayerController>();
        box.WakePlayerUp();
        player.transform.position += new Vector3(5, 0, 0);
        Frames();
    }

    public void Frames(float seconds = 0.6f) { for (float t = 0; t < seconds; t += 0.1f) Engine.Frame(0.1f); }

    public static NetworkConnectionToClient Connection(GameObject player) { return player.GetComponent<NetworkIdentity>().connectionToClient; }
    public static uint Id(GameObject player) { return player.GetComponent<NetworkIdentity>().netId; }

    /// <summary>The wires another player's client was sent, of one kind or of every kind.</summary>
    public static Wire[] Sent(GameObject player, string kind = null)
    {
        return Connection(player).sent.Cast<UpgradePacket>().Select(p => JsonUtility.FromJson<Wire>(p.Json)).Where(w => kind == null || w.kind == kind).ToArray();
    }

    public static void HandIn(GameObject player, Wire wire) { Connection(player).HandIn(Plugin.Packet(wire)); }

    /// <summary>Another player picks a card of their open offer.</summary>
    public void Choose(GameObject player, int index)
    {
        Wire offer = Sent(player, "offer").Last();
        HandIn(player, new Wire { kind = "choose", epoch = offer.epoch, player = Id(player), index = index });
        Frames();
    }

    public static PlayerUpgrades Holding(params string[] ids)
    {
        PlayerUpgrades state = new PlayerUpgrades();
        foreach (string id in ids) state.Grant(id);
        return state;
    }

    public static PlayerUpgrades State(GameObject player) { return Plugin.Instance.State(Id(player)); }

    public static Button[] Cards() { return Resources.FindObjectsOfTypeAll<Button>().Where(b => b.name.StartsWith("UpgradeCard") && b.isActiveAndEnabled).ToArray(); }

    /// <summary>The host's player clicks a card on the screen.</summary>
    public void Click(int index)
    {
        Cards()[index].OnPointerClick(new PointerEventData());
        Frames();
    }

    /// <summary>A machine with the bet limits the host part gives.</summary>
    public static T Machine<T>(BigNumber min, BigNumber max) where T : GameBase
    {
        T game = Add<T>(typeof(T).Name);
        game.minBet = min; game.maxBet = max;
        return game;
    }

    /// <summary>The player sets a bet at the machine and interacts with it.</summary>
    public static void Bet(GameObject player, GameBase game, BigNumber bet)
    {
        game.currentBet = bet;
        Interact(player, game);
    }

    public static void Interact(GameObject player, IInteractable target)
    {
        PlayerInteract interact = player.GetComponent<PlayerInteract>();
        interact.SetTargetInteractable(target);
        interact.OnInteractEvent();
    }

    /// <summary>Ends a run and starts the next, which owes every started player a choice.</summary>
    public void NextRun()
    {
        Manager.state = GameState.Active;
        Frames();
        Manager.state = GameState.Waiting;
        Frames();
    }

    public static T Add<T>(string name, Vector3 position = default) where T : Component
    {
        GameObject node = new GameObject(name, typeof(NetworkIdentity), typeof(T));
        node.transform.position = position;
        return node.GetComponent<T>();
    }

    public void Dispose()
    {
        NetworkServer.Shutdown();
        Frames(0.2f);
        foreach (Transform root in Resources.FindObjectsOfTypeAll<Transform>().Where(t => t.parent == null)) UnityEngine.Object.Destroy(root.gameObject);
        NetworkClient.prefabs.Clear();
        LocalSaveManager.SelectedSaveName = null;
        Console.SetOut(console);
        Directory.Delete(ConfigPath, true);
    }
}
