/*
 * Checks SdkHelper's ditch ID from the client config and its queue of SDK events from Lua and C#,
 * passed to main's OnSdkEvent.
 */
using GameClient;
using Xunit;

namespace GameClient.Tests;

public class SdkHelperTests
{
    [Fact]
    public void StartTakesTheDitchIdFromTheClientConfig()
    {
        Game.Setup();
        SdkHelper sdk = SdkHelper.GetInstance();
        sdk.Start();
        // Setup writes DitchID=42 and no tag into client_config.txt.
        Assert.Equal("42", sdk.GetDitchID());
        Assert.Null(sdk.GetSdkTag());
        sdk.SetDitchID("7");
        Assert.Equal("7", sdk.GetDitchID());
    }

    [Fact]
    public void EventsFromLuaAndCSharpReachOnSdkEventOneAnUpdate()
    {
        Game.Setup(true, "main.lua", "got = '' return { Update = function() end, OnSdkEvent = function(ev, p) got = got .. ev .. (p.uid or '-') .. ' ' end }");
        Game.LoadScripts();
        SdkHelper sdk = SdkHelper.GetInstance();

        Game.Lua("GameClient.SdkHelper.GetInstance():DoSdkEvent('login', { uid = '7' })");
        sdk.OnSdkEvent("pay");
        sdk.OnSdkEvent("share", new Dictionary<string, string> { ["uid"] = "8" });
        // Events queue in arrival order and each Update hands one to Lua; an event without
        // parameters arrives with an empty table, shown as '-'.
        sdk.Update();
        Assert.Equal("login7 ", Game.Lua("return got"));
        sdk.Update();
        sdk.Update();
        Assert.Equal("login7 pay- share8 ", Game.Lua("return got"));

        // Keys 1 and '1' are expected to clash as the same key, so the event is logged and never
        // reaches Lua.
        string log = Game.Capture(() => Game.Lua("GameClient.SdkHelper.GetInstance():DoSdkEvent('twice', { [1] = 'a', ['1'] = 'b' })"));
        Assert.Contains("same key", log);
        sdk.Update();
        Assert.Equal("login7 pay- share8 ", Game.Lua("return got"));
    }
}
