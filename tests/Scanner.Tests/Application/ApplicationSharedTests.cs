/*
 * Exercises shared application pieces. It checks the operation journal's 300-entry cap and
 * newest-first order, and that workspace messages are translated when they are read. It also
 * checks that resetting workspace preferences raises change notices, and that the offline-delivery
 * preview refuses an invalid plan with every error joined by newlines.
 */
using System.Globalization;
using Scanner.Application.Features.OfflineDelivery;
using Scanner.Application.Shared;
using Scanner.Domain.OfflineDelivery;

namespace Scanner.Tests.Application;

// One class, so the tests that touch WorkspaceText's global configuration never run in parallel.
public sealed class ApplicationSharedTests
{
    [Fact]
    public void JournalKeepsNewest300FirstAndDropsOldest()
    {
        var journal = new OperationJournal();
        var changes = 0;
        journal.Changed += (_, _) => changes++;
        // The loop runs 301 times (0 to 300), one past the cap, so the entry with detail "0" is
        // dropped, and each add raises Changed, giving 301.
        for (var i = 0; i <= 300; i++) journal.Add("设备", "连接", $"{i}", "完成");
        Assert.Equal(300, journal.Count);
        Assert.Equal("300", journal.Entries[0].Detail);
        Assert.Equal("1", journal.Entries[^1].Detail);
        Assert.Equal(301, changes);
    }

    [Fact]
    public void MessageIsTranslatedWhenReadIncludingMessageArguments()
    {
        // The message is built once, before any Configure call, so the two ToString results differ
        // only because translation is applied when the text is read.
        var message = WorkspaceText.FormatMessage($"状态：{WorkspaceText.Message("已完成")}");
        var english = new Dictionary<string, string> { ["状态：{0}"] = "Status: {0}", ["已完成"] = "Done" };
        try
        {
            WorkspaceText.Configure(text => text, () => CultureInfo.InvariantCulture);
            Assert.Equal("状态：已完成", message.ToString());
            WorkspaceText.Configure(text => english.GetValueOrDefault(text, text), () => CultureInfo.InvariantCulture);
            Assert.Equal("Status: Done", message.ToString());
            Assert.Equal("", default(WorkspaceMessage).ToString());
        }
        finally
        {
            // Restores the identity translation so later tests see the Chinese text again.
            WorkspaceText.Configure(text => text, () => CultureInfo.InvariantCulture);
        }
    }

    [Fact]
    public void PreferencesResetForgetsTheSaveChoiceAndNotifies()
    {
        var preferences = new WorkspacePreferences { SaveReceivedRecords = true, OnlyKnownDevices = true };
        var names = new List<string?>();
        var changes = 0;
        preferences.PropertyChanged += (_, e) => names.Add(e.PropertyName);
        preferences.Changed += (_, _) => changes++;
        preferences.Reset();
        Assert.False(preferences.SaveReceivedRecords);
        Assert.False(preferences.HasChosenSavePreference);
        Assert.False(preferences.OnlyKnownDevices);
        Assert.Contains(nameof(WorkspacePreferences.HasChosenSavePreference), names);
        Assert.Contains(nameof(WorkspacePreferences.OnlyKnownDevices), names);
        // Changed is expected once per PropertyChanged notice, so the two counts must match.
        Assert.Equal(names.Count, changes);
    }

    [Fact]
    public void OfflinePreviewRefusesAnInvalidPlanWithEveryError()
    {
        // A blank name, a count of 0 and an empty target list each break a rule, and the expected
        // message lists all three in that order.
        var plan = OfflineDeliveryRules.Build(" ", "M1", 0, []);
        var error = Assert.Throws<ArgumentException>(() => OfflineDeliveryPreview.CreateManifest(plan));
        Assert.Equal("交付名称必须为 1–80 个字符。\n预览份数应为 1–20。\n请至少选择一个设置目标。", error.Message);
    }
}
