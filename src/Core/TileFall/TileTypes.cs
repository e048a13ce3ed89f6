namespace AfterlifeArcade.Core.TileFall
{
    /// <summary>Intact is 0, so a new grid starts intact.</summary>
    public enum TileState : byte
    {
        Intact = 0,
        Cracking = 1,
        Fallen = 2,
    }

    /// <summary>Normal is 0, the default of TileFallConfig.Mode.</summary>
    public enum GridMode
    {
        Normal = 0,
        Dodge = 1,
        Tag = 2,
    }
}
