using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Mirror;
using RoguelikeUpgrades;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class CardFlowTests
{
    [Fact]
    public void J2_HelloIsAnsweredWithCardsCreditSyncedThenTheOpenOffer()
    {
        using Host host = new Host("SteadyPace,HouseMargin,Overdrive");
        GameObject me = host.Join();
        host.Click(0);
        GameObject other = host.Join();
        // Clears what this connection got on joining, so the assertions below see only the answer
        // to the hello.
        Host.Connection(other).sent.Clear();
        Host.HandIn(other, new Wire { kind = "hello" });
        host.Frames();
        Wire[] answer = Host.Sent(other);
        // The answer holds one state per player (two here), then credit, synced and the open
        // offer, in that order.
        Assert.Equal(new[] { "state", "state", "credit", "synced", "offer" }, answer.Select(w => w.kind));
        // Only the first player clicked, taking card 0 of the testing list, SteadyPace, so that
        // player's state lists just that card.
        Assert.Equal(new[] { "SteadyPace" }, answer.Single(w => w.kind == "state" && w.player == Host.Id(me)).cards);
        // answer[3] is the synced message, and it names the player that said hello.
        Assert.Equal(Host.Id(other), answer[3].player);
    }

    [Fact]
    public void J2_JoiningClientSaysHelloEveryTwoSecondsUntilSyncedAndRebuildsOthersCards()
    {
        using Host host = new Host(start: false);
        // Client-only mode with no server, so NetworkClient.Send keeps each hello in
        // NetworkClient.sent rather than posting it.
        NetworkClient.StartClient();
        NetworkIdentity local = Host.Add<PlayerController>("Local").GetComponent<NetworkIdentity>();
        local.netId = 7; local.isLocalPlayer = true;
        NetworkClient.localPlayer = local; NetworkClient.ready = true;
        host.Frames(1);
        Assert.Single(NetworkClient.sent);
        // At 1 s one hello has gone out; at 2.5 s there is a second, matching a repeat every two
        // seconds.
        host.Frames(1.5f);
        Assert.Equal(2, NetworkClient.sent.Count);
        NetworkClient.HandIn(Plugin.Packet(new Wire { kind = "state", player = 3, steamId = "76561198000000099", cards = new[] { "Overdrive", "Overdrive" } }));
        NetworkClient.HandIn(Plugin.Packet(new Wire { kind = "synced", player = 7 }));
        // Once synced arrives for player 7, the local netId, five more seconds bring no further
        // hello.
        host.Frames(5);
        Assert.Equal(2, NetworkClient.sent.Count);
        // The state message lists Overdrive twice, and the rebuilt state counts it as two.
        Assert.Equal(2, Plugin.Instance.State(3).Count("Overdrive"));
        Assert.Contains("Received active cards for player 3: 2.", host.Log.ToString());
    }

    [Fact]
    public void J3_StartingRollWaitsUntilTheWokenPlayerIsOutOfTheBox()
    {
        using Host host = new Host();
        GameObject player = host.Join(started: false);
        PlayerController controller = player.GetComponent<PlayerController>();
        controller.IsLocked = true;
        SpawnBoxPlayerRagdollTrigger box = Host.Add<SpawnBoxPlayerRagdollTrigger>("Box");
        box.gameObject.AddComponent<Collider>().size = new Vector3(2, 3, 2);
        box.assignedPlayer = controller;
        // Waking alone deals nothing while the player is locked and inside the box's 2×3×2
        // collider.
        box.WakePlayerUp();
        host.Frames();
        Assert.Empty(Host.Cards());
        controller.IsLocked = true;
        player.transform.position = new Vector3(4, 0, 0);
        // Out of the box but still locked, so still no cards.
        host.Frames();
        Assert.Empty(Host.Cards());
        controller.IsLocked = false;
        host.Frames();
        // Only once the player is both unlocked and out of the box are the three cards dealt.
        Assert.Equal(3, Host.Cards().Length);
    }

    [Fact]
    public void J4_ClickingACardGrantsItTellsEveryoneAndClosesTheScreen()
    {
        using Host host = new Host("TaxTheRich,SteadyPace,Overdrive");
        GameObject me = host.Join();
        GameObject other = host.Join(started: false);
        Assert.Equal("CHOOSE YOUR UPGRADE", Resources.FindObjectsOfTypeAll<TMP_Text>().Single(t => t.name == "Heading").text);
        Button[] cards = Host.Cards();
        Assert.Contains("Tax the Rich", cards[0].GetComponentInChildren<TMP_Text>().text);
        Sprite background = cards[0].GetComponent<Image>().sprite;
        // The card background is a 64×96 texture, and all three buttons share the same sprite.
        Assert.Equal((64, 96), (background.texture.width, background.texture.height));
        Assert.All(cards, c => Assert.Same(background, c.GetComponent<Image>().sprite));
        Sprite[] icons = cards.Select(c => c.GetComponentsInChildren<Image>().Single(i => i.name == "Icon").sprite).ToArray();
        // Icons are loaded by resource name, one 32×32 texture per card id.
        Assert.Equal(new[] { "Roguelike_Icons.TaxTheRich.png", "Roguelike_Icons.SteadyPace.png", "Roguelike_Icons.Overdrive.png" }, icons.Select(i => i.texture.name));
        Assert.Equal((32, 32), (icons[0].texture.width, icons[0].texture.height));
        host.Click(2);
        Assert.True(Host.State(me).Has("Overdrive"));
        Assert.Contains("accepted upgrades: Overdrive", host.Log.ToString());
        // The other player learns the new card through a state message carrying the chooser's
        // cards.
        Assert.Equal(new[] { "Overdrive" }, Host.Sent(other, "state").Single().cards);
        Assert.Empty(Host.Cards());

        // Destroying the loader object must also destroy the sprites and textures it made. Unity's
        // == null is true for destroyed objects, so these checks pass only once both are gone.
        Object.Destroy(host.Loader);
        Assert.True(background == null && background.texture == null);
        Assert.All(icons, i => Assert.True(i == null && i.texture == null));
    }

    [Fact]
    public void J4_AUniqueCardAlreadyHeldIsRefusedAndTheOfferStaysOpen()
    {
        using Host host = new Host("TaxTheRich,SteadyPace,Overdrive");
        host.Join(started: false);
        GameObject other = host.Join();
        // Granting TaxTheRich directly makes card 0, also TaxTheRich, a duplicate of a unique card
        // already held.
        Host.State(other).Grant("TaxTheRich");
        host.Choose(other, 0);
        Assert.Empty(Host.Sent(other, "state"));
        // After the refusal nothing was sent and CanStart stays false, because the choice is still
        // owed.
        Assert.False(Plugin.Instance.CanStart);
        host.Choose(other, 1);
        // The accepted SteadyPace is added after the granted card, and a single complete follows.
        Assert.Equal(new[] { "TaxTheRich", "SteadyPace" }, Host.Sent(other, "state").Single().cards);
        Assert.Single(Host.Sent(other, "complete"));
    }

    [Fact]
    public void J5_EachNewRunOwesAnotherChoiceAndDealsItAtOnce()
    {
        using Host host = new Host();
        host.Join();
        host.Click(0);
        // Going to Waiting right after the first choice deals nothing new.
        host.Manager.state = GameState.Waiting;
        host.Frames();
        Assert.Empty(Host.Cards());
        host.Manager.state = GameState.Active;
        host.Frames();
        // A full Active to Waiting cycle counts as a new run: Progress.Available rises to 2 and
        // three cards are dealt at once.
        host.Manager.state = GameState.Waiting;
        host.Frames();
        Assert.Equal(2, Plugin.Instance.Progress.Available);
        Assert.Equal(3, Host.Cards().Length);
    }

    [Fact]
    public void J6_TheDayWaitsForOwedChoices()
    {
        using Host host = new Host();
        host.Join();
        // StartDay leaves the state at Waiting while a choice is owed; after the click it goes
        // Active.
        host.Manager.StartDay();
        Assert.Equal(GameState.Waiting, host.Manager.state);
        host.Click(1);
        host.Manager.StartDay();
        Assert.Equal(GameState.Active, host.Manager.state);
    }

    [Fact]
    public void J7_TestingOfferCardsDealsTheListedCardsAndSwapsAHeldUniqueOne()
    {
        using Host host = new Host("TaxTheRich,DeepPockets,Overdrive");
        host.Join(started: false);
        GameObject other = host.Join();
        Assert.Equal(new[] { "TaxTheRich", "DeepPockets", "Overdrive" }, Host.Sent(other, "offer").Single().cards);
        host.Choose(other, 0);
        host.Manager.state = GameState.Active;
        host.Frames();
        host.Manager.state = GameState.Waiting;
        host.Frames();
        // TaxTheRich is now held and unique, so slot 0 is filled with SteadyPace or HouseMargin,
        // while the other two testing cards keep their places.
        string[] next = Host.Sent(other, "offer").Last().cards;
        Assert.Contains(next[0], new[] { "SteadyPace", "HouseMargin" });
        Assert.Equal(new[] { "DeepPockets", "Overdrive" }, next.Skip(1));
    }

    [Fact]
    public void J7_ABadTestingIdIsLoggedAndTheDealerDeals()
    {
        using Host host = new Host("TaxTheRich,NoSuchCard,Overdrive");
        host.Join(started: false);
        GameObject other = host.Join();
        // The warning carries the plugin name, in the stub logger's format.
        Assert.Contains("[Warning:Rogue Gambling] Invalid test offer: Unknown card: NoSuchCard", host.Log.ToString());
        // Instead of the bad list, the offer is three cards that all exist in the Catalog.
        Assert.Equal(3, Host.Sent(other, "offer").Single().cards.Count(id => Catalog.Get(id) != null));
    }

    /// <summary>
    /// Save files are named by the uppercase hex SHA-256 of the save name's UTF-8 bytes, under
    /// RogueGambling-saves in the config folder.
    /// </summary>
    internal static string SavePath(Host host, string save)
    {
        string key = System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(save)));
        return Path.Combine(host.ConfigPath, "RogueGambling-saves", key + ".json");
    }

    [Fact]
    public void J8_CardsAreSavedPerSlotAndRestoredWhenTheSaveIsHostedAgain()
    {
        using Host host = new Host("SteadyPace,HouseMargin,Overdrive");
        host.Join(76561198000000042UL);
        host.Click(1);
        Assert.Contains("\"HouseMargin\"", File.ReadAllText(SavePath(host, "Save A")));
        // Shutdown clears connections, spawned maps, handlers and queued messages; the frame after
        // it lets the plugin see the session end.
        NetworkServer.Shutdown();
        host.Frames();
        host.Players.Clear();
        NetworkServer.StartHost();
        host.Frames();
        // The same Steam id rejoins under the same save name, Save A.
        GameObject back = host.Join(76561198000000042UL, started: false);
        host.Frames();
        Assert.True(Host.State(back).Has("HouseMargin"));
        Assert.Contains("Restored Rogue Gambling cards for save Save A (1 players).", host.Log.ToString());
        // The restored HouseMargin is back, and CanStart is already true without any click.
        Assert.True(Plugin.Instance.CanStart);
    }

    [Fact]
    public void J21_LeavingPutsPlayersBackAndForgetsTheSession()
    {
        using Host host = new Host("Downsizing,SteadyPace,Overdrive");
        GameObject player = host.Join();
        PlayerSettings original = player.GetComponent<PlayerController>()._ps;
        host.Click(0);
        // Downsizing shrinks the player to a scale of 0.9.
        Assert.Equal(0.9f, player.transform.localScale.x, 3);
        NetworkServer.Shutdown();
        host.Frames();
        Assert.Equal(1f, player.transform.localScale.x);
        // After shutdown the scale is back to 1, and the same PlayerSettings object is back in
        // _ps.
        Assert.Same(original, player.GetComponent<PlayerController>()._ps);
        // A different save name, so nothing from Save A may carry over.
        host.Manager.GetComponent<SaveManager>().CurrentSaveName = "Save B";
        host.Players.Clear();
        NetworkServer.StartHost();
        host.Frames();
        GameObject again = host.Join(76561198000000001UL);
        Assert.False(Host.State(again).Has("Downsizing"));
        // The new session starts fresh: one choice owed and three cards dealt.
        Assert.Equal(1, Plugin.Instance.Progress.Available);
        Assert.Equal(3, Host.Cards().Length);
    }
}
