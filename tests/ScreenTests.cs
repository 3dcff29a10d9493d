/*
 * Checks what players see and can do on screen: speed and size changes, the stats readout, the
 * escape menu card list, hidden hints and popups, and the input lock while cards are offered. Most
 * tests pick cards through the Host, run frames, then read Unity components found by name. Many
 * also shut the server down to check that everything the cards changed is put back.
 */
using System.Linq;
using Mirror;
using RoguelikeUpgrades;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ScreenTests
{
    /// <summary>
    /// Returns the active stats readout, or null while none is shown.
    /// </summary>
    static TMP_Text Readout() { return Resources.FindObjectsOfTypeAll<TMP_Text>().SingleOrDefault(t => t.name == "UpgradeStats" && t.isActiveAndEnabled); }

    [Fact]
    public void J9_CardsChangeSpeedAndSizeFromEachPlayersOwnValues()
    {
        using Host host = new Host("SteadyPace,AdrenalineRush,Downsizing");
        GameObject me = host.Join();
        GameObject other = host.Join();
        // Index 1 gives the host AdrenalineRush; index 2 gives the other player Downsizing.
        host.Click(1);
        host.Choose(other, 2);
        host.Frames(2);
        PlayerSettings mine = me.GetComponent<PlayerController>()._ps, theirs = other.GetComponent<PlayerController>()._ps;
        // The host's player gets its own settings at 1.25x speed, 5 and 10, while the shared asset
        // keeps 4.
        Assert.Equal(5f, mine.maxSpeed, 3);
        Assert.Equal(10f, mine.sprintMaxSpeed, 3);
        Assert.Equal(4f, theirs.maxSpeed);
        Assert.Equal(4f, host.Settings.maxSpeed);
        Assert.Equal(0.9f, other.transform.localScale.x, 3);
        Assert.Equal(1f, me.transform.localScale.x);
        NetworkServer.Shutdown();
        host.Frames();
        // Shutdown gives back the shared settings and restores full size.
        Assert.Same(host.Settings, me.GetComponent<PlayerController>()._ps);
        Assert.Equal(1f, other.transform.localScale.x);
    }

    [Fact]
    public void J10_ReadoutShowsSizeSpeedPayoutCreditAndTheLatestNotice()
    {
        using Host host = new Host("Downsizing,TaxTheRich,SteadyPace");
        GameObject me = host.Join();
        Assert.Null(Readout());
        // Downsizing first, TaxTheRich in the next run; the readout then shows size, speed, payout
        // and credit lines with the notice last.
        host.Click(0);
        host.NextRun();
        host.Click(1);
        Plugin.Instance.Effects.Tell(Host.Id(me), "Big win nearby.");
        host.Frames();
        Assert.Equal("Size 90 %  |  Speed 1.00x\nPayout +10%  |  Luck Base\nCredit $0\nBig win nearby.", Readout().text);
        // After four more seconds the notice is gone.
        host.Frames(4);
        Assert.DoesNotContain("Big win", Readout().text);
    }

    [Fact]
    public void ReadoutShowsDotsUntilAScaleBaselineExists()
    {
        using Host host = new Host("Downsizing,TaxTheRich,SteadyPace");
        GameObject me = host.Join();
        // Clearing the settings removes the scale baseline, so size reads as dots.
        me.GetComponent<PlayerController>()._ps = null;
        host.Click(0);
        Assert.StartsWith("Size ...  |", Readout().text);
    }

    [Fact]
    public void J11_EscapeMenuListsActiveCardsWithStacksAndDescriptions()
    {
        using Host host = new Host("SteadyPace,Overdrive,TaxTheRich");
        host.Join();
        host.Click(0);
        host.NextRun();
        host.Click(0);
        EscapeMenu menu = Host.Add<EscapeMenu>("EscapeMenu");
        host.Frames();
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<CardHover>(), h => h.isActiveAndEnabled);
        menu.Open();
        host.Frames();
        CardHover card = Resources.FindObjectsOfTypeAll<CardHover>().Single(h => h.isActiveAndEnabled);
        // SteadyPace chosen twice shows as one card marked x2.
        Assert.Equal("x2", card.GetComponentsInChildren<TMP_Text>().Single(t => t.name == "Stacks").text);
        Assert.Equal("Roguelike_Icons.SteadyPace.png", card.GetComponentsInChildren<Image>().Single(i => i.name == "Icon").sprite.texture.name);
        card.OnPointerEnter(null);
        TMP_Text description = Resources.FindObjectsOfTypeAll<TMP_Text>().Single(t => t.name == "Description");
        // Hovering shows the bold name above the catalog description.
        Assert.Equal("<b>Steady Pace</b>\n" + Catalog.Get("SteadyPace").Description, description.text);
        menu.Close();
        host.Frames();
        Assert.False(card.isActiveAndEnabled);
    }

    [Fact]
    public void PanelRebuildsOnlyWhenACountChanges()
    {
        using Host host = new Host(start: false);
        EscapeMenu menu = Host.Add<EscapeMenu>("EscapeMenu");
        ActiveCardsPanel panel = new ActiveCardsPanel();
        // A null state shows the placeholder, and an empty state leaves it alone.
        panel.Show(menu, null);
        TMP_Text empty = Resources.FindObjectsOfTypeAll<TMP_Text>().Single(t => t.name == "NoCards");
        Assert.Equal("No active upgrades yet.", empty.text);
        PlayerUpgrades state = new PlayerUpgrades();
        panel.Show(menu, state);
        Assert.False(empty == null);
        state.Grant("Overdrive");
        panel.Show(menu, state);
        // A new card changes a count, so the panel is rebuilt with one card.
        Assert.True(empty == null);
        Assert.Single(Resources.FindObjectsOfTypeAll<CardHover>());
    }

    static TMP_Text[] Hints(params GameBase[] games)
    {
        // Gathers every hint text of the machines, including the HiLo dice text and the three
        // Minesweeper texts.
        return games.SelectMany(g => g.casinoHelperTexts).Concat(games.OfType<HiLoGame>().Select(h => h.hiLoSlider.dicePercentageText))
            .Concat(games.OfType<Minesweeper>().SelectMany(m => new[] { m.multiplierText, m.minesCountText, m.potentialWinningText })).ToArray();
    }

    [Fact]
    public void J18_BlindMansBluffHidesHintsFromItsHolderUntilTheCardIsGone()
    {
        using Host host = new Host("BlindMansBluff,SteadyPace,Overdrive");
        GameObject me = host.Join();
        GameObject other = host.Join();
        TMP_Text[] hints = Hints(Host.Machine<HiLoGame>(1, 10), Host.Machine<Minesweeper>(1, 10), Host.Machine<Slots>(1, 10));
        // One hint is turned off first to check that shutdown restores each text's own earlier
        // state.
        hints[0].enabled = false;
        host.Choose(other, 0);
        host.Frames();
        // Another player's card changes nothing on the host's screen.
        Assert.Equal(hints.Length - 1, hints.Count(t => t.enabled));
        host.Click(0);
        host.Frames();
        Assert.Equal(7, hints.Length);
        Assert.All(hints, t => Assert.False(t.enabled));
        NetworkServer.Shutdown();
        host.Frames();
        // After shutdown the pre-disabled hint stays off and the rest come back.
        Assert.False(hints[0].enabled);
        Assert.All(hints.Skip(1), t => Assert.True(t.enabled));
    }

    [Fact]
    public void J19_OverdriveHidesMoneyPopupsAndContributions()
    {
        using Host host = new Host("Overdrive,SteadyPace,HouseMargin");
        host.Join();
        MoneyDisplayAndFeedbacks popups = Host.Add<MoneyDisplayAndFeedbacks>("MoneyDisplay");
        GameUI ui = Host.Add<GameUI>("GameUI");
        host.Frames();
        host.Money.balance = 900;
        host.Frames();
        // Before the card a balance change makes one popup; after Overdrive the next change adds
        // none and contributions are hidden.
        Assert.Equal(1, popups.transform.childCount);
        host.Click(0);
        host.Money.balance = 800;
        host.Frames();
        Assert.Equal(1, popups.transform.childCount);
        Assert.False(ui.contributionsHolder.activeSelf);
    }

    [Fact]
    public void J20_TheCardScreenFreesTheCursorAndBlocksClicksAndLooking()
    {
        using Host host = new Host("SteadyPace,Overdrive,HouseMargin");
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        GameObject me = host.Join();
        PlayerHead head = me.GetComponent<PlayerHead>();
        GameBase game = Host.Machine<GameBase>(1, 10);
        // Joining opens the card screen, which frees the cursor.
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
        Host.Bet(me, game, 5);
        // While cards are open the bet does not start and looking does not turn the head.
        head.OnLook(new Vector2(5, 0));
        host.Frames();
        Assert.False(game.isPlaying);
        Assert.Equal(0, head.yaw);
        host.Click(0);
        // Picking a card locks the cursor again and restores betting and looking.
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Cursor.visible);
        Host.Bet(me, game, 5);
        head.OnLook(new Vector2(5, 0));
        host.Frames();
        Assert.True(game.isPlaying);
        Assert.Equal(5, head.yaw);
    }

    [Fact]
    public void J20_BlockedMachinesShopsAndOthersPigsAreNeverTargets()
    {
        using Host host = new Host("TaxTheRich,HeavyWeaponry,PocketChange");
        GameObject me = host.Join();
        GameObject other = host.Join();
        host.Click(0);
        host.Choose(other, 2);
        host.NextRun();
        // The host holds TaxTheRich and HeavyWeaponry, and the other player holds PocketChange.
        host.Click(1);
        GameObject bag = Host.Add<DebtBag>("DebtBag").gameObject;
        NetworkClient.prefabs[20] = bag;
        bag.GetComponent<NetworkIdentity>().assetId = 20;
        Slots high = Host.Machine<Slots>(1, 10), low = Host.Machine<Slots>(1, 10);
        high.casinoLevel = 3;
        host.Manager.state = GameState.NoBets;
        host.Frames();
        DebtBag pig = NetworkServer.spawned[Host.Sent(other, "pig").Single().item].GetComponent<DebtBag>();
        PlayerInteract interact = me.GetComponent<PlayerInteract>();
        // The level 3 slots, the shops and the other player's pig cannot become targets, while
        // low-level slots can.
        foreach (IInteractable blocked in new IInteractable[] { high, Host.Add<MerchantBuyButton>("Merchant"), Host.Add<GachaMachine>("Gacha"), pig })
        {
            interact.SetTargetInteractable(blocked);
            Assert.Null(interact.target);
        }
        interact.SetTargetInteractable(low);
        Assert.Same(low, interact.target);
    }
}
