/*
 * Covers the plain rule types without a live game, except the save test, which uses a Host.
 * CardDealer is checked for weighted rarity draws and weight validation, UpgradeProgress for
 * choice counting and range checks on restore, and SelectionRound for accepting exactly one valid
 * pick. The save theory writes malformed save files and expects each one to be left byte for byte.
 */
using System;
using System.IO;
using System.Linq;
using RoguelikeUpgrades;
using Xunit;

public class RulesTests
{
    [Fact]
    public void DealerDrawsRarityByWeight()
    {
        // A weight of 1 with the others at 0 forces every card to that rarity.
        Assert.All(new CardDealer(new Random(1), 1, 0, 0).Deal(new PlayerUpgrades()), c => Assert.Equal(Rarity.Common, c.Rarity));
        Assert.All(new CardDealer(new Random(1), 0, 0, 1).Deal(new PlayerUpgrades()), c => Assert.Equal(Rarity.Legendary, c.Rarity));
        CardDealer dealer = new CardDealer(new Random(7), 3, 1, 0);
        // 1000 deals of three cards give 3000 cards; at weights 3:1 about 2250 should be common,
        // hence the 2100 to 2400 window.
        Card[] cards = Enumerable.Range(0, 1000).SelectMany(_ => dealer.Deal(new PlayerUpgrades())).ToArray();
        Assert.InRange(cards.Count(c => c.Rarity == Rarity.Common), 2100, 2400);
        Assert.DoesNotContain(cards, c => c.Rarity == Rarity.Legendary);
    }

    [Fact]
    public void DealerRedrawsAHeldUniqueCardFromTheStackableOnes()
    {
        // With only rare weight, held unique cards are drawn again, so the assertions expect only
        // DeepPockets and AdrenalineRush to come out.
        CardDealer dealer = new CardDealer(new Random(3), 0, 1, 0);
        PlayerUpgrades state = Host.Holding("Downsizing", "BlindMansBluff", "PocketChange");
        Card[] cards = Enumerable.Range(0, 50).SelectMany(_ => dealer.Deal(state)).ToArray();
        Assert.All(cards, c => Assert.Contains(c.Id, new[] { "DeepPockets", "AdrenalineRush" }));
    }

    [Theory]
    [InlineData(double.NaN, 1, 1)]
    [InlineData(-1, 1, 1)]
    [InlineData(0, 0, 0)]
    [InlineData(double.MaxValue, double.MaxValue, 0)]
    public void DealerRefusesBadWeights(double common, double rare, double legendary)
    {
        // NaN, negative and all-zero weights are rejected, as are two MaxValue weights whose sum
        // overflows to infinity.
        Assert.Throws<ArgumentException>(() => new CardDealer(new Random(), common, rare, legendary));
    }

    [Fact]
    public void ProgressCountsMissingChoicesAndRefusesRestoresOutOfRange()
    {
        UpgradeProgress progress = new UpgradeProgress();
        Assert.Equal(1, progress.Missing(5));
        Assert.True(progress.Earn(5));
        // A second Earn for the same value is refused.
        Assert.False(progress.Earn(5));
        progress.NextRun();
        Assert.Equal(1, progress.Missing(5));
        Assert.Equal(2, progress.Missing(6));
        // Out-of-range restores throw and leave the earned count at 1.
        Assert.Throws<ArgumentOutOfRangeException>(() => progress.RestoreEarned(6, 3));
        Assert.Throws<ArgumentOutOfRangeException>(() => progress.RestoreEarned(6, -1));
        Assert.Throws<ArgumentOutOfRangeException>(() => progress.RestoreAvailable(0));
        Assert.Equal(1, progress.Earned(5));
    }

    [Fact]
    public void RoundTakesOneValidChoiceFromTheOfferedPlayer()
    {
        SelectionRound round = new SelectionRound(4);
        Card[] offer = { Catalog.Get("SteadyPace"), Catalog.Get("HouseMargin"), Catalog.Get("Overdrive") };
        round.Add(1, offer);
        // Each player can be offered once per round, and an offer must have three cards.
        Assert.Throws<InvalidOperationException>(() => round.Add(1, offer));
        Assert.Throws<ArgumentException>(() => round.Add(2, offer.Take(2).ToArray()));
        PlayerUpgrades state = new PlayerUpgrades();
        // Rejected picks: a player with no offer, a third argument other than the round's 4, and
        // indexes 3 and -1.
        Assert.False(round.Choose(2, 1, 4, 0, state));
        Assert.False(round.Choose(1, 1, 3, 0, state));
        Assert.False(round.Choose(1, 1, 4, 3, state));
        Assert.False(round.Choose(1, 1, 4, -1, state));
        Assert.False(round.Complete);
        // Index 2 grants Overdrive only; the second pick is refused and the round is complete.
        Assert.True(round.Choose(1, 1, 4, 2, state));
        Assert.False(round.Choose(1, 1, 4, 1, state));
        Assert.Equal(1, state.Count("Overdrive"));
        Assert.False(state.Has("HouseMargin"));
        Assert.True(round.Complete);
    }

    const string Player = "{\"steamId\":\"76561198000000001\",\"playerName\":\"P\",\"cards\":[\"SteadyPace\"],\"earned\":1}";

    [Theory]
    [InlineData("not json")]
    [InlineData("{\"saveName\":\"Save A\",\"format\":2,\"available\":1,\"players\":[]}")]
    [InlineData("{\"saveName\":\"Save B\",\"format\":1,\"available\":1,\"players\":[]}")]
    [InlineData("{\"saveName\":\"Save A\",\"format\":1,\"available\":0,\"players\":[]}")]
    [InlineData("{\"saveName\":\"Save A\",\"format\":1,\"available\":1,\"players\":null}")]
    [InlineData("{\"saveName\":\"Save A\",\"format\":1,\"available\":1,\"players\":[" + Player + "]}", "76561198000000001", "abc")]
    [InlineData("{\"saveName\":\"Save A\",\"format\":1,\"available\":1,\"players\":[" + Player + "]}", "76561198000000001", "0")]
    [InlineData("{\"saveName\":\"Save A\",\"format\":1,\"available\":1,\"players\":[" + Player + "]}", "[\"SteadyPace\"]", "null")]
    [InlineData("{\"saveName\":\"Save A\",\"format\":1,\"available\":1,\"players\":[" + Player + "]}", "\"earned\":1", "\"earned\":-1")]
    [InlineData("{\"saveName\":\"Save A\",\"format\":1,\"available\":1,\"players\":[" + Player + "]}", "\"earned\":1", "\"earned\":2")]
    [InlineData("{\"saveName\":\"Save A\",\"format\":1,\"available\":1,\"players\":[" + Player + "]}", "SteadyPace", "Retired")]
    public void ABadSaveFileIsLeftAsItIs(string json, string from = "", string to = "")
    {
        using Host host = new Host("SteadyPace,HouseMargin,Overdrive", start: false);
        // The host is not started yet, so the bad file is in place before the save is read at
        // start.
        string path = CardFlowTests.SavePath(host, "Save A");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Cases with a from value corrupt one field of a valid save: steam id, cards, earned
        // count, or card id.
        string bad = from == "" ? json : json.Replace(from, to);
        File.WriteAllText(path, bad);
        Mirror.NetworkServer.StartHost();
        host.Frames();
        Assert.Contains("Card save could not be loaded; preserving original", host.Log.ToString());
        host.Join();
        host.Click(0);
        // Even after a card is picked, the unreadable file is not overwritten and no temporary
        // file is left.
        Assert.Equal(bad, File.ReadAllText(path));
        Assert.False(File.Exists(path + ".tmp"));
    }
}
