using AfterlifeArcade.Session;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace AfterlifeArcade.Tests.Plugin;

public class PluginLoadTests
{
    [Fact]
    public void BepInExLoadsThePluginAndItsPatches()
    {
        var lines = new List<string>();
        ManualLogSource.LineLogged += lines.Add;
        Paths.ConfigPath = Directory.CreateTempSubdirectory("arcade-load").FullName;
        Chainloader.PluginInfos["LethalNetworkAPI"] = new PluginInfo(new BepInPlugin("LethalNetworkAPI", "LethalNetworkAPI", "3.4.2"), "LethalNetworkAPI.dll");

        var plugin = Chainloader.LoadPlugin(typeof(AfterlifeArcade.Plugin), "AfterlifeArcade.dll");
        ManualLogSource.LineLogged -= lines.Add;

        Assert.NotNull(plugin);
        Assert.Contains(lines, l => l.Contains("AfterlifeArcade 0.7.1 loaded (AfterlifeArcade.Core protocol v5)"));
        Assert.DoesNotContain(lines, l => l.Contains("patching") && l.Contains("failed"));
        Assert.NotEmpty(UnityEngine.Object.FindObjectsByType<ArcadeRunner>(FindObjectsSortMode.None));
    }
}
