/*
 * Tests BotSignals hit detection, focus filtering and BotProfile.PhoneQuickStart template choice.
 * Check compares a new read with the Text baseline, so hits come only from text that differs. The
 * test sets Text to the last read after each check. Allows decides from a free-text focus whether
 * a hit may alert. PhoneQuickStart maps a process name and optional keyword to a template, or
 * returns null.
 */
using RalnoTix.Windows.Models;
using RalnoTix.Windows.Services;
using Xunit;

namespace RalnoTix.Tests;

public class WatchRulesTests
{
    // A screen bot's read of a window turns new text into hits: new keyword occurrences, a number
    // crossing the threshold once, and a region change.
    [Fact]
    public void SignalsReportNewKeywordsThresholdCrossingsAndRegionChanges()
    {
        var keywords = new BotProfile("page", "网页", "", "local", true, false) { Keyword = "Error" };
        var signals = new BotSignals();
        Assert.Empty(signals.Check(keywords, "all good", new(), null));
        // The previous read becomes the baseline, so the next Check reports only what is new
        // against it.
        signals.Text = "all good";
        Assert.Equal(["出现「Error」"], signals.Check(keywords, "Error: disk", new(), null));
        signals.Text = "Error: disk";
        // Same text as the baseline, so the keyword is not reported again.
        Assert.Empty(signals.Check(keywords, "Error: disk", new(), null));

        var region = new BotProfile("region", "区域", "", "local", true, false) { Threshold = 100 };
        var watch = new BotSignals();
        Assert.Contains("数值 120 高于 100", watch.Check(region, "temp 120", new(), null));
        watch.Text = "temp 120";
        // 120 was already above 100, so 130 is no fresh crossing. The changed text is still
        // reported as a region change on the next line.
        Assert.DoesNotContain(watch.Check(region, "temp 130", new(), null), h => h.StartsWith("数值"));
        Assert.Contains("关注区域有变化", watch.Check(region, "temp 130", new(), null));
    }

    [Fact]
    public void FocusLimitsWhichHitsMayAlert()
    {
        // An empty focus allows every hit.
        Assert.True(BotSignals.Allows("", "出现「Error」"));
        Assert.True(BotSignals.Allows("只提醒报错", "出现「报错」"));
        Assert.False(BotSignals.Allows("只提醒报错", "出现「完成」"));
        Assert.False(BotSignals.Allows("忽略完成", "出现「完成」"));
    }

    [Fact]
    public void PhoneQuickStartNeedsALocalScreenTemplateAndAShortKeyword()
    {
        Assert.Equal("coding", BotProfile.PhoneQuickStart("Cursor.exe")!.TemplateId);
        Assert.Equal("page", BotProfile.PhoneQuickStart("notepad.exe", "失败")!.TemplateId);
        Assert.Equal(("page", "关键词提醒"), BotProfile.PhoneQuickStart("zoom.exe") is { } z ? (z.TemplateId, z.Name) : default);
        // A 181-character keyword and an empty process name are both refused with null.
        Assert.Null(BotProfile.PhoneQuickStart("chrome.exe", new string('x', 181)));
        Assert.Null(BotProfile.PhoneQuickStart(""));
    }
}
