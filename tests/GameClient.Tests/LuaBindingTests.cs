/*
 * Checks what Lua code sees of ResDownloadMgr through the GameClient bindings: its download list,
 * its properties, methods taking numbers, strings and Lua functions, and file-finish callbacks
 * into Lua.
 */
using GameClient;
using Xunit;

namespace GameClient.Tests;

public class LuaBindingTests
{
    /// <summary>
    /// Both bundles are at priority 0 with no local copy, so after the compare both need download.
    /// </summary>
    private static void Setup()
    {
        Game.Setup(true, "main.lua", "return { Update = function() end }");
        Game.ServeVersion(1, Game.Bundle("a.ab", "a", 0), Game.Bundle("b.ab", "b", 0));
        Game.LoadScripts();
        Game.Compare();
    }

    [Fact]
    public void GetDownloadListGivesLuaTheBundlesToDownload()
    {
        Setup();
        Assert.Equal("a.ab b.ab", Game.Lua("local l = GameClient.ResDownloadMgr.GetInstance():GetDownloadList() table.sort(l) return table.concat(l, ' ')"));
    }

    [Fact]
    public void LuaReadsPropertiesCallsMethodsAndGetsFileFinishCallbacks()
    {
        Setup();
        // Expected: NewVersion 1, IsGetVersionFinish true and TotalNum 2. Only b.ab, raised to
        // priority 1 by its path, reaches 1 for StartDownload, so a.ab still needs download
        // afterwards.
        Assert.Equal("1 true 2", Game.Lua(@"local mgr = GameClient.ResDownloadMgr.GetInstance()
            mgr:SetCoroutineNum(1)
            mgr:SetFileFinishCallback(function(name, ok) done = name .. tostring(ok) end)
            mgr:AddPriorityByPath('b', 1)
            mgr:StartDownload(1)
            return mgr.NewVersion .. ' ' .. tostring(mgr.IsGetVersionFinish) .. ' ' .. mgr.ResUpdateInfo.TotalNum"));
        Assert.True(Game.RunUntil(() => Game.Lua("return done") != null));
        Assert.Equal("b.abtrue", Game.Lua("return done"));
        Assert.Equal(true, Game.Lua("return GameClient.ResDownloadMgr.GetInstance():NeedDownload('a.ab')"));
    }
}
