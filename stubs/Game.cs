// Stand-in for the casino game itself: its money type, managers, machines, players, items and
// menus, with plain working bodies. Where the game would decide something (a machine's outcome, a
// player walking), the host part calls or sets the member instead. Methods the plugin patches are
// declared on the class its patch names and kept from inlining, so the patch is always seen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Extensions;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public struct BigNumber
{
    public readonly double value;
    public BigNumber(double value) { this.value = value; }

    public static readonly BigNumber Zero = new BigNumber(0), One = new BigNumber(1), MaxValue = new BigNumber(double.MaxValue);
    public bool IsZero { get { return value == 0; } }

    public static implicit operator BigNumber(double value) { return new BigNumber(value); }
    public static BigNumber operator +(BigNumber a, BigNumber b) { return new BigNumber(a.value + b.value); }
    public static BigNumber operator -(BigNumber a, BigNumber b) { return new BigNumber(a.value - b.value); }
    public static BigNumber operator -(BigNumber a) { return new BigNumber(-a.value); }
    public static BigNumber operator *(BigNumber a, double b) { return new BigNumber(a.value * b); }
    public static BigNumber operator /(BigNumber a, double b) { return new BigNumber(a.value / b); }
    public static bool operator <(BigNumber a, BigNumber b) { return a.value < b.value; }
    public static bool operator >(BigNumber a, BigNumber b) { return a.value > b.value; }
    public static bool operator <=(BigNumber a, BigNumber b) { return a.value <= b.value; }
    public static bool operator >=(BigNumber a, BigNumber b) { return a.value >= b.value; }
    public static bool operator ==(BigNumber a, BigNumber b) { return a.value == b.value; }
    public static bool operator !=(BigNumber a, BigNumber b) { return a.value != b.value; }
    public override bool Equals(object other) { return other is BigNumber n && n == this; }
    public override int GetHashCode() { return value.GetHashCode(); }

    public static BigNumber Min(BigNumber a, BigNumber b) { return a < b ? a : b; }
    public static BigNumber Max(BigNumber a, BigNumber b) { return a > b ? a : b; }
    public static BigNumber Parse(string text) { return new BigNumber(double.Parse(text, CultureInfo.InvariantCulture)); }
    public string ToSaveString() { return value.ToString("R", CultureInfo.InvariantCulture); }
    public override string ToString() { return value.ToString("0.##", CultureInfo.InvariantCulture); }
}

public static class MoneyFormatter
{
    public static string FormatWithDollar(BigNumber amount, bool compact) { return "$" + amount.value.ToString("#,0.##", CultureInfo.InvariantCulture); }
}

public enum GameState { Waiting, Active, Round, NoBets }
public enum ChangeType { Gambling, Win, DEBT_BAG, Purchase }
public enum OrganType { LEFT_EYE, RIGHT_EYE, BODY, MOUTH }

namespace Extensions
{
    public class NetworkSingleton<T> : NetworkBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; private set; }
        protected virtual void Awake() { Instance = (T)this; }
    }
}

public class GameManager : NetworkSingleton<GameManager>
{
    public GameState state;
    public BigNumber currentQuota;
    public int currentFloor;
    public float RoundTimerRemaining;
    public bool RoundTimerEnabled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDay() { if (state == GameState.Waiting) state = GameState.Active; }
}

public class MoneyManager : NetworkSingleton<MoneyManager>
{
    public BigNumber balance;

    /// <summary>Changes the shared bank; refuses what would take it below zero.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryChangeBalance(BigNumber amount, PlayerProfile player, ChangeType type)
    {
        if (balance + amount < BigNumber.Zero) return false;
        balance += amount;
        return true;
    }
}

public class GameResultsManager : NetworkSingleton<GameResultsManager>
{
    public sealed class Result { public BigNumber stake, payout; public PlayerProfile player; }
    public readonly List<Result> results = new List<Result>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterResult(BigNumber stake, BigNumber payout, PlayerProfile player)
    {
        results.Add(new Result { stake = stake, payout = payout, player = player });
    }
}

public interface IInteractable { }

public class InteractableBase : NetworkBehaviour, IInteractable
{
    public PlayerInteract hoveredBy, heldBy;

    public virtual void ServerOnInteract(PlayerInteract player) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdOnInteract__PlayerInteract(PlayerInteract player) { ServerOnInteract(player); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdOnHover__PlayerInteract(PlayerInteract player) { hoveredBy = player; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdOnHold__PlayerInteract(PlayerInteract player) { heldBy = player; }
}

/// <summary>A casino machine. The host part decides each outcome by calling Payout.</summary>
public class GameBase : InteractableBase
{
    public BigNumber minBet = 1, maxBet = 100, currentBet = 1;
    public bool isPlaying;
    public PlayerProfile interactingPlayer;
    public TMP_Text[] casinoHelperTexts;
    BigNumber stake;

    public BigNumber MinBet { [MethodImpl(MethodImplOptions.NoInlining)] get { return minBet; } }
    public BigNumber MaxBet { [MethodImpl(MethodImplOptions.NoInlining)] get { return maxBet; } }

    protected virtual void Awake() { casinoHelperTexts = new[] { Label(transform, "HelperText") }; }

    internal static TMP_Text Label(Transform parent, string name)
    {
        GameObject node = new GameObject(name, typeof(RectTransform));
        node.transform.SetParent(parent, false);
        return node.AddComponent<TextMeshProUGUI>();
    }

    public void ServerSetBet(BigNumber bet) { currentBet = bet; }

    public override void ServerOnInteract(PlayerInteract player) { TryStartGame(player); }

    /// <summary>Refuses a bet outside MinBet..MaxBet or one the bank can't pay; charges it and remembers the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryStartGame(PlayerInteract player)
    {
        PlayerProfile profile = player.GetComponent<PlayerProfile>();
        if (isPlaying || currentBet < MinBet || currentBet > MaxBet) return false;
        if (!MoneyManager.Instance.TryChangeBalance(-currentBet, profile, ChangeType.Gambling)) return false;
        stake = currentBet;
        interactingPlayer = profile;
        isPlaying = true;
        return true;
    }

    /// <summary>Pays bet × multiplier, registers the result and ends the game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Payout(double multiplier)
    {
        BigNumber payout = stake * multiplier;
        if (payout > BigNumber.Zero) MoneyManager.Instance.TryChangeBalance(payout, interactingPlayer, ChangeType.Win);
        if (GameResultsManager.Instance != null) GameResultsManager.Instance.RegisterResult(stake, payout, interactingPlayer);
        isPlaying = false;
        interactingPlayer = null;
    }
}

public class Slots : GameBase
{
    public int casinoLevel;
}

public class HiLoSlider : MonoBehaviour
{
    public TMP_Text dicePercentageText;
}

public class HiLoGame : GameBase
{
    public HiLoSlider hiLoSlider;

    protected override void Awake()
    {
        base.Awake();
        GameObject slider = new GameObject("HiLoSlider");
        slider.transform.SetParent(transform, false);
        hiLoSlider = slider.AddComponent<HiLoSlider>();
        hiLoSlider.dicePercentageText = Label(slider.transform, "DicePercentage");
    }
}

public class Minesweeper : GameBase
{
    public TMP_Text multiplierText, minesCountText, potentialWinningText;

    protected override void Awake()
    {
        base.Awake();
        multiplierText = Label(transform, "Multiplier");
        minesCountText = Label(transform, "MinesCount");
        potentialWinningText = Label(transform, "PotentialWinning");
    }
}

/// <summary>A machine's bet keypad: each frame it writes the machine's limits into its label.</summary>
public class Keypad : MonoBehaviour
{
    public GameBase NetworkcasinoGame;
    public TMP_Text label;

    void Awake() { label = GameBase.Label(transform, "MinMaxBet"); }
    void Update() { if (NetworkcasinoGame != null) UpdateMinMaxBetText(NetworkcasinoGame.MinBet, NetworkcasinoGame.MaxBet); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMinMaxBetText(BigNumber min, BigNumber max)
    {
        label.text = MoneyFormatter.FormatWithDollar(min, false) + " - " + MoneyFormatter.FormatWithDollar(max, false);
    }
}

public class GameUI : MonoBehaviour
{
    public TMP_Text timerText;
    public GameObject contributionsHolder;

    void Awake()
    {
        timerText = GameBase.Label(transform, "Timer");
        contributionsHolder = new GameObject("Contributions");
        contributionsHolder.transform.SetParent(transform, false);
    }
}

/// <summary>Spawns a money-change popup for each change of the bank.</summary>
public class MoneyDisplayAndFeedbacks : MonoBehaviour
{
    BigNumber? shown;

    void Update()
    {
        if (MoneyManager.Instance == null) return;
        BigNumber balance = MoneyManager.Instance.balance;
        if (shown.HasValue && shown.Value != balance) SpawnMoneyChangeText(balance - shown.Value);
        shown = balance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnMoneyChangeText(BigNumber change)
    {
        GameBase.Label(transform, "MoneyChange").text = (change < BigNumber.Zero ? "-" : "+") + MoneyFormatter.FormatWithDollar(change < BigNumber.Zero ? -change : change, true);
    }
}

public class EscapeMenu : MonoBehaviour
{
    public bool _isOpen;
    public CanvasGroup _canvasGroup;

    void Awake()
    {
        GameObject group = new GameObject("Menu", typeof(RectTransform), typeof(CanvasGroup));
        group.transform.SetParent(transform, false);
        _canvasGroup = group.GetComponent<CanvasGroup>();
        GameBase.Label(group.transform, "Title").text = "PAUSED";
        new GameObject("Resume", typeof(RectTransform), typeof(Image), typeof(Button)).transform.SetParent(group.transform, false);
        Close();
    }

    public void Open() { _isOpen = true; _canvasGroup.alpha = 1; }
    public void Close() { _isOpen = false; _canvasGroup.alpha = 0; }
}

public class SaveManager : MonoBehaviour
{
    public string CurrentSaveName { get; set; }
}

public static class LocalSaveManager
{
    public static string SelectedSaveName { get; set; }
}

public class PlayerSettings : ScriptableObject
{
    public float maxSpeed, sprintMaxSpeed;
}

public class PlayerProfile : NetworkBehaviour
{
    public ulong steamId;
    public string playerName;
}

public class PlayerController : NetworkBehaviour
{
    public enum PlayerState { Alive, Ragdoll, Dead }
    public PlayerState State;
    public bool IsLocked;
    public PlayerSettings _ps;
    public Vector3 lastKnockback;

    /// <summary>Knocks the player down.</summary>
    public void ServerKnockback(Vector3 force, Vector3 point)
    {
        lastKnockback = force;
        State = PlayerState.Ragdoll;
    }
}

public class PlayerInteract : NetworkBehaviour
{
    public IInteractable target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTargetInteractable(IInteractable interactable) { target = interactable; }

    /// <summary>The interact input: interacts with the target, as the game's command does on the host.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnInteractEvent()
    {
        if (target is InteractableBase interactable && interactable != null) interactable.UserCode_CmdOnInteract__PlayerInteract(this);
    }
}

public class PlayerHead : NetworkBehaviour
{
    public Vector2 _lookInput;
    public float yaw, pitch;
    Vector2 look;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLook(Vector2 delta) { _lookInput = delta; }

    void Update()
    {
        GetInput();
        RotateHead();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void GetInput() { look = _lookInput; _lookInput = Vector2.zero; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RotateHead()
    {
        yaw += look.x;
        pitch -= look.y;
        look = Vector2.zero;
    }
}

public class PlayerInventory : NetworkBehaviour
{
    public readonly List<Item> items = new List<Item>();
    public void ServerRemoveItem(Item item) { items.Remove(item); }
}

public class PlayerOrgans : NetworkBehaviour { }

public class PlayerOrganData
{
    public bool leftEye = true, rightEye = true, body = true, mouth = true;
}

public class OrganManager : NetworkSingleton<OrganManager>
{
    readonly Dictionary<PlayerOrgans, PlayerOrganData> organs = new Dictionary<PlayerOrgans, PlayerOrganData>();

    public PlayerOrganData GetOrganData(PlayerOrgans player)
    {
        if (!organs.TryGetValue(player, out PlayerOrganData data)) organs[player] = data = new PlayerOrganData();
        return data;
    }

    public void ServerToggleOrgan(PlayerOrgans player, OrganType organ, bool present)
    {
        PlayerOrganData data = GetOrganData(player);
        if (organ == OrganType.LEFT_EYE) data.leftEye = present;
        else if (organ == OrganType.RIGHT_EYE) data.rightEye = present;
        else if (organ == OrganType.BODY) data.body = present;
        else data.mouth = present;
    }
}

public class SpawnBoxPlayerRagdollTrigger : MonoBehaviour
{
    public PlayerController assignedPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WakePlayerUp() { if (assignedPlayer != null) assignedPlayer.IsLocked = false; }
}

/// <summary>An item; interacting with it picks it up. The host part despawns a consumed or broken one.</summary>
public class Item : InteractableBase
{
    public PlayerInventory NetworkHolder;
    public string InteractableName, TooltipMessage;
    public int uses;

    public override void ServerOnInteract(PlayerInteract player) { ServerPickup(player.GetComponent<PlayerInventory>()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerPickup(PlayerInventory inventory)
    {
        if (inventory == null || NetworkHolder != null) return;
        NetworkHolder = inventory;
        inventory.items.Add(this);
    }

    public void ServerDrop()
    {
        if (NetworkHolder != null) NetworkHolder.ServerRemoveItem(this);
        NetworkHolder = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdUseItem__Boolean(bool pressed) { if (pressed) uses++; }
}

public class Bat : Item
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdHitPlayer__PlayerController__Single(PlayerController target, float force)
    {
        target.ServerKnockback(transform.forward * force, transform.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdHitItem__Item__Single(Item item, float force)
    {
        item.ServerDrop();
        item.transform.position += transform.forward * force;
    }
}

public class QuotaGun : Item
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdShootPlayer__PlayerController__Vector3__Vector3(PlayerController target, Vector3 origin, Vector3 direction)
    {
        target.ServerKnockback(direction, origin);
    }
}

public class DebtBag : Item
{
    public BigNumber money;
    public void ServerSetMoney(BigNumber amount) { money = amount; }

    /// <summary>The pipe pays the bag's money into the bank and takes the bag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerSuckToPipe()
    {
        MoneyManager.Instance.TryChangeBalance(money, null, ChangeType.DEBT_BAG);
        NetworkServer.Destroy(gameObject);
    }
}

public class MerchantBuyButton : InteractableBase
{
    public BigNumber price = 10;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ServerOnInteract(PlayerInteract player)
    {
        MoneyManager.Instance.TryChangeBalance(-price, player.GetComponent<PlayerProfile>(), ChangeType.Purchase);
    }
}

public class GachaMachine : InteractableBase
{
    public BigNumber price = 10;

    public override void ServerOnInteract(PlayerInteract player) { ServerBuyGacha(player); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerBuyGacha(PlayerInteract player)
    {
        MoneyManager.Instance.TryChangeBalance(-price, player.GetComponent<PlayerProfile>(), ChangeType.Purchase);
    }
}
