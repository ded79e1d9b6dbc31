/*
 * Checks that one GameMain component drives the whole start: the served bundles land in the
 * persistent folder under their listed names, the scripts load, and main.lua's Update then runs
 * once per frame.
 */
using GameClient;
using UnityEngine;
using Xunit;

namespace GameClient.Tests;

public class GameMainTests
{
    [Fact]
    public void StartDownloadsTheListThenRunsMainEachFrame()
    {
        Game.Setup(true, "main.lua", "frames = 0 return { Update = function() frames = frames + 1 end, OnSdkEvent = function() end }");
        Game.ServeVersion(5, Game.Bundle("ui/a.ab", "aaa", 0), Game.Bundle("b.ab", "b", 1));

        new GameObject().AddComponent<GameMain>();

        Assert.True(Game.RunUntil(() => ScriptManager.GetInstance().IsLoadFinish()));
        Assert.Equal("aaa", File.ReadAllText(Path.Combine(Application.persistentDataPath, "ui/a.ab")));
        Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "b.ab")));
        Assert.Equal(5, ResDownloadMgr.GetInstance().ResUpdateInfo.Version);
        Game.RunFrames(3);
        // Lua numbers come back as long, and no Update may have run before these three frames,
        // since exactly 3 is expected.
        Assert.Equal(3L, Game.Lua("return frames"));
    }
}
