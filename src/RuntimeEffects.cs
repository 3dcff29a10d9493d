/*
 * Implements server-driven upgrade effects for a Mirror-networked casino game. It tracks
 * per-player credit under a stable key, spawns owner-only piggy-bank items from the registered
 * DebtBag prefab, restores a player's last used item when a HeavyWeaponry holder hits them, and
 * hides interface elements for some upgrades. The server changes state and mirrors it to clients
 * as Wire messages through plugin.SendOwner and Plugin.SendAll, which Handle applies on the
 * receiving side. Sync brings a joining connection up to date, Tick drives the periodic work each
 * frame, and Reset puts back every hidden element before clearing all state.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace RoguelikeUpgrades {
 /// <summary>
 /// Marker component added to restored clones; RememberUsedItem reads it so an item restored once
 /// cannot be restored again.
 /// </summary>
 public sealed class HeavyWeaponryRestoredItem : MonoBehaviour { }
 /// <summary>
 /// Credit balances keyed by Key(), so a player's balance follows their Steam ID across network IDs
 /// when one is known.
 /// </summary>
 internal sealed class RuntimeEffects { readonly Dictionary<ulong, BigNumber>credit=new();
 /// <summary>
 /// Snapshot of a used item: its network ID shows whether the object still exists, and its asset ID
 /// finds the prefab to clone.
 /// </summary>
 sealed class UsedItem{internal uint NetId;internal uint AssetId;internal bool AlreadyRestored;}
 /// <summary>
 /// Last used item per holder, keyed by Key() of the holder's netId; a newer press overwrites the
 /// older entry.
 /// </summary>
 readonly Dictionary<ulong,UsedItem>lastUsedItems=new();
 /// <summary>
 /// pigs maps pig netId to owner netId; pigInstances holds Unity instance IDs, which are known
 /// before Spawn assigns a netId; pigVisuals lists pigs whose model is already built; masked and
 /// objectMasks keep each hidden element's original state, while wanted and wantedObjects are
 /// rebuilt every tick.
 /// </summary>
 readonly Plugin plugin;readonly Dictionary<uint,uint>pigs=new();readonly HashSet<int>pigInstances=new();readonly HashSet<uint>pigVisuals=new();readonly HashSet<ulong>spawnedThisRun=new();readonly Dictionary<Behaviour,bool>masked=new();readonly HashSet<Behaviour>wanted=new();readonly Dictionary<GameObject,bool>objectMasks=new();readonly HashSet<GameObject>wantedObjects=new();
 /// <summary>
 /// Records an item only on a press, on the server, during NoBets, and only when it is held;
 /// DebtBags, pigs and items without a nonzero asset ID are ignored.
 /// </summary>
 internal void RememberUsedItem(Item item,bool pressed){if(!pressed||!Mirror.NetworkServer.active||GameManager.Instance==null||GameManager.Instance.state!=GameState.NoBets||item==null||item.NetworkHolder==null||item is DebtBag||IsPig(item))return; var id=item.GetComponent<Mirror.NetworkIdentity>(); if(id==null||id.assetId==0)return; lastUsedItems[Key(item.NetworkHolder.netId)]=new(){NetId=item.netId,AssetId=id.assetId,AlreadyRestored=item.GetComponent<HeavyWeaponryRestoredItem>()!=null};}
 /// <summary>
 /// Each check ends with a notice to the victim, and a restore happens only if the saved netId is
 /// no longer spawned. The clone appears 0.8 units ahead of the victim and 0.3 units up, carries
 /// the marker, and the entry is removed, so one use allows one restore.
 /// </summary>
 void RestoreUsedItem(PlayerController victim){ulong holderKey=Key(victim.netId); if(!lastUsedItems.TryGetValue(holderKey,out var saved)){Tell(victim.netId,"Heavy Weaponry: no used item to restore yet.");return;} if(saved.AlreadyRestored){Tell(victim.netId,"Heavy Weaponry: restored items cannot be restored again.");return;} if(Mirror.NetworkServer.spawned.ContainsKey(saved.NetId)){Tell(victim.netId,"Heavy Weaponry: your last used item still exists.");return;} if(!Mirror.NetworkClient.prefabs.TryGetValue(saved.AssetId,out var prefab)||prefab==null||prefab.GetComponent<Item>()==null){Tell(victim.netId,"Heavy Weaponry: item prefab unavailable.");return;} var clone=UnityEngine.Object.Instantiate(prefab,victim.transform.position+victim.transform.forward*0.8f+Vector3.up*0.3f,Quaternion.identity); clone.AddComponent<HeavyWeaponryRestoredItem>();Mirror.NetworkServer.Spawn(clone); lastUsedItems.Remove(holderKey); Tell(victim.netId,"Heavy Weaponry: your last used item was restored at your feet."); plugin.Log("Heavy Weaponry restored item asset "+saved.AssetId+" for player "+victim.netId+".");}
 /// <summary>
 /// Binds the two config entries; TaxSlotLevelOffset defaults to 1 and OfferCards to an empty
 /// string.
 /// </summary>
 internal RuntimeEffects(Plugin p){plugin=p;TaxSlotLevelOffset=p.Config.Bind("Balance","TaxSlotLevelOffset",1,"Tax the Rich blocks slot machines above current floor plus this offset.");TestOffers=p.Config.Bind("Testing","OfferCards","","Optional exact three comma-separated card IDs for private testing. Leave blank for normal random offers.");}
 /// <summary>
 /// Reads a field by name from the object's runtime type through reflection, so private game fields
 /// can be read; a null object gives null.
 /// </summary>
 internal static object Field(object obj,string name)=>obj==null?null:AccessTools.Field(obj.GetType(),name).GetValue(obj);
 internal static PlayerProfile Profile(GameBase game)=>(PlayerProfile)Field(game,"interactingPlayer");
 /// <summary>
 /// Uses the server's spawned table when the server is active, otherwise the client's. A spawned
 /// identity with a PlayerProfile whose steamId is nonzero gives that steamId; any other case falls
 /// back to the raw netId.
 /// </summary>
 internal static ulong Key(uint id){IDictionary<uint,Mirror.NetworkIdentity>spawned=Mirror.NetworkServer.active?Mirror.NetworkServer.spawned:Mirror.NetworkClient.spawned;return spawned.TryGetValue(id,out var identity)&&identity!=null&&identity.TryGetComponent<PlayerProfile>(out var p)&&p.steamId!=0?p.steamId:id;}
 /// <summary>
 /// Players without an entry have zero credit.
 /// </summary>
 internal BigNumber Credit(uint id)=>credit.TryGetValue(Key(id),out var v)?v:BigNumber.Zero;
 /// <summary>
 /// The stored value is clamped at zero, and on the server the new amount is sent to the owning
 /// client as a save string.
 /// </summary>
 internal void SetCredit(uint id,BigNumber value){credit[Key(id)]=BigNumber.Max(BigNumber.Zero,value);if(Mirror.NetworkServer.active)plugin.SendOwner(id,new Wire{kind="credit",player=id,amount=value.ToSaveString()});}
 /// <summary>
 /// Matches by instance ID or by netId, so a pig is recognised on the server before it is spawned
 /// and on clients once a "pig" message arrives.
 /// </summary>
 internal bool IsPig(Item item)=>item!=null&&(pigInstances.Contains(item.GetInstanceID())||pigs.ContainsKey(item.netId));
 /// <summary>
 /// Anyone may pick up an item that is not a pig, while a pig may be picked up only by the player
 /// recorded as its owner.
 /// </summary>
 internal bool MayPickup(Item item,uint player)=>!pigs.TryGetValue(item.netId,out var owner)||owner==player;
 /// <summary>
 /// Blocks a slot machine only for TaxTheRich holders. With floor 3 and offset 1, casinoLevel 5 is
 /// blocked and 4 is allowed.
 /// </summary>
 internal bool SlotBlocked(GameBase game,PlayerUpgrades state)=>state.Has("TaxTheRich")&&game is Slots&&GameManager.Instance!=null&&(int)Field(game,"casinoLevel")>GameManager.Instance.currentFloor+TaxSlotLevelOffset.Value;
 /// <summary>
 /// On the server the notice is sent to the player's connection. Without an active server it is
 /// shown locally for 4 seconds of unscaled time, and Tick clears it afterwards.
 /// </summary>
 internal void Tell(uint player,string text){if(Mirror.NetworkServer.active)plugin.SendOwner(player,new Wire{kind="notice",player=player,amount=text});else{NoticeText=text;noticeUntil=Time.unscaledTime+4;}}
 /// <summary>
 /// Applies server messages on the receiving side and returns false for an unknown kind. For
 /// "resetItem", the cooldown is reset only when the local player is the item's holder.
 /// </summary>
 internal bool Handle(Wire wire){if(wire.kind=="credit")credit[Key(wire.player)]=BigNumber.Parse(wire.amount);else if(wire.kind=="pig")pigs[wire.item]=wire.player;else if(wire.kind=="pigGone"){pigs.Remove(wire.item);pigVisuals.Remove(wire.item);}else if(wire.kind=="resetItem"){if(Mirror.NetworkClient.spawned.TryGetValue(wire.item,out var identity)){var item=identity.GetComponent<Item>();if(item!=null&&item.NetworkHolder!=null&&item.NetworkHolder.isLocalPlayer)ResetCooldown(item);}}else if(wire.kind=="notice"){NoticeText=wire.amount;noticeUntil=Time.unscaledTime+4;}else return false;return true;}
 /// <summary>
 /// Sends a connection its own credit and every known pig owner, so a late joiner can apply pig
 /// visuals and pickup rules.
 /// </summary>
 internal void Sync(Mirror.NetworkConnectionToClient connection){if(connection.identity==null)return;uint id=connection.identity.netId;connection.Send(Plugin.Packet(new(){kind="credit",player=id,amount=Credit(id).ToSaveString()}));foreach(var pig in pigs)connection.Send(Plugin.Packet(new(){kind="pig",player=pig.Value,item=pig.Key}));}
 /// <summary>
 /// Runs on both server and client. A change of game state is seen once per change through
 /// previousState. Entering NoBets clears the per-run pig spawn record. Leaving it, on the server
 /// only, destroys pigs and forgets used items. Game scanning and pig spawning are throttled to
 /// every 0.25 seconds, but masks are applied every frame so the game cannot re-enable a hidden
 /// element for long.
 /// </summary>
 internal void Tick(){if(!Mirror.NetworkServer.active&&!Mirror.NetworkClient.active)return;var gm=UnityEngine.Object.FindAnyObjectByType<GameManager>();if(gm==null)return;if(previousState!=gm.state){if(gm.state==GameState.NoBets)spawnedThisRun.Clear();else if(Mirror.NetworkServer.active){ClearPigs();lastUsedItems.Clear();}previousState=gm.state;}if(Time.unscaledTime>=nextScan){nextScan=Time.unscaledTime+0.25f;games=UnityEngine.Object.FindObjectsByType<GameBase>(FindObjectsSortMode.None);if(Mirror.NetworkServer.active&&gm.state==GameState.NoBets&&games.Length>0)SpawnPigs();ApplyPigVisuals();}CollectMasks(gm);foreach(var item in masked)if(item.Key!=null)item.Key.enabled=false;foreach(var item in objectMasks)if(item.Key!=null)item.Key.SetActive(false);if(Time.unscaledTime>noticeUntil)NoticeText=null;}
 /// <summary>
 /// Rebuilds the wanted sets from the local player's upgrades. BlindMansBluff hides helper texts
 /// and the odds fields of HiLo and Minesweeper, HideTimer hides the timer, and Overdrive hides the
 /// contributions bar.
 /// </summary>
 void CollectMasks(GameManager gm){wanted.Clear();wantedObjects.Clear();if(Mirror.NetworkClient.localPlayer!=null){var state=plugin.State(Mirror.NetworkClient.localPlayer.netId);if(state.Has("BlindMansBluff")){foreach(var game in games){if(Field(game,"casinoHelperTexts") is TMPro.TMP_Text[] texts)foreach(var text in texts)if(text!=null)wanted.Add(text);if(game is HiLoGame&&Field(game,"hiLoSlider") is HiLoSlider slider)MaskField(slider,"dicePercentageText");if(game is Minesweeper){MaskField(game,"multiplierText");MaskField(game,"minesCountText");MaskField(game,"potentialWinningText");}}}var gameUi=UnityEngine.Object.FindAnyObjectByType<GameUI>();if(gameUi!=null){if(state.HideTimer(gm.RoundTimerRemaining,gm.RoundTimerEnabled))MaskField(gameUi,"timerText");if(state.Has("Overdrive")&&Field(gameUi,"contributionsHolder") is GameObject bar)wantedObjects.Add(bar);}}
 // Restores and drops entries that are no longer wanted or were destroyed, gathering them in a
 // list first because a dictionary cannot change while it is enumerated. New entries store their
 // state before Tick turns them off, so the value saved is the game's own.
 var removeBehaviour=new List<Behaviour>();foreach(var pair in masked)if(pair.Key==null||!wanted.Contains(pair.Key)){if(pair.Key!=null)pair.Key.enabled=pair.Value;removeBehaviour.Add(pair.Key);}foreach(var item in removeBehaviour)masked.Remove(item);foreach(var item in wanted)if(!masked.ContainsKey(item))masked[item]=item.enabled;var removeObject=new List<GameObject>();foreach(var pair in objectMasks)if(pair.Key==null||!wantedObjects.Contains(pair.Key)){if(pair.Key!=null)pair.Key.SetActive(pair.Value);removeObject.Add(pair.Key);}foreach(var item in removeObject)objectMasks.Remove(item);foreach(var item in wantedObjects)if(!objectMasks.ContainsKey(item))objectMasks[item]=item.activeSelf;}
 /// <summary>
 /// Adds a field to the hidden set only when it holds a Behaviour; other values are skipped.
 /// </summary>
 void MaskField(object instance,string name){if(Field(instance,name) is Behaviour field)wanted.Add(field);}
 /// <summary>
 /// BetLimits.Raw is set so MinBet and MaxBet are read unmodified, and finally always clears it. On
 /// equal minimum bets the lower maximum wins: (10, 100) and (10, 50) give 50. With no games the
 /// result is zero.
 /// </summary>
 internal BigNumber CheapestMax(){GameBase cheap=null;BigNumber min=BigNumber.MaxValue;BetLimits.Raw=true;try{foreach(var game in games){if(game==null)continue;BigNumber bet=game.MinBet;if(bet<min||(bet==min&&cheap!=null&&game.MaxBet<cheap.MaxBet)){min=bet;cheap=game;}}return cheap!=null?cheap.MaxBet:BigNumber.Zero;}finally{BetLimits.Raw=false;}}
 /// <summary>
 /// Acts only on a net win. Every other connected player with TaxTheRich earns credit from payout
 /// minus stake, capped through the cheapest table's maximum bet.
 /// </summary>
 internal void RecordWin(BigNumber stake,BigNumber payout,PlayerProfile winner){if(!Mirror.NetworkServer.active||winner==null||payout<=stake)return;BigNumber cheap=CheapestMax();foreach(var connection in Mirror.NetworkServer.connections.Values){if(connection.identity==null||connection.identity.netId==winner.netId)continue;uint id=connection.identity.netId;if(plugin.State(id).Has("TaxTheRich"))SetCredit(id,NativeFinance.EarnCredit(Credit(id),payout-stake,cheap));}}
 /// <summary>
 /// Returns true once the hit is treated as a support hit, and the attacker is told the check ran
 /// even when the restore was refused.
 /// </summary>
 internal bool SupportHit(Item weapon,PlayerController victim){if(!Mirror.NetworkServer.active||GameManager.Instance==null||GameManager.Instance.state!=GameState.NoBets||weapon==null||weapon.NetworkHolder==null||victim==null||victim.netId==weapon.NetworkHolder.netId||!plugin.State(weapon.NetworkHolder.netId).Has("HeavyWeaponry"))return false;RestoreUsedItem(victim);Tell(weapon.NetworkHolder.netId,"Heavy Weaponry: teammate item restoration checked.");return true;}
 /// <summary>
 /// Pushes the last shot and charge times an hour into the past and zeroes CooldownTimer. A field
 /// is written only if it exists and is a float.
 /// </summary>
 static void ResetCooldown(Item item){var field=AccessTools.Field(item.GetType(),"_lastShootTime");if(field!=null&&field.FieldType==typeof(float))field.SetValue(item,Time.time-3600);field=AccessTools.Field(item.GetType(),"_lastChargeTime");if(field!=null&&field.FieldType==typeof(float))field.SetValue(item,Time.time-3600);field=AccessTools.Field(item.GetType(),"CooldownTimer");if(field!=null&&field.FieldType==typeof(float))field.SetValue(item,0f);}
 /// <summary>
 /// Removes one organ picked at random from the eyes, body and mouth that are still present, then
 /// knocks the player upward. The knockback happens even when no organ data exists.
 /// </summary>
 internal void Punish(PlayerInteract interact){var controller=interact.GetComponent<PlayerController>();var organs=interact.GetComponent<PlayerOrgans>();var manager=OrganManager.Instance;if(controller==null)return;if(manager!=null&&organs!=null){PlayerOrganData data=manager.GetOrganData(organs);if(data!=null){var options=new List<OrganType>();if(data.leftEye)options.Add(OrganType.LEFT_EYE);if(data.rightEye)options.Add(OrganType.RIGHT_EYE);if(data.body)options.Add(OrganType.BODY);if(data.mouth)options.Add(OrganType.MOUTH);if(options.Count>0)manager.ServerToggleOrgan(organs,options[UnityEngine.Random.Range(0,options.Count)],false);}}controller.ServerKnockback(Vector3.up*2,Vector3.zero);Tell(controller.netId,"Time is Money: late bet voided.");}
 /// <summary>
 /// Spawns at most one pig per stable key per run, since Tick clears spawnedThisRun on entering
 /// NoBets. The first registered DebtBag prefab is used, and a missing prefab is logged once and
 /// retried on later scans. The instance ID is recorded before Spawn, while pigs is keyed by the
 /// netId that Spawn assigns.
 /// </summary>
 void SpawnPigs(){foreach(var connection in Mirror.NetworkServer.connections.Values){if(connection.identity==null||!connection.isReady)continue;uint owner=connection.identity.netId;ulong stable=Key(owner);if(spawnedThisRun.Contains(stable)||!plugin.State(owner).Has("PocketChange"))continue;var player=connection.identity.GetComponent<PlayerController>();if(player==null||player.IsLocked)continue;GameObject prefab=null;foreach(var registered in Mirror.NetworkClient.prefabs.Values)if(registered!=null&&registered.GetComponent<DebtBag>()!=null){prefab=registered;break;}if(prefab==null){if(!warnedPigPrefab){warnedPigPrefab=true;plugin.Log("Pocket Change: no registered DebtBag prefab yet; will retry.");}continue;}var clone=UnityEngine.Object.Instantiate(prefab,player.transform.position+player.transform.forward*0.8f+Vector3.up*0.3f,Quaternion.identity);var bag=clone.GetComponent<DebtBag>();pigInstances.Add(bag.GetInstanceID());Mirror.NetworkServer.Spawn(clone);bag.ServerSetMoney(BigNumber.Zero);pigs[bag.netId]=owner;spawnedThisRun.Add(stable);Plugin.SendAll(new Wire{kind="pig",player=owner,item=bag.netId});plugin.Log("Pocket Change pig spawned for player "+owner+" (item "+bag.netId+").");}}
 /// <summary>
 /// Returns true for every pig so the caller treats it as handled, but pays out only during NoBets
 /// for a known pig. A held pig is dropped and removed from its holder before being destroyed. The
 /// reward is 2% of the quota, so a quota of 1000 gives 20, and the owner's profile is null if they
 /// left.
 /// </summary>
 internal bool Smash(Item item){if(!Mirror.NetworkServer.active||!IsPig(item))return false;if(GameManager.Instance==null||MoneyManager.Instance==null||GameManager.Instance.state!=GameState.NoBets)return true;uint id=item.netId;if(!pigs.TryGetValue(id,out uint owner))return true;PlayerProfile profile=Mirror.NetworkServer.spawned.TryGetValue(owner,out var identity)&&identity!=null?identity.GetComponent<PlayerProfile>():null;if(item.NetworkHolder!=null){var holder=item.NetworkHolder;item.ServerDrop();holder.ServerRemoveItem(item);}pigs.Remove(id);pigInstances.Remove(item.GetInstanceID());pigVisuals.Remove(id);BigNumber reward=GameManager.Instance.currentQuota*0.02;MoneyManager.Instance.TryChangeBalance(reward,profile,ChangeType.DEBT_BAG);Plugin.SendAll(new Wire{kind="pigGone",item=id});Mirror.NetworkServer.Destroy(item.gameObject);plugin.Log("Pocket Change smashed: bank +"+reward+"; credited owner "+owner+(profile==null?" (owner no longer connected)":""));return true;}
 /// <summary>
 /// A "pigGone" message goes out for every tracked ID even when its object is already gone, so
 /// clients drop their ownership record too.
 /// </summary>
 void ClearPigs(){var ids=new List<uint>(pigs.Keys);foreach(var id in ids){if(Mirror.NetworkServer.spawned.TryGetValue(id,out var identity)&&identity!=null){var item=identity.GetComponent<Item>();if(item!=null)pigInstances.Remove(item.GetInstanceID());Mirror.NetworkServer.Destroy(identity.gameObject);}Plugin.SendAll(new Wire{kind="pigGone",item=id});}pigs.Clear();pigVisuals.Clear();}
 /// <summary>
 /// Runs on server and clients, building the model once per pig netId. It hides the original
 /// renderers, shrinks the object to 0.45, and builds a body, head, snout, four legs, two ears,
 /// eyes and a slot from primitives. The Lit shader falls back to Standard.
 /// </summary>
 void ApplyPigVisuals(){foreach(var pair in pigs){var spawned=Mirror.NetworkServer.active?Mirror.NetworkServer.spawned:Mirror.NetworkClient.spawned;if(!spawned.TryGetValue(pair.Key,out var identity)||identity==null||pigVisuals.Contains(pair.Key))continue;var item=identity.GetComponent<Item>();if(item==null)continue;pigVisuals.Add(pair.Key);pigInstances.Add(item.GetInstanceID());item.InteractableName="Pocket Change";item.TooltipMessage="Owner-only mini piggy bank. Smash with a bat for 2% of debt.";foreach(var renderer in item.GetComponentsInChildren<Renderer>(true))renderer.enabled=false;identity.transform.localScale=Vector3.one*0.45f;var mat=new Material(Shader.Find("Universal Render Pipeline/Lit")??Shader.Find("Standard"));mat.color=new Color(0.95f,0.55f,0.65f);var piggy=new GameObject("MiniPiggy");piggy.transform.SetParent(identity.transform,false);Part(piggy.transform,PrimitiveType.Sphere,new Vector3(0,0.5f,0),new Vector3(1.4f,0.9f,0.8f),mat);Part(piggy.transform,PrimitiveType.Sphere,new Vector3(0.65f,.55f,0),new Vector3(.6f,.6f,.6f),mat);Part(piggy.transform,PrimitiveType.Cube,new Vector3(0.97f,.53f,0),new Vector3(.18f,.22f,.3f),mat);for(int i=0;i<4;i++)Part(piggy.transform,PrimitiveType.Cylinder,new Vector3(i<2?-.4f:.4f,.1f,i%2==0?-.25f:.25f),new Vector3(.2f,.18f,.2f),mat);for(int i=0;i<2;i++)Part(piggy.transform,PrimitiveType.Cube,new Vector3(.55f,.88f,i==0?-.2f:.2f),new Vector3(.14f,.25f,.2f),mat);var dark=new Material(mat);dark.color=new Color(.08f,.06f,.06f);for(int i=0;i<2;i++)Part(piggy.transform,PrimitiveType.Sphere,new Vector3(.82f,.68f,i==0?-.23f:.23f),Vector3.one*.09f,dark);Part(piggy.transform,PrimitiveType.Cube,new Vector3(0,.955f,0),new Vector3(.35f,.025f,.055f),dark);var materials=piggy.AddComponent<MiniPigMaterial>();materials.Material=mat;materials.Detail=dark;}}
 /// <summary>
 /// Disables the collider at once because Destroy only takes effect later in the frame.
 /// sharedMaterial lets all parts use one material instance.
 /// </summary>
 static void Part(Transform parent,PrimitiveType type,Vector3 position,Vector3 scale,Material material){var part=GameObject.CreatePrimitive(type);part.transform.SetParent(parent,false);part.transform.localPosition=position;part.transform.localScale=scale;var col=part.GetComponent<Collider>();col.enabled=false;UnityEngine.Object.Destroy(col);part.GetComponent<Renderer>().sharedMaterial=material;}
 /// <summary>
 /// Restores every hidden element before the dictionaries are cleared. Networked pigs are destroyed
 /// only on the server, and a null previousState makes the next Tick treat the state as new.
 /// </summary>
 internal void Reset(){lastUsedItems.Clear();foreach(var item in masked)if(item.Key!=null)item.Key.enabled=item.Value;foreach(var item in objectMasks)if(item.Key!=null)item.Key.SetActive(item.Value);objectMasks.Clear();wantedObjects.Clear();masked.Clear();wanted.Clear();credit.Clear();if(Mirror.NetworkServer.active)ClearPigs();pigs.Clear();pigInstances.Clear();pigVisuals.Clear();spawnedThisRun.Clear();previousState=null;games=Array.Empty<GameBase>();}
 /// <summary>
 /// noticeUntil and nextScan are unscaled times. previousState starts null, so the first Tick
 /// always runs the state-change branch.
 /// </summary>
 internal readonly ConfigEntry<int>TaxSlotLevelOffset;internal readonly ConfigEntry<string>TestOffers;internal string NoticeText;float noticeUntil;float nextScan;bool warnedPigPrefab;GameState? previousState;GameBase[]games=Array.Empty<GameBase>();}
}
