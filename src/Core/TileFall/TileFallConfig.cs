/*
 * Holds the settings of a grid match, offers Dodge and Tag presets that override only a few
 * defaults, derives tick length and bucket size, and range-checks everything in Validate. Neither
 * the presets nor the setters call Validate, so a caller has to run it before use; several of its
 * limits match what SnapshotCodec can carry.
 */
using System;

namespace AfterlifeArcade.Core.TileFall;

public sealed class TileFallConfig
{
    public GridMode Mode { get; set; }
    public int Width { get; set; } = 10;
    public int Height { get; set; } = 10;

    /// <summary>Simulation ticks per second.</summary>
    public int TickRate { get; set; } = 20;
    /// <summary>Ticks a tile spends cracking before it falls (12 at 20/s = 600ms).</summary>
    public int CrackTicks { get; set; } = 12;
    /// <summary>Token-bucket capacity is TickRate + this - 1.</summary>
    public int MaxMovesPerSecond { get; set; } = 6;
    public int CoyoteTicks { get; set; } = 4;
    /// <summary>Host-side input queue cap.</summary>
    public int MaxQueuedInputs { get; set; } = 3;
    public int GraceTicks { get; set; } = 30;
    public int MaxDurationTicks { get; set; } = 1800;
    public int SuddenDeathAfterTicks { get; set; } = 900;
    public int SuddenDeathEveryTicks { get; set; } = 6;

    // --- Dodge ---
    /// <summary>Interval in ticks between strikes; decreases toward the minimum.</summary>
    public int DodgeFirstEveryTicks { get; set; } = 34;
    public int DodgeMinEveryTicks { get; set; } = 9;
    public int ZapTicks { get; set; } = 8;
    public int DodgeMinWarnTicks { get; set; } = 9;

    public int MaxPlayers { get; set; } = 8;

    // --- Tag ---
    public int TagFreezeTicks { get; set; } = 12;
    public int TagBackTicks { get; set; } = 24;

    public static TileFallConfig ForDodge() => new()
    {
        Mode = GridMode.Dodge,
        CrackTicks = 18,
        GraceTicks = 30,
        MaxDurationTicks = 1500,
        SuddenDeathAfterTicks = 1500
    };

    public static TileFallConfig ForTag() => new()
    {
        Mode = GridMode.Tag,
        Width = 8,
        Height = 8,
        GraceTicks = 20,
        SuddenDeathAfterTicks = 1200,
        MaxDurationTicks = 1200
    };

    /// <summary>
    /// Whole milliseconds per tick. Validate requires TickRate to divide 1000, so the integer
    /// division is exact: 20 ticks per second gives 50.
    /// </summary>
    public int TickMs => 1000 / TickRate;
    /// <summary>25 at the default rates.</summary>
    public int BucketCapacity => TickRate + MaxMovesPerSecond - 1;

    /// <summary>
    /// Copies every property into a new object, so later assignments to the copy leave the source
    /// untouched.
    /// </summary>
    public TileFallConfig Clone() => (TileFallConfig)MemberwiseClone();

    public void Validate()
    {
        // Grid sides stay within 3..32, the same range SnapshotCodec.Read accepts, so any valid
        // grid can be encoded and decoded.
        if (Width is < 3 or > 32) throw new ArgumentException("Width must be 3..32");
        if (Height is < 3 or > 32) throw new ArgumentException("Height must be 3..32");
        if (TickRate is < 5 or > 60 || 1000 % TickRate != 0) throw new ArgumentException("TickRate must divide 1000 (5..60)");
        // Snapshots carry each cracking timer as one byte, hence the upper bound of 255.
        if (CrackTicks is < 1 or > 255) throw new ArgumentException("CrackTicks must be 1..255");
        if (MaxMovesPerSecond is < 1 || MaxMovesPerSecond > TickRate) throw new ArgumentException("MaxMovesPerSecond must be 1..TickRate");
        // The duration cap of ushort.MaxValue matches the range of the tick field SnapshotCodec
        // writes.
        if (GraceTicks < 0 || MaxDurationTicks < 1 || MaxDurationTicks > ushort.MaxValue) throw new ArgumentException("bad durations");
        if (SuddenDeathEveryTicks < 1) throw new ArgumentException("SuddenDeathEveryTicks must be ≥ 1");
        if (CoyoteTicks is < 0 or > 20) throw new ArgumentException("CoyoteTicks must be 0..20");
        if (MaxQueuedInputs is < 1 or > 16) throw new ArgumentException("MaxQueuedInputs must be 1..16");
        if (MaxPlayers is < 1 or > SnapshotCodec.MaxPlayers) throw new ArgumentException("MaxPlayers must be 1..8");
        if (ZapTicks is < 1 or > 255 || DodgeMinEveryTicks < 1 || DodgeFirstEveryTicks < DodgeMinEveryTicks)
            throw new ArgumentException("bad Dodge timing");
        // DodgeMinWarnTicks may not exceed CrackTicks. With the Dodge preset's 18 crack ticks, any
        // value from 1 to 18 passes.
        if (DodgeMinWarnTicks < 1 || DodgeMinWarnTicks > CrackTicks)
            throw new ArgumentException("DodgeMinWarnTicks must be 1..CrackTicks");
        if (TagFreezeTicks < 0 || TagBackTicks < 0) throw new ArgumentException("bad Tag timing");
    }
}
