namespace AfterlifeArcade.Core.Economy;

/// <summary>
/// The host's memory of what everyone holds. It answers two questions and
/// records everything else as history: what does this player have (the only
/// answer the shop is given), and who earned the most this round (Ghost of the
/// Day). A balance is never part of anyone else's message, so it never leaves
/// the host.
/// </summary>
public sealed class EctoLedger
{
    private readonly EctoConfig _cfg;
    private readonly Dictionary<PlayerKey, Account> _accounts = new();

    public EctoLedger(EctoConfig cfg)
    {
        _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
        // This coerces the caller's own instance, which Config hands back unchanged, so the caller
        // sees the clamped values too.
        _cfg.Validate();
    }

    public EctoConfig Config => _cfg;

    /// <summary>How many people are known, purse or no.</summary>
    public int Count => _accounts.Count;
    public IEnumerable<PlayerKey> Keys => _accounts.Keys;

    /// <summary>The last reason a balance was credited. Diagnostic only; nothing branches on it.</summary>
    public EctoReason LastReason { get; private set; }

    public bool Has(PlayerKey key) => _accounts.ContainsKey(key);

    /// <summary>A never-seen player gets an account with the starter grant on first read:
    /// reading the balance must not depend on having earned one.</summary>
    public int Balance(PlayerKey key) => Get(key).Balance;

    /// <summary>This round's running total, for the scoreboard tally.</summary>
    public int RoundEarned(PlayerKey key) => _accounts.TryGetValue(key, out var a) ? a.RoundEarned : 0;

    public void Credit(PlayerKey key, int amount, EctoReason reason)
    {
        // Zero and negative credits change nothing: no account is created and LastReason stays as
        // it was.
        if (amount <= 0) return;
        var a = Get(key);
        // The sum is done in long and clamped, so a balance near int.MaxValue stays there instead
        // of wrapping negative.
        a.Balance = Sat(a.Balance + (long)amount);
        a.RoundEarned = Sat(a.RoundEarned + (long)amount);
        LastReason = reason;
    }

    /// <summary>
    /// Take a purchase. The shop does not gate on a local balance any more and
    /// trusts the host's reply rather: this is the only place the price is
    /// actually paid.
    /// </summary>
    public bool TryDebit(PlayerKey key, int amount)
    {
        if (amount <= 0) return false;
        // Even a refused debit creates the account with the starter grant.
        var a = Get(key);
        if (a.Balance < amount) return false;
        a.Balance -= amount;
        // A purchase counts against this round's earnings.
        a.RoundEarned = Sat(a.RoundEarned - (long)amount);
        return true;
    }

    /// <summary>
    /// A round begins: the Day's tally resets and a balance sitting under the
    /// floor is topped up. Everyone known is refreshed, not only the players of
    /// this round.
    /// </summary>
    public void BeginRound()
    {
        foreach (var a in _accounts.Values)
        {
            a.RoundEarned = 0;
            // The balance is set to TopUp, not raised by it. With Floor 10 and TopUp 20, a balance
            // of 3 becomes 20, not 23.
            if (a.Balance < _cfg.Floor) a.Balance = _cfg.TopUp;
        }
    }

    /// <summary>
    /// Who the Ghost of the Day is: the most Ecto earned THIS round, ties all
    /// named. Ordered by the key so the answer is the same wherever it is asked.
    /// </summary>
    public List<PlayerKey> GhostOfTheDay()
    {
        int best = 0;
        var winners = new List<PlayerKey>();
        foreach (var kv in _accounts)
        {
            int e = kv.Value.RoundEarned;
            // Only positive earners qualify, so a round where nobody earned yields an empty list.
            if (e <= 0) continue;
            if (e > best) { best = e; winners.Clear(); winners.Add(kv.Key); }
            else if (e == best) winners.Add(kv.Key);
        }
        // Dictionary enumeration order is not a promise, so winners sort by Value and then by
        // IsSteam, with client keys first.
        winners.Sort((a, b) => a.Value != b.Value ? a.Value.CompareTo(b.Value) : a.IsSteam.CompareTo(b.IsSteam));
        return winners;
    }

    private Account Get(PlayerKey key)
    {
        if (!_accounts.TryGetValue(key, out var a))
        {
            a = new Account { Balance = _cfg.StartBalance };
            _accounts[key] = a;
        }
        return a;
    }

    private static int Sat(long v) => (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, v));

    private sealed class Account
    {
        public int Balance;
        public int RoundEarned;
    }
}
