/*
 * Harmony patches that make the game's betting and item rules depend on each player's upgrades.
 * Interaction and TryStartGame prefixes put the acting player's netId in the thread-static
 * BetActor.Current, and their finalizers restore the previous value. The MaxBet and MinBet getter
 * postfixes run inside those calls, so they know whose upgrades to apply. BetLimits.Raw turns
 * those postfixes off when unmodified limits are needed, as the keypad label patch does before it
 * applies the local player's limits itself. The other prefixes return false to skip the original
 * method when RuntimeEffects or ShopRules reject a hit, purchase, pickup or pipe pull, and
 * CardArtwork caches sprites decoded from embedded PNG resources.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace RoguelikeUpgrades
{
    /// <summary>
    /// Holds the netId of the player whose action is being handled; zero means no known actor, and
    /// the bet limit postfixes then keep the game's own values.
    /// </summary>
    internal static class BetActor
    {
        /// <summary>
        /// ThreadStatic gives each thread its own copy, so a value set on one call stack is not
        /// seen by other threads.
        /// </summary>
        [System.ThreadStatic] internal static uint Current;
    }

    [HarmonyPatch(typeof(GameBase), nameof(GameBase.MaxBet), MethodType.Getter)]
    internal static class BetLimits
    {
        /// <summary>
        /// When true, both getter postfixes return the game's own limits; PersonalBetLabels sets it
        /// briefly to read the unmodified values.
        /// </summary>
        [System.ThreadStatic] internal static bool Raw;
        static void Postfix(GameBase __instance, ref BigNumber __result)
        {
            // Without a plugin instance or GameManager there is no quota or upgrade state to
            // apply, so the game's value is kept.
            if (Raw || Plugin.Instance == null || Extensions.NetworkSingleton<GameManager>.Instance == null) return;
            uint actor = BetActor.Current;
            // An actor of zero means the getter was read outside a tracked interaction, and the
            // unmodified maximum is returned.
            if (actor == 0) return;
            // NativeFinance.Limit derives the personal maximum from the game's maximum, the
            // current quota and the actor's upgrades.
            __result = NativeFinance.Limit(__result, Extensions.NetworkSingleton<GameManager>.Instance.currentQuota,
                Plugin.Instance.State(actor));
        }
    }

    [HarmonyPatch(typeof(GameBase), nameof(GameBase.MinBet), MethodType.Getter)]
    internal static class MinimumBet
    {
        static void Postfix(GameBase __instance, ref BigNumber __result)
        {
            if (BetLimits.Raw || Plugin.Instance == null) return;
            uint actor = BetActor.Current;
            // Players holding TheGrinder get a minimum of at most one: a machine minimum of 50
            // becomes 1, and a minimum already below one stays as it is.
            if (actor == 0 || !Plugin.Instance.State(actor).Has("TheGrinder")) return;
            __result = BigNumber.Min(__result, BigNumber.One);
        }
    }

    [HarmonyPatch(typeof(GameBase), nameof(GameBase.TryStartGame))]
    internal static class BetRestrictions
    {
        /// <summary>
        /// __state keeps the previous actor so the Finalizer can restore it even if this prefix or
        /// the original method throws.
        /// </summary>
        static bool Prefix(GameBase __instance, PlayerInteract __0, out uint __state)
        {
            __state = BetActor.Current;
            // The actor is set before any early return, so MaxBet and MinBet reads below and
            // inside the original method use this player's limits.
            if (__0 != null) BetActor.Current = __0.netId;
            // The checks run only on the server and only when the machine is not already playing;
            // otherwise the original method decides alone.
            if (Plugin.Instance == null || !NetworkServer.active || __0 == null
                || (bool)RuntimeEffects.Field(__instance, "isPlaying")) return true;
            PlayerUpgrades state = Plugin.Instance.State(__0.netId);
            RuntimeEffects fx = Plugin.Instance.Effects;
            // Returning false skips the original TryStartGame, so no game starts.
            if (fx.SlotBlocked(__instance, state))
            {
                fx.Tell(__0.netId, "Tax the Rich: high-tier slots are blocked.");
                return false;
            }

            GameManager gm = Extensions.NetworkSingleton<GameManager>.Instance;
            // Late betting is checked only during a round, using the remaining round time and
            // whether the round timer is enabled.
            if (gm != null && gm.state == GameState.Round
                && state.IsLateBetForbidden(gm.RoundTimerRemaining, gm.RoundTimerEnabled))
            {
                fx.Punish(__0);
                return false;
            }

            // MaxBet already goes through the BetLimits postfix for this actor, so a current bet
            // above the player's personal maximum is lowered to it before the start.
            BigNumber max = __instance.MaxBet;
            if (__instance.currentBet > max) __instance.ServerSetBet(max);
            // If the personal maximum falls below the minimum, for example max 5 against min 10,
            // no bet can meet both limits and the start is refused.
            if (max < __instance.MinBet)
            {
                fx.Tell(__0.netId, "Your upgrades leave no valid bet at this machine.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs whether the method returned normally or threw, so the outer actor value is restored
        /// in both cases.
        /// </summary>
        static void Finalizer(uint __state) { BetActor.Current = __state; }
    }

    [HarmonyPatch]
    internal static class BetInteractionActor
    {
        /// <summary>
        /// Targets the interact, hover and hold command handlers on InteractableBase, so bet limits
        /// read during any of them belong to the calling player.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[]
            {
                "UserCode_CmdOnInteract__PlayerInteract",
                "UserCode_CmdOnHover__PlayerInteract",
                "UserCode_CmdOnHold__PlayerInteract"
            })
            {
                yield return AccessTools.Method(typeof(InteractableBase), name);
            }
        }

        static void Prefix(PlayerInteract __0, out uint __state)
        {
            __state = BetActor.Current;
            // A null interactor sets the actor to zero, which turns personal bet limits off for
            // the nested calls.
            BetActor.Current = __0 == null ? 0 : __0.netId;
        }

        static void Finalizer(uint __state) { BetActor.Current = __state; }
    }

    [HarmonyPatch(typeof(Keypad), "UpdateMinMaxBetText")]
    internal static class PersonalBetLabels
    {
        /// <summary>
        /// __0 and __1 are the minimum and maximum passed to the label update, and both are
        /// replaced with values worked out for the local player.
        /// </summary>
        static void Prefix(Keypad __instance, ref BigNumber __0, ref BigNumber __1)
        {
            if (Plugin.Instance == null || NetworkClient.localPlayer == null) return;
            GameBase game = __instance.NetworkcasinoGame;
            if (game == null) return;
            // The earlier Raw value is restored in finally, so a throwing getter cannot leave the
            // postfixes switched off.
            bool old = BetLimits.Raw;
            try
            {
                // Raw makes the getters return the machine's own limits, which are then limited
                // below for the local player instead of for whatever BetActor.Current holds.
                BetLimits.Raw = true;
                __0 = game.MinBet;
                __1 = game.MaxBet;
            }
            finally { BetLimits.Raw = old; }
            PlayerUpgrades state = Plugin.Instance.State(NetworkClient.localPlayer.netId);
            // Without a GameManager the quota passed is zero.
            __1 = NativeFinance.Limit(__1, Extensions.NetworkSingleton<GameManager>.Instance != null
                ? Extensions.NetworkSingleton<GameManager>.Instance.currentQuota : BigNumber.Zero, state);
            if (state.Has("TheGrinder")) __0 = BigNumber.Min(__0, BigNumber.One);
        }
    }

    [HarmonyPatch(typeof(GameResultsManager), nameof(GameResultsManager.RegisterResult))]
    internal static class ResultBonus
    {
        static void Prefix(BigNumber __0, ref BigNumber __1, PlayerProfile __2)
        {
            if (Plugin.Instance == null || !NetworkServer.active || __2 == null) return;
            // When WinScope holds a paid win for this same player, the amount actually paid
            // replaces the amount passed in before the win is recorded.
            if (WinScope.Winner == __2.netId && WinScope.Paid) __1 = WinScope.ActualPayout;
            Plugin.Instance.Effects.RecordWin(__0, __1, __2);
        }
    }

    [HarmonyPatch(typeof(Item), "UserCode_CmdUseItem__Boolean")]
    internal static class TrackUsedItem
    {
        static void Prefix(Item __instance, bool __0)
        {
            // Records the item and the command's boolean argument before the use command runs; the
            // command itself is not skipped.
            if (Plugin.Instance != null) Plugin.Instance.Effects.RememberUsedItem(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(Bat), "UserCode_CmdHitPlayer__PlayerController__Single")]
    internal static class HeavyBat
    {
        static bool Prefix(Bat __instance, PlayerController __0)
        {
            // SupportHit returning true means the effects took over the hit, so the original hit
            // is skipped.
            return Plugin.Instance == null || !Plugin.Instance.Effects.SupportHit(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(QuotaGun), "UserCode_CmdShootPlayer__PlayerController__Vector3__Vector3")]
    internal static class HeavyGun
    {
        static bool Prefix(QuotaGun __instance, PlayerController __0)
        {
            // The shot follows the same rule as the bat: the original runs only when SupportHit
            // does not take it over.
            return Plugin.Instance == null || !Plugin.Instance.Effects.SupportHit(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(MerchantBuyButton), nameof(MerchantBuyButton.ServerOnInteract))]
    internal static class NoMerchant
    {
        static bool Prefix(PlayerInteract __0) { return ShopRules.Allow(__0); }
    }

    [HarmonyPatch(typeof(GachaMachine), nameof(GachaMachine.ServerBuyGacha))]
    internal static class NoGacha
    {
        static bool Prefix(PlayerInteract __0) { return ShopRules.Allow(__0); }
    }

    internal static class ShopRules
    {
        /// <summary>
        /// Shared by the merchant and gacha prefixes: the purchase is allowed unless the player
        /// holds HeavyWeaponry.
        /// </summary>
        internal static bool Allow(PlayerInteract player)
        {
            if (Plugin.Instance == null || player == null
                || !Plugin.Instance.State(player.netId).Has("HeavyWeaponry"))
                return true;
            // The message is sent only on the server, but the purchase is refused on either side.
            if (NetworkServer.active)
                Plugin.Instance.Effects.Tell(player.netId, "Heavy Weaponry: item purchases are blocked.");
            return false;
        }
    }

    [HarmonyPatch(typeof(Item), nameof(Item.ServerPickup))]
    internal static class OwnerOnlyPig
    {
        static bool Prefix(Item __instance, PlayerInventory __0)
        {
            // The pickup goes ahead when there is no plugin or no inventory; otherwise
            // RuntimeEffects.MayPickup decides.
            return Plugin.Instance == null || __0 == null
                || Plugin.Instance.Effects.MayPickup(__instance, __0.netId);
        }
    }

    [HarmonyPatch(typeof(Bat), "UserCode_CmdHitItem__Item__Single")]
    internal static class SmashPig
    {
        static bool Prefix(Item __0)
        {
            // A null item cancels the hit outright; otherwise the hit is skipped when Smash
            // handles it.
            return __0 != null && (Plugin.Instance == null || !Plugin.Instance.Effects.Smash(__0));
        }
    }

    [HarmonyPatch(typeof(DebtBag), nameof(DebtBag.ServerSuckToPipe))]
    internal static class NoPigPipe
    {
        static bool Prefix(DebtBag __instance)
        {
            // Bags that RuntimeEffects identifies as pigs are not sucked into the pipe.
            return Plugin.Instance == null || !Plugin.Instance.Effects.IsPig(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerInteract), "SetTargetInteractable")]
    internal static class HideBlockedInteraction
    {
        /// <summary>
        /// Runs for the local player only and clears the target, so objects that BetRestrictions,
        /// ShopRules or OwnerOnlyPig would refuse cannot be selected.
        /// </summary>
        static void Prefix(PlayerInteract __instance, ref IInteractable __0)
        {
            if (Plugin.Instance == null || !__instance.isLocalPlayer || __0 == null) return;
            Component c = __0 as Component;
            if (c == null) return;
            PlayerUpgrades state = Plugin.Instance.State(__instance.netId);
            // GetComponentInParent also searches the target's own object, so a target on the
            // machine itself or on any child of it is found.
            GameBase game = c.GetComponentInParent<GameBase>();
            if (game != null && Plugin.Instance.Effects.SlotBlocked(game, state))
            {
                __0 = null;
                return;
            }
            if (state.Has("HeavyWeaponry") && (c is MerchantBuyButton || c is GachaMachine))
            {
                __0 = null;
                return;
            }
            Item item = c.GetComponentInParent<Item>();
            // Items this player may not pick up are hidden from targeting as well.
            if (item != null && !Plugin.Instance.Effects.MayPickup(item, __instance.netId)) __0 = null;
        }
    }

    // Artwork ships inside the DLL as assembly manifest resources and is
    // converted on demand.
    internal static class CardArtwork
    {
        /// <summary>
        /// Sprites cached by resource name; a null entry marks a missing or undecodable resource so
        /// it is not looked up again.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string,
            UnityEngine.Sprite> sprites =
            new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite>();
        /// <summary>
        /// Textures behind the cached sprites, kept so that Release can destroy them.
        /// </summary>
        static readonly System.Collections.Generic.List<UnityEngine.Texture2D>
            textures = new System.Collections.Generic.List<UnityEngine.Texture2D>();

        internal static UnityEngine.Sprite Background
        {
            get { return Load("card-background.png"); }
        }

        internal static UnityEngine.Sprite Icon(string id)
        {
            // Load adds the root namespace, so an id Foo resolves to the resource
            // RoguelikeUpgrades.Icons.Foo.png.
            return Load("Icons." + id + ".png");
        }

        static UnityEngine.Sprite Load(string name)
        {
            UnityEngine.Sprite sprite;
            if (sprites.TryGetValue(name, out sprite)) return sprite;
            using (System.IO.Stream stream = typeof(CardArtwork).Assembly
                .GetManifestResourceStream("RoguelikeUpgrades." + name))
            {
                if (stream == null) { sprites[name] = null; return null; }
                // Read may return fewer bytes than asked for, hence the loop, and a zero count
                // before the buffer is full means the stream ended early.
                byte[] bytes = new byte[stream.Length];
                int read = 0;
                while (read < bytes.Length)
                {
                    int count = stream.Read(bytes, read, bytes.Length - read);
                    if (count == 0) throw new System.IO.EndOfStreamException();
                    read += count;
                }
                // LoadImage replaces the 2x2 size with the decoded image's dimensions.
                UnityEngine.Texture2D texture =
                    new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false);
                texture.name = "Roguelike_" + name;
                texture.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                texture.filterMode = UnityEngine.FilterMode.Bilinear;
                // The (Texture2D, byte[], bool) overload of LoadImage is found by reflection;
                // passing true makes the texture non-readable after upload, which drops its
                // CPU-side copy.
                System.Reflection.MethodInfo load =
                    typeof(UnityEngine.ImageConversion).GetMethod("LoadImage",
                        new System.Type[]
                        {
                            typeof(UnityEngine.Texture2D), typeof(byte[]), typeof(bool)
                        });
                if (!(bool)load.Invoke(null, new object[] { texture, bytes, true }))
                {
                    UnityEngine.Object.Destroy(texture);
                    sprites[name] = null;
                    return null;
                }
                // The sprite covers the whole texture, with a centred pivot and 100 pixels per
                // unit.
                UnityEngine.Sprite result = UnityEngine.Sprite.Create(texture,
                    new UnityEngine.Rect(0, 0, texture.width, texture.height),
                    new UnityEngine.Vector2(0.5f, 0.5f), 100f, 0,
                    UnityEngine.SpriteMeshType.FullRect);
                textures.Add(texture);
                sprites[name] = result;
                return result;
            }
        }

        /// <summary>
        /// Destroys every cached sprite and texture and empties both caches, so later Load calls
        /// decode the resources again.
        /// </summary>
        internal static void Release()
        {
            foreach (UnityEngine.Sprite sprite in sprites.Values)
                if (sprite != null) UnityEngine.Object.Destroy(sprite);
            foreach (UnityEngine.Texture2D texture in textures)
                if (texture != null) UnityEngine.Object.Destroy(texture);
            sprites.Clear();
            textures.Clear();
        }
    }
}
