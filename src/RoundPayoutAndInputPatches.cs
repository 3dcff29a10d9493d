/*
 * Harmony patches that connect the plugin to game methods. On the server they report spawn-box
 * wake-ups, hold StartDay until the plugin allows it, and adjust gambling losses and wins through
 * MoneyManager.TryChangeBalance. WinScope records which player a Payout belongs to, and Payout
 * reads that record. On the local client they block world interaction and all look input while a
 * card is being chosen, and hide the money-change text for Overdrive holders.
 */
using System;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace RoguelikeUpgrades
{
    [HarmonyPatch(typeof(SpawnBoxPlayerRagdollTrigger), "WakePlayerUp")]
    internal static class StartingRoll
    {
        static void Prefix(SpawnBoxPlayerRagdollTrigger __instance)
        {
            if (Plugin.Instance == null || !NetworkServer.active) return;
            // The private assignedPlayer field is read by reflection before the original
            // WakePlayerUp runs.
            var player = (PlayerController)AccessTools.Field(typeof(SpawnBoxPlayerRagdollTrigger), "assignedPlayer").GetValue(__instance);
            Plugin.Instance.WatchBoxExit(__instance, player);
        }
    }

    [HarmonyPatch(typeof(GameManager), "StartDay")]
    internal static class Gate
    {
        /// <summary>
        /// Returning false skips StartDay. It always runs when the plugin is absent or this is not
        /// the server.
        /// </summary>
        static bool Prefix() =>
            Plugin.Instance == null || !NetworkServer.active || Plugin.Instance.CanStart;
    }

    [HarmonyPatch(typeof(GameBase), "Payout")]
    internal static class WinScope
    {
        /// <summary>
        /// Thread-static, so each thread keeps its own scope.
        /// </summary>
        [ThreadStatic] internal static uint Winner;
        [ThreadStatic] internal static bool Paid;
        [ThreadStatic] internal static BigNumber ActualPayout;
        internal struct Scope { public uint Winner; public bool Paid; public BigNumber Payout; }
        /// <summary>
        /// The outer values are saved in __state and cleared, so a nested Payout call starts clean.
        /// A winner is recorded only on the server when the first argument exceeds 1.
        /// </summary>
        static void Prefix(GameBase __instance, double __0, out Scope __state)
        {
            __state = new Scope { Winner = Winner, Paid = Paid, Payout = ActualPayout };
            Winner = 0;
            Paid = false;
            ActualPayout = BigNumber.Zero;
            if (NetworkServer.active && __0 > 1)
            {
                var profile = RuntimeEffects.Profile(__instance);
                if (profile != null) Winner = profile.netId;
            }
        }
        /// <summary>
        /// Restores the outer scope even if Payout throws. Returning __exception lets any exception
        /// continue as normal.
        /// </summary>
        static Exception Finalizer(Exception __exception, Scope __state)
        {
            Winner = __state.Winner;
            Paid = __state.Paid;
            ActualPayout = __state.Payout;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(MoneyManager), "TryChangeBalance")]
    internal static class Payout
    {
        internal struct Attempt { public uint Player; public BigNumber CreditSpent; public bool Win; public BigNumber Payout; }
        static bool Prefix(MoneyManager __instance, ref BigNumber __0, PlayerProfile __1,
                           ChangeType __2, ref bool __result, out Attempt __state)
        {
            __state = default;
            if (Plugin.Instance == null || !NetworkServer.active || __1 == null) return true;
            uint id = __1.netId;
            if (__2 == ChangeType.Gambling && __0 < BigNumber.Zero &&
                Plugin.Instance.State(id).Has("TaxTheRich"))
            {
                // loss is positive. CreditBet splits it between stored credit and what the balance
                // must still cover. If credit covers all of it, the original is skipped and
                // success is reported.
                var loss = -__0;
                BigNumber spent, remaining;
                if (NativeFinance.CreditBet(loss, Plugin.Instance.Effects.Credit(id), __instance.balance, out remaining, out spent))
                {
                    __state = new Attempt { Player = id, CreditSpent = spent };
                    __0 = -remaining;
                    if (remaining.IsZero) { __result = true; return false; }
                }
            }

            if (id == WinScope.Winner && __2 == ChangeType.Win && __0 > BigNumber.Zero)
            {
                // The payout is multiplied, then capped so the balance cannot exceed MaxValue. For
                // example, a 100 win doubled to 200 with a balance of MaxValue - 10 becomes 10.
                // The Max with zero keeps the cap non-negative.
                __0 = BigNumber.Min(__0 * Plugin.Instance.State(id).PayoutMultiplier(true),
                                    BigNumber.Max(BigNumber.Zero, BigNumber.MaxValue - __instance.balance));
                __state.Win = true;
                __state.Payout = __0;
            }
            return true;
        }
        /// <summary>
        /// Harmony runs this even when the prefix skipped the original, and __result is then the
        /// true the prefix set. Credit is deducted only on success, and a failed win records a
        /// payout of zero.
        /// </summary>
        static void Postfix(bool __result, Attempt __state)
        {
            if (Plugin.Instance == null) return;
            if (__result && __state.CreditSpent > BigNumber.Zero)
                Plugin.Instance.Effects.SetCredit(__state.Player,
                    Plugin.Instance.Effects.Credit(__state.Player) - __state.CreditSpent);
            if (__state.Win)
            {
                WinScope.Paid = true;
                WinScope.ActualPayout = __result ? __state.Payout : BigNumber.Zero;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerInteract), "OnInteractEvent")]
    internal static class BlockWorldClick
    {
        static bool Prefix(PlayerInteract __instance) =>
            Plugin.Instance == null || !__instance.isLocalPlayer || !Plugin.Instance.Choosing;
    }

    [HarmonyPatch(typeof(MoneyDisplayAndFeedbacks), "SpawnMoneyChangeText")]
    internal static class HideTicker
    {
        /// <summary>
        /// Suppresses the floating money-change text for a local player holding Overdrive.
        /// </summary>
        static bool Prefix() =>
            Plugin.Instance == null || NetworkClient.localPlayer == null ||
            !Plugin.Instance.State(NetworkClient.localPlayer.netId).Has("Overdrive");
    }

    [HarmonyPatch(typeof(PlayerHead), "OnLook")]
    internal static class BlockCardMouse
    {
        static void Prefix(PlayerHead __instance, ref Vector2 __0)
        {
            if (Plugin.Instance != null && __instance.isLocalPlayer && Plugin.Instance.Choosing) __0 = Vector2.zero;
        }
    }

    [HarmonyPatch(typeof(PlayerHead), "GetInput")]
    internal static class BlockCardLookInput
    {
        static bool Prefix(PlayerHead __instance)
        {
            if (Plugin.Instance == null || !__instance.isLocalPlayer || !Plugin.Instance.Choosing) return true;
            // Clears the stored look input so no earlier value keeps rotating the head while
            // choosing.
            AccessTools.Field(typeof(PlayerHead), "_lookInput").SetValue(__instance, Vector2.zero);
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerHead), "RotateHead")]
    internal static class BlockCardRotation
    {
        static bool Prefix(PlayerHead __instance) =>
            Plugin.Instance == null || !__instance.isLocalPlayer || !Plugin.Instance.Choosing;
    }
}
