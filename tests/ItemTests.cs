/*
 * Tests the item and pig cards, HeavyWeaponry and PocketChange. Run sets up a game where one
 * player holds the card and a teammate does not, with the state at NoBets. Items are spawned from
 * prefabs registered in NetworkClient.prefabs by asset id, and the tests drive the item commands
 * by calling their server-side bodies directly. Results are read from notice and pig wires sent to
 * each client and from the shared balance.
 */
using System.Linq;
using Mirror;
using RoguelikeUpgrades;
using UnityEngine;
using Xunit;

public class ItemTests
{
    /// <summary>
    /// Registers a prefab under assetId so the plugin can spawn copies of it; the Renderer lets the
    /// tests see what the pig hides.
    /// </summary>
    static GameObject Prefab<T>(uint assetId) where T : Item
    {
        GameObject prefab = Host.Add<T>(typeof(T).Name).gameObject;
        prefab.AddComponent<Renderer>();
        prefab.GetComponent<NetworkIdentity>().assetId = assetId;
        NetworkClient.prefabs[assetId] = prefab;
        return prefab;
    }

    static T Give<T>(uint assetId, GameObject player) where T : Item
    {
        // Reuses a prefab already registered for the id, so two calls with the same id share one
        // prefab.
        GameObject copy = Object.Instantiate(NetworkClient.prefabs.TryGetValue(assetId, out GameObject prefab) ? prefab : Prefab<T>(assetId));
        NetworkServer.Spawn(copy);
        copy.GetComponent<T>().ServerPickup(player.GetComponent<PlayerInventory>());
        return copy.GetComponent<T>();
    }

    /// <summary>
    /// Using the item and then destroying it leaves it spent and gone, which is what HeavyWeaponry
    /// needs before it will restore it.
    /// </summary>
    static void UseUp(Item item)
    {
        item.UserCode_CmdUseItem__Boolean(true);
        NetworkServer.Destroy(item.gameObject);
    }

    /// <summary>
    /// The first, unstarted join takes the host's connection, so holder and mate are both remote
    /// players. holder picks index 0, the named card, and mate joins unstarted with no offer.
    /// </summary>
    static Host Run(string card, out GameObject holder, out GameObject mate)
    {
        Host host = new Host(card + ",SteadyPace,Overdrive");
        host.Join(started: false);
        holder = host.Join();
        host.Choose(holder, 0);
        mate = host.Join(started: false);
        Host.Machine<GameBase>(1, 100);
        host.Manager.state = GameState.NoBets;
        host.Frames();
        return host;
    }

    /// <summary>
    /// Returns the text of the player's most recent notice wire.
    /// </summary>
    static string Notice(GameObject player) { return Host.Sent(player, "notice").Last().amount; }

    [Fact]
    public void J16_HeavyWeaponryRestoresATeammatesUsedItemOnceAndBlocksShopping()
    {
        using Host host = Run("HeavyWeaponry", out GameObject holder, out GameObject mate);
        PlayerController target = mate.GetComponent<PlayerController>();
        // The teammate's used item 11 must be destroyed before the holder's bat hit, or there is
        // nothing to restore.
        UseUp(Give<Item>(11, mate));
        // The holder's hit on the teammate is absorbed: the teammate stays Alive, and the item
        // comes back at their feet as a marked copy with the same asset id.
        Give<Bat>(12, holder).UserCode_CmdHitPlayer__PlayerController__Single(target, 5);
        Assert.Equal(PlayerController.PlayerState.Alive, target.State);
        Assert.Equal("Heavy Weaponry: your last used item was restored at your feet.", Notice(mate));
        Item restored = NetworkServer.spawned.Values.Select(i => i.GetComponent<Item>()).Single(i => i != null && i.GetComponent<HeavyWeaponryRestoredItem>() != null);
        Assert.Equal(11u, restored.GetComponent<NetworkIdentity>().assetId);
        restored.ServerPickup(mate.GetComponent<PlayerInventory>());
        UseUp(restored);
        // A restored item that is used up is not restored a second time, yet the hit is still
        // absorbed.
        Give<QuotaGun>(13, holder).UserCode_CmdShootPlayer__PlayerController__Vector3__Vector3(target, Vector3.zero, Vector3.up);
        Assert.Equal("Heavy Weaponry: restored items cannot be restored again.", Notice(mate));
        Assert.Equal(PlayerController.PlayerState.Alive, target.State);
        // Hits are only absorbed when the holder deals them, so the teammate's bat still ragdolls
        // the holder.
        Give<Bat>(12, mate).UserCode_CmdHitPlayer__PlayerController__Single(holder.GetComponent<PlayerController>(), 5);
        Assert.Equal(PlayerController.PlayerState.Ragdoll, holder.GetComponent<PlayerController>().State);

        MerchantBuyButton merchant = Host.Add<MerchantBuyButton>("Merchant");
        GachaMachine gacha = Host.Add<GachaMachine>("Gacha");
        // The holder's merchant and gacha interactions are refused and cost nothing; the
        // teammate's two purchases take 20 in total.
        Host.Interact(holder, merchant);
        Host.Interact(holder, gacha);
        host.Frames();
        Assert.Equal(1000, host.Money.balance.value);
        Assert.Equal("Heavy Weaponry: item purchases are blocked.", Notice(holder));
        Host.Interact(mate, merchant);
        Host.Interact(mate, gacha);
        Assert.Equal(980, host.Money.balance.value);
    }

    [Fact]
    public void HeavyWeaponryChecksWhatItRestoresAndWhoseHitItTakes()
    {
        using Host host = Run("HeavyWeaponry", out GameObject holder, out GameObject mate);
        PlayerController target = mate.GetComponent<PlayerController>();
        Bat bat = Give<Bat>(12, holder);
        // Restore needs a used item, that item gone, and its prefab still registered; the
        // assertions show the notice each missing condition sends while the hit stays absorbed.
        bat.UserCode_CmdHitPlayer__PlayerController__Single(target, 5);
        Assert.Equal("Heavy Weaponry: no used item to restore yet.", Notice(mate));
        Item potion = Give<Item>(11, mate);
        potion.UserCode_CmdUseItem__Boolean(true);
        bat.UserCode_CmdHitPlayer__PlayerController__Single(target, 5);
        Assert.Equal("Heavy Weaponry: your last used item still exists.", Notice(mate));
        NetworkClient.prefabs.Remove(11);
        NetworkServer.Destroy(potion.gameObject);
        bat.UserCode_CmdHitPlayer__PlayerController__Single(target, 5);
        Assert.Equal("Heavy Weaponry: item prefab unavailable.", Notice(mate));
        Assert.Equal(PlayerController.PlayerState.Alive, target.State);

        // SupportHit refuses a hit on the holder themselves and a hit from a bat that is no longer
        // held.
        Assert.False(Plugin.Instance.Effects.SupportHit(bat, holder.GetComponent<PlayerController>()));
        bat.ServerDrop();
        Assert.False(Plugin.Instance.Effects.SupportHit(bat, target));
        bat.ServerPickup(holder.GetComponent<PlayerInventory>());
        // In Waiting the card does nothing, so the hit ragdolls, and an item used then does not
        // count after the return to NoBets.
        host.Manager.state = GameState.Waiting;
        host.Frames();
        UseUp(Give<Item>(14, mate));
        bat.UserCode_CmdHitPlayer__PlayerController__Single(target, 5);
        Assert.Equal(PlayerController.PlayerState.Ragdoll, target.State);
        host.Manager.state = GameState.NoBets;
        host.Frames();
        Assert.True(Plugin.Instance.Effects.SupportHit(bat, target));
        Assert.Equal("Heavy Weaponry: no used item to restore yet.", Notice(mate));
    }

    static DebtBag Pig(GameObject holder)
    {
        // Finds the pig through the item netId in the last pig wire sent to the holder.
        return NetworkServer.spawned[Host.Sent(holder, "pig").Last().item].GetComponent<DebtBag>();
    }

    [Fact]
    public void J17_PocketChangePigIsTheHoldersToSmashForTwoPercentOfTheQuota()
    {
        // The pig prefab id 20 is registered before Run, since the pig is spawned when the NoBets
        // state arrives.
        Prefab<DebtBag>(20);
        using Host host = Run("PocketChange", out GameObject holder, out GameObject mate);
        DebtBag pig = Pig(holder);
        // A new pig starts empty at the holder's x, hidden and scaled to 0.45, with a
        // MiniPigMaterial child.
        Assert.Equal(0, pig.money.value);
        Assert.Equal(holder.transform.position.x, pig.transform.position.x);
        Assert.False(pig.GetComponent<Renderer>().enabled);
        Assert.Equal(0.45f, pig.transform.localScale.x);
        Assert.NotNull(pig.transform.GetChild(0).GetComponent<MiniPigMaterial>());
        pig.ServerSuckToPipe();
        // Only the owner can pick the pig up, even after it was sucked to a pipe.
        Host.Interact(mate, pig);
        Assert.Null(pig.NetworkHolder);
        Host.Interact(holder, pig);
        Assert.Equal(holder.GetComponent<PlayerInventory>(), pig.NetworkHolder);
        pig.ServerDrop();
        // The teammate's smash destroys the pig and pays 2% of the 5000 quota: 1000 + 100 = 1100;
        // the teammate gets one pigGone wire.
        Give<Bat>(12, mate).UserCode_CmdHitItem__Item__Single(pig, 3);
        Assert.True(pig == null);
        Assert.Equal(1100, host.Money.balance.value);
        Assert.Single(Host.Sent(mate, "pigGone"));

        // Each new NoBets phase spawns a new pig, and going back to Waiting removes it.
        host.Manager.state = GameState.Waiting;
        host.Frames();
        host.Manager.state = GameState.NoBets;
        host.Frames();
        pig = Pig(holder);
        host.Manager.state = GameState.Waiting;
        host.Frames();
        Assert.True(pig == null);
    }

    [Fact]
    public void PigsPayOnlyInACasinoRunAndStillPayWhenTheOwnerHasLeft()
    {
        Prefab<DebtBag>(20);
        using Host host = Run("PocketChange", out GameObject holder, out GameObject mate);
        DebtBag pig = Pig(holder);
        // A smash in Round counts as handled but pays nothing.
        host.Manager.state = GameState.Round;
        Assert.True(Plugin.Instance.Effects.Smash(pig));
        Assert.Equal(1000, host.Money.balance.value);
        host.Manager.state = GameState.NoBets;
        // Destroying the owner's player object does not stop the payout; the smash pays 100 and
        // logs that the owner is gone.
        NetworkServer.Destroy(holder);
        Assert.True(Plugin.Instance.Effects.Smash(pig));
        Assert.Equal(1100, host.Money.balance.value);
        Assert.Contains("(owner no longer connected)", host.Log.ToString());
    }
}
