// The start: the host's part and no more. It loads the plugin as BepInEx would, runs frames as the
// engine would, and plays the game's part: a hosted save with one player who wakes in the spawn
// box, walks out, takes a card from the screen and then tries to start the day.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using Mirror;
using RoguelikeUpgrades;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// A config folder of this run's own, so an earlier run's saved cards are not restored.
Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "rogue-gambling-example-" + Guid.NewGuid().ToString("N"));
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

GameManager manager = new GameObject("GameManager", typeof(NetworkIdentity), typeof(GameManager)).GetComponent<GameManager>();
manager.state = GameState.Waiting;
new GameObject("SaveManager", typeof(SaveManager)).GetComponent<SaveManager>().CurrentSaveName = "Example save";

NetworkConnectionToClient host = NetworkServer.StartHost();
GameObject player = new GameObject("Player", typeof(NetworkIdentity), typeof(PlayerProfile), typeof(PlayerController), typeof(PlayerInteract));
player.GetComponent<PlayerProfile>().steamId = 76561198000000001UL;
player.GetComponent<PlayerProfile>().playerName = "Host";
player.GetComponent<PlayerController>().IsLocked = true;
NetworkServer.AddPlayerForConnection(host, player);

SpawnBoxPlayerRagdollTrigger box = new GameObject("SpawnBox", typeof(SpawnBoxPlayerRagdollTrigger), typeof(Collider)).GetComponent<SpawnBoxPlayerRagdollTrigger>();
box.GetComponent<Collider>().size = new Vector3(2, 3, 2);
box.assignedPlayer = player.GetComponent<PlayerController>();

Run(1);
box.WakePlayerUp();
Run(1);
player.transform.position = new Vector3(6, 0, 0);
Console.WriteLine("The player walks out of the spawn box.");
Run(1);

Button[] cards = Resources.FindObjectsOfTypeAll<Button>().Where(b => b.name.StartsWith("UpgradeCard") && b.isActiveAndEnabled).ToArray();
Console.WriteLine(Resources.FindObjectsOfTypeAll<TMP_Text>().First(t => t.name == "Heading" && t.isActiveAndEnabled).text);
foreach (Button card in cards)
    Console.WriteLine("  " + card.name + ": " + Regex.Replace(card.GetComponentInChildren<TMP_Text>().text, "<[^>]*>", "").Replace("\n", " | "));
Console.WriteLine("Clicking " + cards[0].name + ".");
cards[0].OnPointerClick(new PointerEventData());
Run(1);

manager.StartDay();
Console.WriteLine("Game state after StartDay: " + manager.state);
NetworkServer.Shutdown();
Run(1);

static void Run(float seconds)
{
    for (float t = 0; t < seconds; t += 0.1f) Engine.Frame(0.1f);
}
