/*
 * Runs the plug-in against a local HTTP version service that maps a (game, mod) id pair to a
 * latest version, then checks the update notice. The check runs off the main thread, so tests wait
 * for its log line or sleep before drawing a frame. A newer version logs a line and shows a notice
 * in the menus only; clicking it opens the mod's files page and closes it, and the x box closes it
 * without opening anything. A same, older or pre-release version, an unknown mod id, or no service
 * at all shows nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Assets.Scripts._Data.MapsAndStages;
using QuestTracker.Example;
using Stubs;
using UnityEngine;
using Xunit;

namespace QuestTracker.Tests;

/// <summary>The update notice, against the version service's stand-in on this machine.</summary>
public class UpdateTests : IDisposable
{
    /// <summary>
    /// Created in each test by StartWith or directly; xUnit calls Dispose after every test, which
    /// stops it.
    /// </summary>
    private VersionService _service;

    /// <summary>Starts the plug-in with the service listing this version for it.</summary>
    private void StartWith(string latest)
    {
        // Only the pair (7674, 192) has a version, so the plug-in sees it only when it asks for
        // exactly that pair.
        _service = new VersionService(Program.FreePort(), new Dictionary<(int Game, int Mod), string> { [(7674, 192)] = latest });
        Game.Start(updateApi: _service.Url);
    }

    public void Dispose() => _service?.Dispose();

    [Fact]
    public void NewerVersion_ShowsANoticeInTheMenusOnly_AndAClickOpensTheModPage()
    {
        StartWith("1.3.0");
        Assert.True(Game.WaitForLog("Quest Tracker 1.3.0 is available"));
        Host.Frame();
        Assert.True(Game.Shows("Quest Tracker 1.3.0 is out"));

        World.Run(EMap.Forest);
        Host.Wait(0.5f);
        Assert.False(Game.Shows("Quest Tracker 1.3.0 is out"));

        World.Menu();
        Host.Wait(0.5f);
        // The notice sits at the top right, and a click on it opens the page.
        Host.Click(1600f, 130f);
        Assert.Equal(new[] { "https://www.nexusmods.com/megabonk/mods/192?tab=files" }, Application.OpenedUrls);
        Assert.False(Game.Shows("Quest Tracker 1.3.0 is out"));
    }

    [Fact]
    public void TheCloseBox_HidesTheNotice_WithoutOpeningThePage()
    {
        // A leading v is accepted in the version.
        StartWith("v2.0");
        Assert.True(Game.WaitForLog("is available"));
        Host.Frame();
        var x = Game.Find("x");
        Host.Click(x.center.x, x.center.y);
        Assert.False(Game.Shows("is out"));
        Assert.Empty(Application.OpenedUrls);
    }

    [Theory]
    [InlineData("1.2.0")]
    [InlineData("1.1.9")]
    [InlineData("v1.2.0-beta")]
    public void SameOrOlderVersion_ShowsNoNotice(string latest)
    {
        StartWith(latest);
        Thread.Sleep(1000);
        Host.Frame();
        Assert.False(Game.Shows("is out"));
        Assert.DoesNotContain("is available", Game.LogText);
    }

    [Fact]
    public void UnknownMod_AndNoService_ShowNothing()
    {
        // Without an updateApi the check is skipped, and the log says so.
        Game.Start();
        Assert.True(Game.WaitForLog("[Info] Update check skipped: "));
        Host.Frame();
        Assert.False(Game.Shows("is out"));

        // The service knows only another mod id, so it has no version for this one.
        _service = new VersionService(Program.FreePort(), new Dictionary<(int Game, int Mod), string> { [(7674, 1)] = "9.0" });
        Game.Start(updateApi: _service.Url);
        Thread.Sleep(1000);
        Host.Frame();
        Assert.False(Game.Shows("is out"));
        // Apart from the load message the log stays empty, with no notice and no error.
        Assert.Equal("", Game.LogText.Replace("[Info] Quest Tracker 1.2.0 loaded. Hover a quest and press T to track it, or press F7 to open the quest list.", "").Trim());
    }
}
