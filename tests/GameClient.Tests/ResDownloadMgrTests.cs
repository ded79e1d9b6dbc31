/*
 * Drives ResDownloadMgr step by step against the local test server: fetching and parsing the
 * version, unzipping the file list, comparing it with the persistent folder, and downloading by
 * priority, with the counters and callbacks each step is expected to set.
 */
using System.Text;
using System.Text.RegularExpressions;
using GameClient;
using UnityEngine;
using Xunit;

namespace GameClient.Tests;

public class ResDownloadMgrTests
{
    [Fact]
    public void VersionIsANumberElseFailsAfterThreeTries()
    {
        Game.Setup();
        ResDownloadMgr mgr = ResDownloadMgr.GetInstance();
        Game.Serve("version", Encoding.UTF8.GetBytes("12"));
        mgr.StartGetVersion();
        Assert.True(Game.RunUntil(() => mgr.IsGetVersionFinish));
        Assert.True(mgr.IsGetVersionSuccess);
        Assert.Equal(12, mgr.NewVersion);

        // The same served path now holds text that is not a number, which must leave the fetch
        // finished but failed.
        Game.Serve("version", Encoding.UTF8.GetBytes("twelve"));
        mgr.StartGetVersion();
        Assert.True(Game.RunUntil(() => mgr.IsGetVersionFinish));
        Assert.False(mgr.IsGetVersionSuccess);

        // A fresh game serves no version file, so each request gets a 404; three log lines mean
        // three tries before failing.
        Game.Setup();
        mgr = ResDownloadMgr.GetInstance();
        string log = Game.Capture(() =>
        {
            mgr.StartGetVersion();
            Assert.True(Game.RunUntil(() => mgr.IsGetVersionFinish));
        });
        Assert.False(mgr.IsGetVersionSuccess);
        Assert.Equal(3, Regex.Matches(log, "Get ResVersion Fail : 404").Count);
    }

    [Fact]
    public void FileListIsUnzippedAndBytesThatAreNoZipFail()
    {
        Game.Setup();
        Game.ServeVersion(2, Game.Bundle("a.ab", "a", 0));
        ResDownloadMgr mgr = Game.Compare();
        Assert.True(mgr.IsGetFileListSuccess);
        Assert.True(mgr.NeedDownload("a.ab"));

        // Plain text in place of the zip must fail each of the three tries, and the compare that
        // follows fails too.
        Game.Serve("filelist_2.db", Encoding.UTF8.GetBytes("a.ab|files/a.ab|1|1|0"));
        string log = Game.Capture(() => Game.Compare());
        Assert.False(mgr.IsGetFileListSuccess);
        Assert.Equal(3, Regex.Matches(log, "FileList Data Not Correct!").Count);
        Assert.False(mgr.IsCompareFileListSuccess);
    }

    [Fact]
    public void CompareMakesATaskForEachBundleWithoutTheSameLocalCopy()
    {
        Game.Setup();
        string same = Game.Bundle("same.ab", "same", 0);
        // Traced: a.ab (4 bytes, priority 1) and b.ab (3 bytes) are new, same.ab matches its local
        // copy, and the malformed line adds nothing, giving 2 tasks, 7 bytes in all and 4 at
        // priority 1.
        Game.ServeVersion(1, Game.Bundle("a.ab", "aaaa", 1), Game.Bundle("b.ab", "new", 0), same, "no line");
        Game.Write(Path.Combine(Application.persistentDataPath, "same.ab"), Encoding.UTF8.GetBytes("same"));
        // The old copy has the same length as the served "new", so only a content check can mark
        // it for download.
        Game.Write(Path.Combine(Application.persistentDataPath, "b.ab"), Encoding.UTF8.GetBytes("old"));

        ResDownloadMgr mgr = Game.Compare();

        Assert.True(mgr.IsCompareFileListSuccess);
        Assert.True(mgr.HasNewFileNeedDownload);
        Assert.Equal(2, mgr.ResUpdateInfo.TotalNum);
        Assert.Equal(7, mgr.ResUpdateInfo.TotalSize);
        Assert.Equal(7, mgr.GetTotalDownloadLength());
        Assert.Equal(4, mgr.GetDownloadLengthByPriority(1));
        Assert.True(mgr.NeedDownload("b.ab"));
        Assert.False(mgr.NeedDownload("same.ab"));
    }

    [Fact]
    public void DownloadFetchesByPriorityAndReportsEachFile()
    {
        Game.Setup();
        // Priorities are a 1, bad 1, c 0 and d/e 2; StartDownload(1) takes the three at 1 or
        // above, and with one coroutine d/e.ab goes first.
        Game.ServeVersion(1, Game.Bundle("a.ab", "aaaa", 1), Game.Bundle("bad.ab", "bad", 1, crcError: 1), Game.Bundle("c.ab", "cc", 0), Game.Bundle("d/e.ab", "e", 2));
        ResDownloadMgr mgr = Game.Compare();
        List<string> finished = new List<string>();
        mgr.SetFileFinishCallback((name, success) => finished.Add(name + ":" + success));
        mgr.SetCoroutineNum(1);

        mgr.StartDownload(1);
        Assert.Equal(3, mgr.DownloadTotalNum);
        Assert.True(Game.RunUntil(() => mgr.DownloadCurNum == 3));
        Assert.Equal("d/e.ab:True", finished[0]);
        Assert.Contains("bad.ab:False", finished);
        // Bytes received count all of 4 + 3 + 1 = 8, while the update info counts only the two
        // that passed: 4 + 1 = 5.
        Assert.Equal(8, mgr.DataCurLength);
        Assert.Equal(8, mgr.DownloadCurLength);
        Assert.Equal(2, mgr.ResUpdateInfo.CurNum);
        Assert.Equal(5, mgr.ResUpdateInfo.CurSize);
        Assert.True(mgr.NeedDownload("bad.ab"));
        Assert.Equal("e", File.ReadAllText(Path.Combine(Application.persistentDataPath, "d/e.ab")));
        Assert.False(File.Exists(Path.Combine(Application.persistentDataPath, "bad.ab")));

        // Priority 0 takes the rest, c.ab and the failed bad.ab, which at priority 1 is expected
        // to finish first.
        mgr.StartDownload(0);
        Assert.True(Game.RunUntil(() => mgr.DownloadCurNum == 2));
        Assert.Equal("bad.ab:False", finished[3]);
        // A new compare lists only bad.ab, since its check still fails.
        Assert.Equal(new[] { "bad.ab" }, Game.Compare().GetDownloadList());
    }

    [Fact]
    public void PrioritiesByBundleAndByPathWithDependenciesComeFirst()
    {
        Game.Setup();
        Game.ServeVersion(1, Game.Bundle("ui/a.ab", "a", 0), Game.Bundle("ui/b.ab", "b", 0), Game.Bundle("common.ab", "c", 0), Game.Bundle("x.ab", "x", 0), Game.Bundle("y.ab", "y", 0));
        // Dependency lines in the local manifest.ab: ui/a.ab needs common.ab, x.ab needs y.ab.
        Game.Write(Path.Combine(Application.persistentDataPath, "manifest.ab"), Encoding.UTF8.GetBytes("ui/a.ab: common.ab\nx.ab: y.ab\n"));
        ResDownloadMgr mgr = Game.Compare();
        List<string> finished = new List<string>();
        mgr.SetFileFinishCallback((name, success) => finished.Add(name));
        mgr.SetCoroutineNum(1);

        mgr.AddPriorityByPath("ui/", 5);
        mgr.AddPriority("x.ab", 10);
        mgr.StartDownload(5);

        Assert.Equal(4, mgr.DownloadTotalNum);
        Assert.True(Game.RunUntil(() => mgr.DownloadCurNum == 4));
        Assert.Equal("x.ab", finished[0]);
        // By the expected set, the path priority reaches common.ab through ui/a.ab, while
        // AddPriority on x.ab leaves y.ab below 5; only x.ab's first place is checked in order.
        Assert.Equal(new[] { "common.ab", "ui/a.ab", "ui/b.ab", "x.ab" }, finished.Order());
    }
}
