/*
 * Applies upgrade effects to a bet limit and splits winnings and stakes between credit and bank.
 */
namespace RoguelikeUpgrades;

using System;

/// <summary>Finance rules for upgrade-adjusted limits and bet credit.</summary>
internal static class NativeFinance
{
    internal static BigNumber Limit(BigNumber native, BigNumber quota, PlayerUpgrades state)
    {
        // TheGrinder caps the limit at a tenth but not below one: 50 gives 5, 5 gives 1.
        if (state.Has("TheGrinder")) native = BigNumber.Min(native, BigNumber.Max(BigNumber.One, native * 0.1));
        return native * Math.Max(0, 1 - .15 * state.Count("AdrenalineRush"));
    }

    internal static BigNumber EarnCredit(BigNumber balance, BigNumber winnings, BigNumber threshold)
    {
        // Winnings filling the gap to threshold earn 10%, the rest 4%: balance 0, threshold 10,
        // winnings 200 gives 14.
        BigNumber payable = BigNumber.Min(winnings, BigNumber.Max(BigNumber.Zero, threshold - balance) / .10), overflow = winnings - payable;
        return BigNumber.Min(BigNumber.MaxValue, balance + payable * .10 + overflow * .04);
    }
    internal static bool CreditBet(BigNumber stake, BigNumber credit, BigNumber bank, out BigNumber charge, out BigNumber spent)
    { spent = BigNumber.Min(stake, credit); charge = stake - spent; return charge <= bank; }
}
