// Stand-in for the game's items, hazards and ship equipment (GrabbableObject and its kinds,
// Landmine, Turret, SpikeRoofTrap, VehicleController, ShipTeleporter, EntranceTeleport,
// DepositItemsDesk, ManualCameraRenderer, StormyWeather): the fields the plug-in reads and the
// methods it patches, each doing the plain thing and printing a line.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Game items, traps and ship equipment cut down to the fields other code reads and the methods it
/// hooks; the two player teleports flip or set the player's isInsideFactory, and the desk adds up
/// scrap values into the quota.
/// </summary>
public class Item : ScriptableObject
{
    public bool isScrap = true;
}

public abstract class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties = ScriptableObject.CreateInstance<Item>();
    public int scrapValue;
}

public class JetpackItem : GrabbableObject
{
}

public class ShotgunItem : GrabbableObject
{
}

public class LungProp : GrabbableObject
{
    public bool isLungDocked;
}

public class Landmine : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOffMineAnimation()
    {
        Console.WriteLine("[game] a landmine goes off at " + transform.position);
    }
}

public class Turret : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterBerserkModeClientRpc()
    {
        if (!GameNet.ClientRpc(this, nameof(EnterBerserkModeClientRpc))) return;
        Console.WriteLine("[game] a turret goes berserk");
    }
}

public class SpikeRoofTrap : NetworkBehaviour
{
}

public class VehicleController : NetworkBehaviour
{
    public bool carDestroyed;
}

public class ManualCameraRenderer : NetworkBehaviour
{
    public PlayerControllerB? targetedPlayer;
}

public class ShipTeleporter : NetworkBehaviour
{
    public bool isInverseTeleporter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PressTeleportButtonClientRpc()
    {
        if (!GameNet.ClientRpc(this, nameof(PressTeleportButtonClientRpc))) return;
        var target = StartOfRound.Instance?.mapScreen.targetedPlayer;
        Console.WriteLine("[game] the teleporter beams up " + (target != null ? target.playerUsername : "nobody"));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayerOutClientRpc(int playerObj, Vector3 teleportPos)
    {
        if (!GameNet.ClientRpc(this, nameof(TeleportPlayerOutClientRpc), playerObj, teleportPos)) return;
        var p = StartOfRound.Instance?.allPlayerScripts[playerObj];
        if (p == null) return;
        p.isInsideFactory = true;
        Console.WriteLine("[game] the inverse teleporter sends " + p.playerUsername + " inside");
    }
}

public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayerClientRpc(int playerObj)
    {
        if (!GameNet.ClientRpc(this, nameof(TeleportPlayerClientRpc), playerObj)) return;
        var p = StartOfRound.Instance?.allPlayerScripts[playerObj];
        if (p == null) return;
        p.isInsideFactory = !p.isInsideFactory;
        Console.WriteLine("[game] " + p.playerUsername + " goes " + (p.isInsideFactory ? "in" : "out") + " through "
                          + (entranceId == 0 ? "the main entrance" : "a fire exit"));
    }
}

public class DepositItemsDesk : NetworkBehaviour
{
    public List<GrabbableObject> itemsOnCounter = new();
    public bool attacking;

    /// <summary>Host: scrap of these values goes on the counter.</summary>
    public void PutOnCounter(IEnumerable<int> values)
    {
        foreach (var v in values)
        {
            var item = new GameObject("Scrap").AddComponent<ShotgunItem>();
            item.scrapValue = v;
            itemsOnCounter.Add(item);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellItemsOnServer()
    {
        if (!IsServer) return;
        int profit = 0;
        foreach (var item in itemsOnCounter) profit += item.scrapValue;
        int sold = itemsOnCounter.Count;
        foreach (var item in itemsOnCounter) Destroy(item.gameObject);
        itemsOnCounter.Clear();
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.quotaFulfilled += profit;
        // Unlike the game, which applies the company's buying rate and adds the sale to the
        // existing group credits, this stub sends the unscaled profit as the new credit total,
        // with a rate of 1.
        SellItemsClientRpc(profit, profit, sold, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellItemsClientRpc(int itemProfit, int newGroupCredits, int itemsSold, float buyingRate)
    {
        if (!GameNet.ClientRpc(this, nameof(SellItemsClientRpc), itemProfit, newGroupCredits, itemsSold, buyingRate)) return;
        Console.WriteLine("[game] the Company buys " + itemsSold + " items for $" + itemProfit);
    }
}

public class StormyWeather : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LightningStrike(Vector3 strikePosition, bool useTargetedObject)
    {
        Console.WriteLine("[game] lightning strikes at " + strikePosition);
    }
}
