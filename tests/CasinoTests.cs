/*
 * Exercises the casino money rules end to end. Each fact-style test builds a Host with three fixed
 * offer cards, joins players, has them pick cards by clicking or by a choose packet, then bets at
 * machines and checks the shared balance, recorded payouts, notices and the timer. The last tests
 * call NativeFinance and PlayerUpgrades directly. They pin limits, credit, size and payout to
 * exact numbers and check that negative, NaN and infinite inputs are refused. Every figure starts
 * from the Host's balance of 1000 and quota of 5000.
 */
using System;
using System.Linq;
using RoguelikeUpgrades;
using UnityEngine;
using Xunit;

public class CasinoTests
{
    [Fact]
    public void J12_BetLimitsFollowTheHoldersOwnCards()
    {
        using Host host = new Host("TheGrinder,AdrenalineRush,Overdrive");
        // The first join is the host's own player, who picks from the on-screen cards; index 0 of
        // the offer is TheGrinder.
        GameObject grinder = host.Join();
        host.Click(0);
        GameObject rush = host.Join();
        // The second player picks AdrenalineRush (index 1) through a choose packet, and the third
        // never picks, so it bets with no cards.
        host.Choose(rush, 1);
        GameObject plain = host.Join();
        // narrow only allows 90 to 100, a range that AdrenalineRush's cut leaves empty; other is a
        // separate wide machine so the plain player's bet is not queued behind grinder's.
        GameBase wide = Host.Machine<GameBase>(5, 200), narrow = Host.Machine<GameBase>(90, 100), other = Host.Machine<GameBase>(5, 200);
        Keypad keypad = Host.Add<Keypad>("Keypad");
        keypad.NetworkcasinoGame = wide;
        host.Frames();
        // The keypad shows the limit for the host's player, whose TheGrinder cuts the 200 maximum
        // to 20.
        Assert.Equal("$1 - $20", keypad.label.text);

        // A bet of 100 is lowered to the capped 20 instead of refused, so only 20 leaves the
        // balance: 1000 - 20 = 980.
        Host.Bet(grinder, wide, 100);
        Assert.True(wide.isPlaying);
        Assert.Equal(20, wide.currentBet.value);
        Assert.Equal(980, host.Money.balance.value);
        // Without cards the full 100 is charged: 980 - 100 = 880.
        Host.Bet(plain, other, 100);
        Assert.Equal(880, host.Money.balance.value);
        // The refused bet must neither start the machine nor touch the balance, and the refusal
        // reaches that player's client as a single notice wire.
        Host.Bet(rush, narrow, 90);
        host.Frames();
        Assert.False(narrow.isPlaying);
        Assert.Equal(880, host.Money.balance.value);
        Assert.Equal("Your upgrades leave no valid bet at this machine.", Host.Sent(rush, "notice").Single().amount);
    }

    [Fact]
    public void J13_AWinIsMultipliedAndRecordedAsPaid()
    {
        using Host host = new Host("Overdrive,SteadyPace,HouseMargin");
        GameObject player = host.Join();
        host.Click(0);
        GameBase game = Host.Machine<GameBase>(1, 100);
        GameResultsManager results = host.Manager.GetComponent<GameResultsManager>();
        Host.Bet(player, game, 10);
        // A 2x win on a bet of 10 pays 30 with Overdrive: 990 + 30 = 1020.
        game.Payout(2);
        Assert.Equal(1020, host.Money.balance.value);
        Host.Bet(player, game, 10);
        // A 1x push returns only the 10 staked, and a 0 pays nothing, so 1020 - 10 + 10 - 10 =
        // 1010.
        game.Payout(1);
        Host.Bet(player, game, 10);
        game.Payout(0);
        Assert.Equal(1010, host.Money.balance.value);
        // The results manager records the multiplied amount as paid, in bet order, including the
        // push and the loss.
        Assert.Equal(new double[] { 30, 10, 0 }, results.results.Select(r => r.payout.value));
    }

    [Fact]
    public void J14_TaxTheRichEarnsCreditFromTeammatesSpendsItAndBlocksHighSlots()
    {
        using Host host = new Host("TaxTheRich,SteadyPace,Overdrive");
        // The teammate joins without walking out of the spawn box, so they get no card offer and
        // keep betting plainly.
        GameObject mate = host.Join(started: false);
        GameObject holder = host.Join();
        host.Choose(holder, 0);
        GameBase cheap = Host.Machine<GameBase>(5, 50);
        // A second machine with a 500 maximum exists before any bet.
        Host.Machine<GameBase>(10, 500);
        host.Frames();
        // The teammate's 50 bet at 13x pays 650, raising the balance to 1600 and giving the
        // TaxTheRich holder 54 credit.
        Host.Bet(mate, cheap, 50);
        cheap.Payout(13);
        Assert.Equal("54", Host.Sent(holder, "credit").Last().amount);
        // The holder's 40 bet is paid from credit alone, so the balance stays 1600 and credit
        // drops from 54 to 54 - 40 = 14.
        Host.Bet(holder, cheap, 40);
        Assert.Equal(1600, host.Money.balance.value);
        Assert.Equal("14", Host.Sent(holder, "credit").Last().amount);
        // Settling cheap frees it before the high-tier checks.
        cheap.Payout(0);

        Slots high = Host.Machine<Slots>(1, 100);
        high.casinoLevel = 2;
        // At casinoLevel 2 the bet is refused with a notice; the same slots at level 1 accepts it.
        Host.Bet(holder, high, 10);
        Assert.False(high.isPlaying);
        Assert.Equal("Tax the Rich: high-tier slots are blocked.", Host.Sent(holder, "notice").Single().amount);
        high.casinoLevel = 1;
        Host.Bet(holder, high, 10);
        Assert.True(high.isPlaying);
    }

    [Fact]
    public void J15_ALateBetCostsABodyPartAndTheTimerHides()
    {
        using Host host = new Host("TimeIsMoney,SteadyPace,Overdrive");
        GameObject player = host.Join();
        host.Click(0);
        GameUI ui = Host.Add<GameUI>("GameUI");
        GameBase game = Host.Machine<GameBase>(1, 100);
        // The card acts only during a Round with the timer on; with 20 seconds left the bet still
        // goes through.
        host.Manager.state = GameState.Round;
        host.Manager.RoundTimerEnabled = true;
        host.Manager.RoundTimerRemaining = 20;
        host.Frames();
        // While the holder's timer rule applies, the round timer text is hidden.
        Assert.False(ui.timerText.enabled);
        Host.Bet(player, game, 10);
        Assert.True(game.isPlaying);
        game.Payout(0);

        // At 10 seconds left the bet counts as late. The test expects it voided with no charge
        // (the balance stays at 990 from the earlier loss), one of four organs gone and the player
        // ragdolled.
        host.Manager.RoundTimerRemaining = 10;
        Host.Bet(player, game, 10);
        host.Frames();
        PlayerOrganData organs = OrganManager.Instance.GetOrganData(player.GetComponent<PlayerOrgans>());
        Assert.False(game.isPlaying);
        Assert.Equal(990, host.Money.balance.value);
        Assert.Equal(3, new[] { organs.leftEye, organs.rightEye, organs.body, organs.mouth }.Count(o => o));
        Assert.Equal(PlayerController.PlayerState.Ragdoll, player.GetComponent<PlayerController>().State);
        Assert.Equal("Time is Money: late bet voided.", Plugin.Instance.Effects.NoticeText);

        // Turning the timer off shows the text again and lets bets through.
        host.Manager.RoundTimerEnabled = false;
        host.Frames();
        Assert.True(ui.timerText.enabled);
        Host.Bet(player, game, 10);
        Assert.True(game.isPlaying);
    }

    [Fact]
    public void LimitCutsTheMaximumWithoutRaisingIt()
    {
        // Expected results: 200 becomes 20 and 5 becomes 1, while 0.5 and 0 stay as they are, so
        // the cut never gives a maximum above the one passed in.
        Assert.Equal(0, NativeFinance.Limit(0, 100, Host.Holding("TheGrinder")).value);
        Assert.Equal(20, NativeFinance.Limit(200, 100, Host.Holding("TheGrinder")).value, 6);
        Assert.Equal(1, NativeFinance.Limit(5, 100, Host.Holding("TheGrinder")).value, 6);
        Assert.Equal(0.5, NativeFinance.Limit(0.5, 100, Host.Holding("TheGrinder")).value, 6);
        // Six stacks of AdrenalineRush still leave 10 of 100; a seventh stack leaves 0.
        PlayerUpgrades rush = Host.Holding(Enumerable.Repeat("AdrenalineRush", 6).ToArray());
        Assert.Equal(10, NativeFinance.Limit(100, 100, rush).value, 6);
        rush.Grant("AdrenalineRush");
        Assert.Equal(0, NativeFinance.Limit(100, 100, rush).value);
    }

    [Fact]
    public void CreditEarnsTenPercentUpToTheThresholdThenFourAndCoversBetsWhileTheBankCan()
    {
        // The expected values fit ten percent until credit reaches the third argument, then four
        // percent: from 0, 100 of the 200 win gives 10, and the other 100 gives 4, so 14. From 20,
        // already past 10, 4% of 100 gives 24.
        Assert.Equal(14, NativeFinance.EarnCredit(0, 200, 10).value, 6);
        Assert.Equal(24, NativeFinance.EarnCredit(20, 100, 10).value, 6);
        // A 100 bet with 30 credit needs the bank to cover the other 70, so 50 fails and 70
        // succeeds, charging 70 and spending 30 credit.
        Assert.False(NativeFinance.CreditBet(100, 30, 50, out BigNumber charge, out BigNumber spent));
        Assert.True(NativeFinance.CreditBet(100, 30, 70, out charge, out spent));
        Assert.Equal(70, charge.value);
        Assert.Equal(30, spent.value);
    }

    [Fact]
    public void SizeStopsAtFortyPercentAndPayoutFollowsIt()
    {
        // Downsizing with three DeepPockets gives scale 0.45 and payout 1.825; a fourth stops
        // scale at 0.40 and payout at 1.9, and a fifth changes nothing.
        PlayerUpgrades both = Host.Holding("Downsizing", "DeepPockets", "DeepPockets", "DeepPockets");
        Assert.Equal(0.45, both.Scale, 6);
        Assert.Equal(1.825, both.PayoutMultiplier(true), 6);
        both.Grant("DeepPockets");
        Assert.Equal(0.40, both.Scale, 6);
        Assert.Equal(1.9, both.PayoutMultiplier(true), 6);
        both.Grant("DeepPockets");
        Assert.Equal(1.9, both.PayoutMultiplier(true), 6);
        // BlindMansBluff adds 0.4 when its flag is true and nothing when false.
        Assert.Equal(1.4, Host.Holding("BlindMansBluff").PayoutMultiplier(true), 6);
        Assert.Equal(1.0, Host.Holding("BlindMansBluff").PayoutMultiplier(false), 6);
    }

    [Fact]
    public void PlayerMoneyRules()
    {
        PlayerUpgrades state = Host.Holding("TheGrinder", "AdrenalineRush", "AdrenalineRush", "TaxTheRich", "PocketChange");
        Assert.Equal(14, state.MaxBet(200, 0), 6);
        Assert.Equal(0.35, state.MaxBet(0.5, 0), 6);
        // With 50 as the threshold, 10% of the first 500 reaches 50 and 4% of the remaining 500
        // adds 20, giving 70 credit.
        state.TeammateWon(1000, 50);
        Assert.Equal(70, state.BetCredit, 6);
        // A 100 bet uses all 70 credit and returns the 30 left to charge.
        Assert.Equal(30, state.CommitBet(100), 6);
        Assert.Equal(0, state.BetCredit);
        // PocketChange pays 2% of a 5000 quota, so 100; without the card, credit and the reward
        // are 0.
        Assert.Equal(100, state.PiggyReward(5000), 6);
        PlayerUpgrades none = new PlayerUpgrades();
        none.TeammateWon(1000, 50);
        Assert.Equal(0, none.BetCredit);
        Assert.Equal(0, none.PiggyReward(5000));
    }

    [Theory]
    [InlineData(-1)]
    [InlineData(double.NaN)]
    [InlineData(double.PositiveInfinity)]
    public void MoneyRulesRefuseBadInput(double bad)
    {
        PlayerUpgrades state = new PlayerUpgrades();
        // Every money rule rejects negative, NaN and infinite values with
        // ArgumentOutOfRangeException, on each argument.
        Assert.Throws<ArgumentOutOfRangeException>(() => state.MaxBet(bad, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => state.MaxBet(1, bad));
        Assert.Throws<ArgumentOutOfRangeException>(() => state.TeammateWon(bad, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => state.TeammateWon(1, bad));
        Assert.Throws<ArgumentOutOfRangeException>(() => state.CommitBet(bad));
        Assert.Throws<ArgumentOutOfRangeException>(() => state.PiggyReward(bad));
    }
}
