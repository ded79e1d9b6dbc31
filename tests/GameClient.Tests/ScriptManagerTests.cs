/*
 * Checks ScriptManager loading main.lua either from the raw Lua folder or from the data.ab zip
 * bundle, including the preload paths, then calling main's functions by name, routing Lua errors
 * and driving Lua's garbage collector.
 */
using System.Text;
using GameClient;
using UnityEngine;
using Xunit;

namespace GameClient.Tests;

public class ScriptManagerTests
{
    /// <summary>
    /// Opens main's returned table with an Update that counts frames; each test appends its own
    /// fields and the closing brace.
    /// </summary>
    private const string Main = "return { Update = function() frames = (frames or 0) + 1 end, ";

    [Fact]
    public void RawModeLoadsMainAndItsModulesElseReportsTheError()
    {
        // require('a.b') is expected to find a/b.lua under the Lua folder.
        Game.Setup(true, "main.lua", Main + "B = require('a.b') }", "a/b.lua", "return 'b'");
        ScriptManager scripts = Game.LoadScripts();
        Assert.True(scripts.IsLoadFinish());
        scripts.OnUpdate();
        scripts.OnUpdate();
        Assert.Equal(2L, Game.Lua("return frames"));
        Assert.Equal("b", Game.Lua("return require('main').B"));

        // This game has no Lua files, so the missing main module is logged and the load never
        // finishes.
        Game.Setup();
        string log = Game.Capture(() => Game.LoadScripts());
        Assert.Contains("module 'main' not found", log);
        Assert.Contains("Load main.lua Error!", log);
        Assert.False(ScriptManager.GetInstance().IsLoadFinish());
    }

    [Fact]
    public void ResModeLoadsTheBundleAndTakesOverThePreload()
    {
        byte[] bundle = Game.Zip(("main.lua", Main + "B = require('a.b') }"), ("a/b.lua", "return 'zip'"));
        // With raw mode off the scripts come from data.ab in the persistent folder and load over
        // frames, hence RunUntil.
        Game.Setup(false);
        Game.Write(Path.Combine(Application.persistentDataPath, "data.ab"), bundle);
        ScriptManager scripts = Game.LoadScripts();
        Assert.True(Game.RunUntil(scripts.IsLoadFinish));
        Assert.Equal("zip", Game.Lua("return require('main').B"));

        // The download of data.ab starts the preload, and the load takes over the running preload.
        Game.Setup(false);
        // Bundle encodes with Latin1, which maps each char from 0 to 255 to one byte, so the zip
        // bytes are served unchanged.
        Game.ServeVersion(1, Game.Bundle("data.ab", Encoding.Latin1.GetString(bundle), 0));
        scripts = ScriptManager.GetInstance();
        scripts.Init();
        ResDownloadMgr mgr = Game.Compare();
        mgr.SetFileFinishCallback((name, success) => scripts.StartLoadScript());
        mgr.StartDownload(0);
        Assert.True(Game.RunUntil(scripts.IsLoadFinish));

        // A preload that is done is read at once.
        Game.Setup(false);
        Game.Write(Path.Combine(Application.persistentDataPath, "data.ab"), bundle);
        scripts = ScriptManager.GetInstance();
        scripts.Init();
        scripts.PreloadScriptAsset();
        // Two frames let the preload finish, so StartLoadScript is expected to complete with no
        // further frames.
        Game.RunFrames(2);
        scripts.StartLoadScript();
        Assert.True(scripts.IsLoadFinish());

        // A preload that failed is requested again, and a load that fails is reported.
        Game.Setup(false);
        scripts = ScriptManager.GetInstance();
        scripts.Init();
        scripts.PreloadScriptAsset();
        Game.RunFrames(2);
        Assert.Contains("Load Script From Bundle Error!", Game.Capture(() => { scripts.StartLoadScript(); Game.RunFrames(2); }));
        Assert.False(scripts.IsLoadFinish());
    }

    [Fact]
    public void CallFunctionCallsMainsFunctionsByName()
    {
        Game.Setup(true, "main.lua", Main + "Zero = function() got = 'zero' end, One = function(a) got = a end, Two = function(a, b) got = a .. b end, Get = function() return got end }");
        ScriptManager scripts = ScriptManager.GetInstance();
        // Before any load there is no main table, so the call is expected to return false.
        Assert.False(scripts.CallFunction("Zero"));
        Game.LoadScripts();
        object got;

        Assert.True(scripts.CallFunction("Zero"));
        // The out overload passes back the Lua function's return value.
        Assert.True(scripts.CallFunction("Get", out got));
        Assert.Equal("zero", got);
        Assert.True(scripts.CallFunction("One", "x"));
        Assert.Equal("x", Game.Lua("return got"));
        Assert.True(scripts.CallFunction("Two", "x", "y"));
        Assert.Equal("xy", Game.Lua("return got"));
        Assert.Contains("Function Missing Not Found!", Game.Capture(() => Assert.False(scripts.CallFunction("Missing"))));
    }

    [Fact]
    public void LuaErrorsReachTheLogAndMainsTracebackFunction()
    {
        // __G__TRACEBACK__ is a global set by main.lua; the test expects the handler to pass it
        // the message with a stack traceback.
        Game.Setup(true, "main.lua", "function __G__TRACEBACK__(msg) caught = msg end " + Main + "Fail = function() error('boom') end }");
        ScriptManager scripts = Game.LoadScripts();

        string log = Game.Capture(() => scripts.CallFunction("Fail"));

        Assert.Contains("boom\nstack traceback:", log);
        Assert.Contains("boom\nstack traceback:", (string)Game.Lua("return caught"));
        Assert.StartsWith("stack traceback:", scripts.GetLuaTraceback());
        Assert.NotEqual(0, scripts.GetLuaErrorHandler());
    }

    [Fact]
    public void GarbageIsCollectedFullyOrInStepsAndNotWhenStopped()
    {
        Game.Setup(true, "main.lua", Main + "}");
        ScriptManager scripts = Game.LoadScripts();
        // Allocates 100000 empty tables held only by a local, all garbage once the chunk returns.
        const string Garbage = "local t = {} for i = 1, 100000 do t[i] = {} end";
        scripts.RunGC();
        int idle = scripts.GetMemory();

        // With collection stopped, the garbage must stay counted and raise GetMemory by more than
        // 4000.
        scripts.StopGC();
        Game.Lua(Garbage);
        int stopped = scripts.GetMemory();
        Assert.True(stopped > idle + 4000);

        // RunGC with a step size returns 0 until a step ends a cycle, so the loop steps through
        // one full cycle, which is expected to work even after StopGC.
        while (scripts.RunGC(100) == 0)
        {
        }
        Assert.True(scripts.GetMemory() < stopped);
        Game.Lua(Garbage);
        // RunGC(0) is expected to collect all the new garbage, bringing memory back within 100 of
        // idle.
        scripts.RunGC(0);
        Assert.True(scripts.GetMemory() < idle + 100);
    }
}
