using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using GameClient;
using ICSharpCode.SharpZipLib.Checksum;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GameClient.Tests;

/// <summary>
/// A game folder made for each test, a resource server serving a folder over HttpListener on
/// 127.0.0.1, and the host's frame loop.
/// </summary>
public static class Game
{
    private static readonly HttpListener _server = new HttpListener();
    private static readonly string _url;
    private static string _served;

    static Game()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server.Prefixes.Add(_url);
        _server.Start();
        new Thread(Serve) { IsBackground = true }.Start();
        AppInterface.Init(new GameObject().AddComponent<MonoBehaviour>());
    }

    private static void Serve()
    {
        while (true)
        {
            HttpListenerContext context = _server.GetContext();
            string path = Path.Combine(_served, context.Request.Url.AbsolutePath.TrimStart('/'));
            context.Response.StatusCode = File.Exists(path) ? 200 : 404;
            if (File.Exists(path))
            {
                context.Response.OutputStream.Write(File.ReadAllBytes(path));
            }
            context.Response.Close();
        }
    }

    /// <summary>
    /// A new game: its configs, the Lua files given as name and code pairs, an empty persistent
    /// folder, an empty served folder, and no managers made yet.
    /// </summary>
    public static void Setup(bool rawMode = true, params string[] lua)
    {
        string data = Directory.CreateTempSubdirectory("game").FullName;
        Application.dataPath = data;
        Application.streamingAssetsPath = Directory.CreateDirectory(Path.Combine(data, "StreamingAssets")).FullName;
        Application.persistentDataPath = Directory.CreateDirectory(Path.Combine(data, "persistent")).FullName;
        _served = Directory.CreateDirectory(Path.Combine(data, "served")).FullName;
        File.WriteAllText(Path.Combine(Application.streamingAssetsPath, "server_config.txt"), $"version_url={_url}version\nres_url={_url}");
        File.WriteAllText(Path.Combine(Application.streamingAssetsPath, "client_config.txt"), $"ScriptRawMode={rawMode}\nScriptRawPath=Lua\nDitchID=42");
        for (int i = 0; i < lua.Length; i += 2)
        {
            Write(Path.Combine(data, "Lua", lua[i]), Encoding.UTF8.GetBytes(lua[i + 1]));
        }

        foreach (Type type in new[] { typeof(Singleton<ScriptManager>), typeof(Singleton<SdkHelper>), typeof(Singleton<ResDownloadMgr>), typeof(Singleton<AssetManager>) })
        {
            type.GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }

    public static void Write(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
    }

    public static void Serve(string path, byte[] data)
    {
        Write(Path.Combine(_served, path), data);
    }

    /// <summary>
    /// Serves a bundle under files/ and gives its file list line; crcError makes the line's CRC wrong.
    /// </summary>
    public static string Bundle(string name, string content, int priority, int crcError = 0)
    {
        byte[] data = Encoding.Latin1.GetBytes(content);
        Serve("files/" + name, data);
        Crc32 crc = new Crc32();
        crc.Update(data);
        return $"{name}|files/{name}|{data.Length}|{crc.Value + crcError}|{priority}";
    }

    /// <summary>
    /// Serves the version file and that version's zipped file list.
    /// </summary>
    public static void ServeVersion(int version, params string[] lines)
    {
        Serve("version", Encoding.UTF8.GetBytes(version.ToString()));
        Serve($"filelist_{version}.db", Zip(("filelist.txt", string.Join("\n", lines))));
    }

    public static byte[] Zip(params (string Name, string Text)[] entries)
    {
        MemoryStream stream = new MemoryStream();
        using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach ((string name, string text) in entries)
            {
                using StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Runs the version, file list and compare steps of the resource update.
    /// </summary>
    public static ResDownloadMgr Compare()
    {
        ResDownloadMgr mgr = ResDownloadMgr.GetInstance();
        mgr.StartGetVersion();
        RunUntil(() => mgr.IsGetVersionFinish);
        mgr.StartGetFileList();
        RunUntil(() => mgr.IsGetFileListFinish);
        mgr.StartCompareFileList();
        RunUntil(() => mgr.IsCompareFileListFinish);
        return mgr;
    }

    /// <summary>
    /// Runs frames until done (true), or for at most ten seconds (false).
    /// </summary>
    public static bool RunUntil(Func<bool> done)
    {
        DateTime end = DateTime.Now.AddSeconds(10);
        while (!done() && DateTime.Now < end)
        {
            MonoBehaviour.RunFrame();
            Thread.Sleep(5);
        }
        return done();
    }

    public static void RunFrames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            MonoBehaviour.RunFrame();
        }
    }

    /// <summary>
    /// What the action logs.
    /// </summary>
    public static string Capture(Action action)
    {
        StringWriter log = new StringWriter();
        TextWriter output = Console.Out, error = Console.Error;
        Console.SetOut(log);
        Console.SetError(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
        return log.ToString();
    }

    /// <summary>
    /// Starts ScriptManager on the game's Lua folder.
    /// </summary>
    public static ScriptManager LoadScripts()
    {
        ScriptManager scripts = ScriptManager.GetInstance();
        scripts.Init();
        scripts.StartLoadScript();
        return scripts;
    }

    public static object Lua(string code)
    {
        return ScriptManager.GetInstance().GetLuaState().doString(code);
    }
}
