/*
 * Models a roguelike upgrade system, from a fixed card catalog to per-player stat effects and the
 * offering of cards. PlayerUpgrades keeps how many copies of each card a player holds and turns
 * those counts into speed, size, payout and bet limits, plus a bet credit that builds up over
 * time. CardDealer draws three catalog cards by weighted rarity and checks unique cards against a
 * player's holdings. SelectionRound gives each of those three-card offers to one player id and
 * applies at most one choice per player through PlayerUpgrades.Grant. UpgradeProgress counts how
 * many picks each player may still make across runs.
 */
using System;
using System.Collections.Generic;

namespace RoguelikeUpgrades
{

    public sealed class Card
    {
        public readonly string Id;
        public readonly string Name;
        public readonly string Description;
        public readonly Rarity Rarity;
        public readonly bool Unique;

        public Card(string id, string name, Rarity rarity, bool unique, string description)
        {
            Id = id;
            Name = name;
            Rarity = rarity;
            Unique = unique;
            Description = description;
        }
    }

    /// <summary>
    /// Cards are found by Id through a linear search of All. Every rarity tier in All has at least
    /// one non-unique card, and CardDealer.Deal relies on that when it draws again.
    /// </summary>
    public static class Catalog
    {
        public static readonly Card[] All =
        {
            new Card("TaxTheRich", "Tax the Rich", Rarity.Common, true,
                "Teammates' profits fill your bet credit: 10% until it reaches the cheapest game's max bet, then 4%. Bets spend credit first. Slots more than one tier above your floor are locked."),
            new Card("TheGrinder", "The Grinder", Rarity.Common, true,
                "Winning payouts +30%. You can bet only 10% of each machine's normal maximum, with a $1 minimum cap. Your teammates keep their own limits."),
            new Card("SteadyPace", "Steady Pace", Rarity.Common, false,
                "Walk and sprint 10% faster for each copy of this card."),
            new Card("HouseMargin", "House Margin", Rarity.Common, false,
                "Winning payouts increase by 5% for each copy of this card."),
            new Card("Downsizing", "Downsizing", Rarity.Rare, true,
                "Become 10% smaller and gain +10% winning payouts. Also boosts Deep Pockets if you have it."),
            new Card("BlindMansBluff", "Blind Man's Bluff", Rarity.Rare, true,
                "Winning payouts +40%, but helpful odds, counts and game hints are hidden. Your actual odds of winning stay the same."),
            new Card("PocketChange", "Pocket Change", Rarity.Rare, true,
                "A piggy bank appears at your feet each casino run. Only you can pick it up. Drop it and smash it with a bat to add 2% of the current debt to the shared bank, credited to you."),
            new Card("DeepPockets", "Deep Pockets", Rarity.Rare, false,
                "Each copy makes you 15% smaller and adds the same amount to winning payouts. Both stop increasing at 40% size. With Downsizing, gain another +0.5% payout for every 1% smaller you are."),
            new Card("AdrenalineRush", "Adrenaline Rush", Rarity.Rare, false,
                "Walk and sprint 25% faster per copy. Each copy also reduces your maximum bet by 15% of its original limit."),
            new Card("TimeIsMoney", "Time is Money", Rarity.Legendary, true,
                "Winning payouts +20%. The timer disappears with less than 30 seconds left. Try to bet with less than 15 seconds left and the bet is cancelled: you lose a random available body part and get knocked down."),
            new Card("HeavyWeaponry", "Heavy Weaponry", Rarity.Legendary, true,
                "During casino runs, hit a teammate with a bat or quota gun to restore their last used item after it breaks or is consumed. It appears at their feet and can only be restored once. Hits cause no harm. You cannot buy items."),
            new Card("Overdrive", "Overdrive", Rarity.Legendary, false,
                "Winning payouts +50% per copy. Money-change popups and the player contribution display are hidden from you.")
        };

        public static Card Get(string id)
        {
            foreach (Card c in All) if (c.Id == id) return c;
            // Grant calls this, so granting an unknown id throws rather than adding a stack.
            throw new ArgumentException("Unknown card: " + id);
        }
    }

    /// <summary>
    /// Holds copy counts keyed by card Id, with zero for any card never granted.
    /// </summary>
    public sealed class PlayerUpgrades
    {
        private readonly Dictionary<string, int> stacks = new Dictionary<string, int>();
        public double BetCredit { get; private set; }
        public int Count(string id) { int n; return stacks.TryGetValue(id, out n) ? n : 0; }
        public bool Has(string id) { return Count(id) > 0; }

        public bool Grant(string id)
        {
            Card c = Catalog.Get(id);
            if (c.Unique && Has(id)) return false;
            // A unique card already held returns false above, so its count stays at 1. checked
            // throws OverflowException rather than wrapping past int.MaxValue.
            stacks[id] = checked(Count(id) + 1);
            return true;
        }

        /// <summary>
        /// For example, two SteadyPace copies and one AdrenalineRush copy give 1 + 0.20 + 0.25 =
        /// 1.45.
        /// </summary>
        public double SpeedMultiplier { get { return 1.0 + 0.10 * Count("SteadyPace") + 0.25 * Count("AdrenalineRush"); } }

        public double Scale
        {
            // Deep Pockets shrinks from 0.90 with Downsizing or 1.0 without it, and the result
            // never drops below 0.40. Five copies without Downsizing give 1.0 - 0.75 = 0.25, which
            // is raised to 0.40.
            get { return Math.Max(0.40, (Has("Downsizing") ? 0.90 : 1.0) - 0.15 * Count("DeepPockets")); }
        }

        /// <summary>
        /// All bonuses add to 1.0. The Deep Pockets term equals how far Scale fell below its base.
        /// With Downsizing and two Deep Pockets copies, Scale is 0.60, which gives 0.30 + 0.10 + (1
        /// - 0.60) * 0.50 = 0.60 over the base, so 1.60.
        /// </summary>
        public double PayoutMultiplier(bool blindRestrictionsActive)
        {
            return 1.0
                + ((Has("DeepPockets") ? (Has("Downsizing") ? 0.90 : 1.0) - Scale : 0.0))
                + 0.05 * Count("HouseMargin")
                + 0.50 * Count("Overdrive")
                + (Has("TheGrinder") ? 0.30 : 0.0)
                + (Has("Downsizing") ? 0.10 : 0.0)
                + (Has("TimeIsMoney") ? 0.20 : 0.0)
                + ((Has("BlindMansBluff") && blindRestrictionsActive) ? 0.40 : 0.0)
                + ((Has("Downsizing") && Has("DeepPockets")) ? ((1.0 - Scale) * 0.50) : 0.0);
        }

        public double MaxBet(double nativeMax, double quota)
        {
            Validate(nativeMax); Validate(quota);
            // The Grinder caps the bet at a tenth of nativeMax but never below 1, and never above
            // nativeMax. So 50 gives 5, 5 gives 1 and 0.5 gives 0.5.
            double b = Has("TheGrinder") ? Math.Min(nativeMax, Math.Max(1.0, nativeMax * .1)) : nativeMax;
            // Each Adrenaline Rush copy removes 15% of the limit worked out above. From seven
            // copies on the factor is clamped to zero.
            return b * Math.Max(0.0, 1.0 - .15 * Count("AdrenalineRush"));
        }

        /// <summary>
        /// Without TaxTheRich this returns after checking its inputs, so BetCredit stays unchanged.
        /// </summary>
        public void TeammateWon(double netWinnings, double cheapestGameMaxBet)
        {
            Validate(netWinnings);
            Validate(cheapestGameMaxBet);
            if (!Has("TaxTheRich")) return;
            // fast is the part of the winnings that credit at 10% until BetCredit reaches
            // cheapestGameMaxBet. For example, with credit 2, cap 10 and winnings 100, the gap of
            // 8 needs 80 at 10%, so credit gains 8 + 20 * 0.04 = 8.8. Credit at or above the cap
            // earns only 4%.
            double fast = Math.Min(netWinnings, Math.Max(0.0, cheapestGameMaxBet - BetCredit) / .10);
            BetCredit = Math.Min(double.MaxValue, BetCredit + fast * .10 + (netWinnings - fast) * .04);
        }

        /// <summary>
        /// Returns the part of the bet that credit did not cover. For example, a bet of 5 with
        /// credit 3 leaves credit at 0 and returns 2.
        /// </summary>
        public double CommitBet(double bet)
        {
            Validate(bet);
            double spent = Math.Min(bet, BetCredit);
            BetCredit -= spent;
            return bet - spent;
        }

        /// <summary>
        /// Both checks need timerEnabled and use strict less-than, so exactly 15 or 30 seconds does
        /// not trigger them.
        /// </summary>
        public bool IsLateBetForbidden(double seconds, bool timerEnabled) { return timerEnabled && Has("TimeIsMoney") && seconds < 15.0; }
        public bool HideTimer(double seconds, bool timerEnabled) { return timerEnabled && Has("TimeIsMoney") && seconds < 30.0; }
        /// <summary>
        /// Gives 2% of the value passed in, so 5000 gives 100. It gives 0 without PocketChange, but
        /// the input is still checked.
        /// </summary>
        public double PiggyReward(double quota) { Validate(quota); return Has("PocketChange") ? quota * 0.02 : 0.0; }

        private static void Validate(double n)
        {
            // Rejects NaN, infinities and negatives, and reports the parameter as "n" whichever
            // argument failed.
            if (double.IsNaN(n) || double.IsInfinity(n) || n < 0.0) throw new ArgumentOutOfRangeException("n");
        }
    }

    public sealed class CardDealer
    {
        private readonly Random random;
        /// <summary>
        /// The legendary weight is only kept inside total, because the draw falls to Legendary once
        /// d passes common + rare.
        /// </summary>
        private readonly double common, rare, total;
        public CardDealer(Random random, double common, double rare, double legendary)
        {
            if (random == null) throw new ArgumentNullException("random");
            // Each weight must be finite and non-negative, the sum must be positive, and the sum
            // must not overflow to infinity.
            if (!Valid(common) || !Valid(rare) || !Valid(legendary) || common + rare + legendary <= 0.0 || double.IsInfinity(common + rare + legendary))
                throw new ArgumentException("Invalid rarity weights");
            this.random = random; this.common = common; this.rare = rare; this.total = common + rare + legendary;
        }
        private static bool Valid(double n) { return !double.IsNaN(n) && !double.IsInfinity(n) && n >= 0.0; }

        public Card[] Deal(PlayerUpgrades player)
        {
            Card[] result = new Card[3];
            for (int i = 0; i < 3; i++)
            {
                double d = random.NextDouble() * total;
                // d lies in [0, total). With weights 60, 30 and 10, values below 60 pick Common,
                // values below 90 pick Rare, and the rest pick Legendary. A zero weight means its
                // tier is never picked.
                Rarity r = d < common ? Rarity.Common : d < common + rare ? Rarity.Rare : Rarity.Legendary;
                List<Card> pool = new List<Card>();
                foreach (Card c in Catalog.All) if (c.Rarity == r) pool.Add(c);
                Card picked = pool[random.Next(pool.Count)];
                // If the first pick is a unique card the player already holds, every unique card
                // of that tier is removed and the draw is made again. The three slots are drawn
                // independently, so one non-unique card can appear more than once.
                if (picked.Unique && player.Has(picked.Id))
                {
                    pool.RemoveAll(delegate(Card c) { return c.Unique; });
                    picked = pool[random.Next(pool.Count)];
                }
                result[i] = picked;
            }
            return result;
        }
    }

    /// <summary>
    /// Available starts at 1 and goes up by one each run. A player may earn picks until their
    /// earned count reaches Available.
    /// </summary>
    public sealed class UpgradeProgress
    {
        public int Available { get; private set; }
        private readonly Dictionary<ulong, int> earned = new Dictionary<ulong, int>();
        public UpgradeProgress() { Available = 1; }
        public void NextRun() { Available += 1; }
        public int Missing(ulong player) { int n; earned.TryGetValue(player, out n); return Math.Max(0, Available - n); }
        public bool Earn(ulong player)
        {
            if (Missing(player) == 0) return false;
            int n; earned.TryGetValue(player, out n); earned[player] = n + 1;
            return true;
        }
        public int Earned(ulong player) { int n; earned.TryGetValue(player, out n); return n; }
        /// <summary>
        /// Call this before RestoreEarned, because RestoreEarned checks count against the current
        /// Available.
        /// </summary>
        public void RestoreAvailable(int count) { if (count < 1) throw new ArgumentOutOfRangeException("count"); Available = count; }
        public void RestoreEarned(ulong player, int count)
        {
            if (count < 0 || count > Available) throw new ArgumentOutOfRangeException("count");
            earned[player] = count;
        }
    }

    public sealed class SelectionRound
    {
        /// <summary>
        /// Choices that carry any other epoch are rejected, so choices from an earlier round have
        /// no effect.
        /// </summary>
        public readonly int Epoch;
        private readonly Dictionary<uint, Card[]> offers = new Dictionary<uint, Card[]>();
        private readonly HashSet<uint> locked = new HashSet<uint>();
        public SelectionRound(int epoch) { Epoch = epoch; }
        public void Add(uint id, Card[] offer)
        {
            if (offer == null || offer.Length != 3) throw new ArgumentException("Three cards required");
            if (offers.ContainsKey(id)) throw new InvalidOperationException("Offer already dealt");
            // Stores a copy, so later changes to the caller's array do not change the offer.
            offers.Add(id, (Card[])offer.Clone());
        }
        public bool Choose(uint sender, uint claimedPlayer, int epoch, int index, PlayerUpgrades state)
        {
            // The sender must match claimedPlayer, must have an offer and must not have chosen
            // yet. index selects one of the three cards.
            if (sender != claimedPlayer || epoch != Epoch || index < 0 || index > 2 || locked.Contains(sender) || !offers.ContainsKey(sender)) return false;
            // If Grant refuses, for example for a unique card the player already holds, the player
            // stays unlocked and may choose again.
            if (!state.Grant(offers[sender][index].Id)) return false;
            locked.Add(sender);
            return true;
        }
        public void Remove(uint id) { offers.Remove(id); locked.Remove(id); }
        /// <summary>
        /// This is true when there are no offers. Remove drops a player from both sets, which keeps
        /// the two counts comparable.
        /// </summary>
        public bool Complete { get { return locked.Count == offers.Count; } }
    }

    [Serializable]
    public sealed class Wire
    {
        /// <summary>
        /// A flat serializable record with public fields. amount is held as a string rather than a
        /// number.
        /// </summary>
        public string kind;
        public int epoch;
        public uint player;
        public int index;
        public string[] cards;
        public string amount;
        public uint item;
        public string steamId;
    }
}
