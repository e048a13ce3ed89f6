using System.Collections.Generic;
using UnityEngine;

namespace AfterlifeArcade.Events
{
    // Map-object lookups are expensive enough not to repeat every 250 ms, and trap lists stay small
    // enough to scan on every kill. Main thread only.
    internal sealed class RoundCache
    {
        internal readonly List<Vector3> Turrets = new List<Vector3>();
        internal readonly List<Vector3> SpikeTraps = new List<Vector3>();
        internal DepositItemsDesk Desk;
        internal readonly List<LungProp> DockedApparatus = new List<LungProp>();
        /// <summary>
        /// The AtStart flags stop Tick from reporting a state that already held when the round
        /// began.
        /// </summary>
        internal bool PowerOffAtStart;
        internal bool QuotaMetAtStart;
    }
}
