namespace AfterlifeArcade.Core.Economy;

/// <summary>
/// Who an Ectoplasm balance belongs to. A Steam account is the stable answer;
/// without one the network client id is, and the guest's display name is neither (it is
/// trivially renamed, so keying by it would inherit someone else's balance).
/// </summary>
public readonly struct PlayerKey : IEquatable<PlayerKey>
{
    public PlayerKey(ulong value, bool isSteam)
    {
        Value = value;
        IsSteam = isSteam;
    }

    public ulong Value { get; }
    public bool IsSteam { get; }

    /// <summary>From a roster member: Steam when they sent one, else their client id.</summary>
    public static PlayerKey From(ulong steamId, ulong clientId)
        => steamId != 0 ? new PlayerKey(steamId, true) : new PlayerKey(clientId, false);

    /// <summary>
    /// Both fields count. A Steam id and a client id with the same number are different accounts.
    /// </summary>
    public bool Equals(PlayerKey other) => Value == other.Value && IsSteam == other.IsSteam;

    public override bool Equals(object? obj) => obj is PlayerKey other && Equals(other);

    public override int GetHashCode() => System.HashCode.Combine(Value, IsSteam);

    /// <summary>
    /// The prefix keeps the two id spaces apart in logs, where the same number can stand for
    /// either.
    /// </summary>
    public override string ToString() => (IsSteam ? "steam:" : "client:") + Value;

    public static bool operator ==(PlayerKey a, PlayerKey b) => a.Equals(b);
    public static bool operator !=(PlayerKey a, PlayerKey b) => !a.Equals(b);
}
