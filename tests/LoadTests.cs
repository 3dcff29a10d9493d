/*
 * Checks that the plugin loads as BepInEx would, reads its config with a fallback to defaults,
 * applies its Harmony patches and answers client hello packets, and that destroying the loader
 * undoes all of this. Settings text is passed straight into the Host's config file.
 */
using System.Linq;
using HarmonyLib;
using Mirror;
using RoguelikeUpgrades;
using UnityEngine;
using Xunit;

public class LoadTests
{
    [Fact]
    public void J1_LoadsSettingsPatchesAndHandlersAndUnloadsThem()
    {
        using Host host = new Host(settings: "[Balance]\nTaxSlotLevelOffset = 3\n");
        host.Join(started: false);
        Assert.Contains("[Info   :Rogue Gambling] Roguelike alpha loaded.", host.Log.ToString());
        // The Balance section overrides TaxSlotLevelOffset, and with no Testing section the offer
        // list is empty.
        Assert.Equal(3, Plugin.Instance.Effects.TaxSlotLevelOffset.Value);
        Assert.Equal("", Plugin.Instance.Effects.TestOffers.Value);
        // Exactly 26 methods are patched under the plugin's Harmony id.
        Assert.Equal(26, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("local.gwyf.roguelikeupgrades")));
        GameObject other = host.Join(started: false);
        Host.Connection(other).HandIn(Plugin.Packet(new Wire { kind = "hello" }));
        host.Frames();
        Assert.Single(Host.Sent(other, "synced"));

        // After unload, a second hello gets no reply, so the synced count stays at one.
        Object.Destroy(host.Loader);
        Assert.Null(Plugin.Instance);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("local.gwyf.roguelikeupgrades"));
        Host.Connection(other).HandIn(Plugin.Packet(new Wire { kind = "hello" }));
        host.Frames();
        Assert.Single(Host.Sent(other, "synced"));
    }

    [Fact]
    public void J1_ASettingThatCannotBeReadKeepsItsDefault()
    {
        using Host host = new Host(settings: "[Balance]\nTaxSlotLevelOffset = 99999999999\n", start: false);
        Assert.Contains("[Info   :Rogue Gambling] Roguelike alpha loaded.", host.Log.ToString());
        // A value too large to read falls back to the default of 1 without stopping the load.
        Assert.Equal(1, Plugin.Instance.Effects.TaxSlotLevelOffset.Value);
    }
}
