// Stand-in for the game's enemies: EnemyAI and the kinds the plug-in tells apart. An enemy stands
// where it was spawned, may target a player, and can be killed (KillEnemy, which the plug-in
// patches).
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;

public abstract class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
    public PlayerControllerB? inSpecialAnimationWithPlayer;
    public PlayerControllerB? targetPlayer;

    /// <summary>
    /// The destroy argument is ignored here and the enemy always stays. In the game,
    /// KillEnemy(true) despawns the enemy instead of leaving a dead body.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead) return;
        isEnemyDead = true;
        Console.WriteLine("[game] " + GetType().Name + " was killed");
    }
}

public class FlowermanAI : EnemyAI { }
public class LassoManAI : EnemyAI { }
public class SpringManAI : EnemyAI { }
public class MaskedPlayerEnemy : EnemyAI { }
public class ForestGiantAI : EnemyAI { }
public class NutcrackerEnemyAI : EnemyAI { }
public class ClaySurgeonAI : EnemyAI { }
public class DressGirlAI : EnemyAI { }
public class RadMechAI : EnemyAI { }
public class GiantKiwiAI : EnemyAI { }
public class RedLocustBees : EnemyAI { }
public class SandWormAI : EnemyAI { }
public class JesterAI : EnemyAI { }
public class MouthDogAI : EnemyAI { }
public class CrawlerAI : EnemyAI { }
public class SandSpiderAI : EnemyAI { }
public class CentipedeAI : EnemyAI { }
public class HoarderBugAI : EnemyAI { }
public class BlobAI : EnemyAI { }
public class BaboonBirdAI : EnemyAI { }
public class BushWolfEnemy : EnemyAI { }
public class CaveDwellerAI : EnemyAI { }
public class ButlerEnemyAI : EnemyAI { }
public class ButlerBeesEnemyAI : EnemyAI { }
public class PufferAI : EnemyAI { }
public class PumaAI : EnemyAI { }
public class CadaverBloomAI : EnemyAI { }

public static class Enemies
{
    /// <summary>The enemy class behind a short name (bracken, coilhead, masked, ...), or null.</summary>
    public static Type? TypeOf(string kind) => kind.ToLowerInvariant() switch
    {
        "bracken" => typeof(FlowermanAI),
        "coilhead" => typeof(SpringManAI),
        "masked" => typeof(MaskedPlayerEnemy),
        "giant" => typeof(ForestGiantAI),
        "nutcracker" => typeof(NutcrackerEnemyAI),
        "barber" => typeof(ClaySurgeonAI),
        "ghostgirl" => typeof(DressGirlAI),
        "oldbird" => typeof(RadMechAI),
        "sapsucker" => typeof(GiantKiwiAI),
        "bees" => typeof(RedLocustBees),
        "leviathan" => typeof(SandWormAI),
        "jester" => typeof(JesterAI),
        "eyeless" => typeof(MouthDogAI),
        "thumper" => typeof(CrawlerAI),
        "spider" => typeof(SandSpiderAI),
        "snareflea" => typeof(CentipedeAI),
        "hoarder" => typeof(HoarderBugAI),
        "blob" => typeof(BlobAI),
        "baboon" => typeof(BaboonBirdAI),
        "fox" => typeof(BushWolfEnemy),
        "maneater" => typeof(CaveDwellerAI),
        "butler" => typeof(ButlerEnemyAI),
        "sporelizard" => typeof(PufferAI),
        "puma" => typeof(PumaAI),
        "cadaverbloom" => typeof(CadaverBloomAI),
        _ => null,
    };
}
