// Stand-in for the game's moons and round data (SelectableLevel, spawn lists, weather, causes of
// death, end-of-round stats). Each moon lists the enemies it can spawn; landing places the moon's
// hazards (a mine, a turret, a spike trap, the apparatus, the fire exit) or, on the Company
// building, the selling desk.
using UnityEngine;

public enum LevelWeatherType { None = -1, DustClouds = 0, Rainy = 1, Stormy = 2, Foggy = 3, Flooded = 4, Eclipsed = 5 }

public enum CauseOfDeath
{
    Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning,
    Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipping, Scratching,
}

public class EnemyType : ScriptableObject
{
    public GameObject enemyPrefab = null!;
}

public class SpawnableEnemyWithRarity
{
    public int rarity;
    public EnemyType enemyType = null!;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public bool spawnEnemiesAndScrap = true;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public List<SpawnableEnemyWithRarity> Enemies = new();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new();
}

public class PlayerStats
{
    public int profitable;
}

public class EndOfGameStats
{
    public PlayerStats[] allPlayerStats = Array.Empty<PlayerStats>();
}

public static class Levels
{
    private static readonly (string Name, string[] Inside, string[] Outside)[] Moons =
    {
        ("41 Experimentation", new[] { "bracken", "thumper", "spider", "snareflea", "hoarder" }, new[] { "eyeless" }),
        ("220 Assurance", new[] { "coilhead", "blob", "hoarder", "spider" }, new[] { "baboon", "eyeless" }),
        ("56 Vow", new[] { "bracken", "thumper", "nutcracker", "sporelizard" }, new[] { "giant", "leviathan" }),
        ("21 Offense", new[] { "jester", "nutcracker", "bees" }, new[] { "eyeless", "leviathan" }),
        ("85 Rend", new[] { "masked", "jester", "coilhead", "butler" }, new[] { "giant", "eyeless" }),
        ("8 Titan", new[] { "jester", "nutcracker", "barber", "ghostgirl" }, new[] { "oldbird", "giant" }),
        ("71 Gordion", Array.Empty<string>(), Array.Empty<string>()),
    };

    /// <summary>The moon whose name contains the text (the first one when none does); "company" is Gordion.</summary>
    public static SelectableLevel Find(string name)
    {
        if (string.Equals(name, "company", StringComparison.OrdinalIgnoreCase)) name = "Gordion";
        var m = Array.Find(Moons, x => name.Length > 0 && x.Name.Contains(name, StringComparison.OrdinalIgnoreCase));
        if (m.Name == null) m = Moons[0];
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.PlanetName = m.Name;
        level.spawnEnemiesAndScrap = m.Inside.Length > 0;
        foreach (var e in m.Inside) level.Enemies.Add(Spawnable(e));
        foreach (var e in m.Outside) level.OutsideEnemies.Add(Spawnable(e));
        return level;
    }

    private static SpawnableEnemyWithRarity Spawnable(string kind)
    {
        var prefab = new GameObject(kind + "Prefab");
        prefab.AddComponent(Enemies.TypeOf(kind)!);
        prefab.SetActive(false);
        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.enemyPrefab = prefab;
        // Every enemy gets rarity 20 here whatever the moon, while the game's moons give their
        // enemies differing weights.
        return new SpawnableEnemyWithRarity { rarity = 20, enemyType = type };
    }

    /// <summary>The moon's own objects, made the same way (and with the same ids) on every machine.</summary>
    public static List<GameObject> Populate(SelectableLevel level)
    {
        var made = new List<GameObject>();
        T Place<T>(string id, Vector3 at) where T : Unity.Netcode.NetworkBehaviour
        {
            var go = new GameObject(id);
            var c = go.AddComponent<T>();
            go.transform.position = at;
            GameNet.Register(c, id);
            made.Add(go);
            return c;
        }

        if (!level.spawnEnemiesAndScrap)
        {
            Place<DepositItemsDesk>("Desk", new Vector3(0, 0, 30));
            return made;
        }
        Place<Landmine>("Landmine", new Vector3(0, 0, 40));
        Place<Turret>("Turret", new Vector3(20, 0, 40));
        Place<SpikeRoofTrap>("SpikeTrap", new Vector3(40, 0, 40));
        Place<LungProp>("Apparatus", new Vector3(0, 0, 80)).isLungDocked = true;
        Place<EntranceTeleport>("MainEntrance", new Vector3(0, 0, 20));
        Place<EntranceTeleport>("FireExit", new Vector3(60, 0, 20)).entranceId = 1;
        if (level.currentWeather == LevelWeatherType.Stormy) made.Add(new GameObject("Storm", typeof(StormyWeather)));
        return made;
    }
}
