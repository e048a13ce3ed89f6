namespace AfterlifeArcade.Core.Economy;

/// <summary>
/// Tunables of the Ectoplasm economy.
/// </summary>
public sealed class EctoConfig
{
    /// <summary>The starter grant: a new player arrives with enough to play on.</summary>
    public int StartBalance { get; set; } = 100;

    /// <summary>The per-round floor. A balance below it is topped up as a round begins:
    /// bad luck is not permanent while a round is live.</summary>
    public int Floor { get; set; } = 10;

    /// <summary>What a top-up gives; never less than the floor.</summary>
    public int TopUp { get; set; } = 20;

    /// <summary>Coerce nonsense so no other code has to.</summary>
    public void Validate()
    {
        if (StartBalance < 0) StartBalance = 0;
        if (Floor < 0) Floor = 0;
        // Floor is clamped first, so TopUp is compared against the coerced value. Example: Floor
        // -5 and TopUp -10 become 0 and 0.
        if (TopUp < Floor) TopUp = Floor; // A top-up under the floor is no top-up at all.
    }
}
