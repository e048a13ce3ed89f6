// Stand-in for LethalCompanyVR (LCVR): whether the game runs in VR, which the host program sets,
// and the TextMeshPro shader that draws text on top of the world.
using UnityEngine;

namespace LCVR.Managers
{
    public static class VRSession
    {
        public static bool InVR { get; set; }
    }
}

namespace LCVR.Assets
{
    public static class AssetManager
    {
        public static Shader TMPAlwaysOnTop = new() { name = "TextMeshPro/Distance Field Always On Top" };
    }
}
