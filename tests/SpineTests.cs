/*
 * Each test here drives a HubServer through TestHub, which sends Content-Length framed JSON-RPC
 * calls and queues the notifications the hub pushes. Each hub gets its own data root, and tests
 * that pass an earlier hub's dataRoot to a new hub check that settings and consent persist across
 * a restart. The last test calls the static L localization class directly, so it saves and
 * restores L's language and offered list.
 */
using System.Text.Json;
using Link.Core.Localization;
using Xunit;

namespace Link.Tests;

/// <summary>The start, the JSON-RPC spine, settings, consent and strings.</summary>
public class SpineTests
{
    [Fact]
    public async Task RealStartAnswersAndEndsWithZeroWhenStdinCloses()
    {
        // This runs the built program as a child process that speaks over its stdin and stdout,
        // and "--dev" must make app.info report a developer build.
        var hub = await TestHub.StartProcessAsync(new[] { "--dev" });
        var info = await hub.CallAsync("app.info");
        Assert.True(info.GetProperty("IsDeveloper").GetBoolean());
        // Three GetDirectoryName steps climb from the settings file to its third ancestor, which
        // must be the XDG_DATA_HOME the hub was given.
        Assert.Equal(hub.DataRoot, Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(info.GetProperty("Paths").GetProperty("SettingsFile").GetString()))));
        // An unknown method comes back as a JSON-RPC error, and TestHub's read loop turns it into
        // an RpcError that carries the server's message.
        var err = await Assert.ThrowsAsync<RpcError>(() => hub.CallAsync("no.such.method"));
        Assert.Contains("no.such.method", err.Message);
        // Dispose closes the program's stdin and waits for it to exit, so exit code 0 means that
        // closed input is a normal end.
        hub.Dispose();
        Assert.Equal(0, hub.ExitCode);
    }

    [Fact]
    public async Task TheShellsFirstCallIsServedByStartedServices()
    {
        // The feed variable only has to be set for update.state to report Configured, so nothing
        // needs to answer at that address; finally clears it for later tests.
        Environment.SetEnvironmentVariable("LIQUID_UPDATE_FEED", "http://127.0.0.1:9/app.json");
        try
        {
            // Launch waits neither for app.info nor for the services-started log line, so the two
            // calls below race the hub's start.
            using var hub = TestHub.Launch();
            // Both go out before either answer, as the shell's first calls do.
            var view = hub.CallAsync("glassesView.state");
            var update = hub.CallAsync<Link.Backend.Services.UpdateService.StateDto>("update.state");
            Assert.NotEqual("", (await view).GetProperty("View").GetProperty("StreamUrl").GetString());
            Assert.True((await update).Configured);
        }
        finally { Environment.SetEnvironmentVariable("LIQUID_UPDATE_FEED", null); }
    }

    [Fact]
    public async Task DeveloperModeIsSavedAndPushed()
    {
        using var hub = await TestHub.StartAsync();
        Assert.True(await hub.CallAsync<bool>("app.setDeveloperMode", true));
        // WaitNotificationAsync searches everything already queued, so these two pushes may arrive
        // in either order.
        Assert.True((await hub.WaitNotificationAsync("app.developerModeChanged")).GetProperty("enabled").GetBoolean());
        Assert.True((await hub.WaitNotificationAsync("settings.changed")).GetProperty("DeveloperMode").GetBoolean());
        // The same value again changes nothing and pushes nothing.
        await hub.CallAsync("app.setDeveloperMode", true);
        // Waiting 500 ms without a second developerModeChanged shows that setting an unchanged
        // value pushes nothing.
        await Assert.ThrowsAsync<TimeoutException>(() => hub.WaitNotificationAsync("app.developerModeChanged", 500));
    }

    [Fact]
    public async Task OnboardingMessagesGoToTheHubLog()
    {
        using var hub = await TestHub.StartAsync();
        await hub.CallAsync("onboarding.log", "step 3 shown");
        var log = File.ReadAllText(Path.Combine(hub.DataRoot, "DORVIVIA", "Liquid", "Logs", "hub.log"));
        Assert.Contains("[onboarding] step 3 shown", log);
    }

    [Fact]
    public async Task LanguagesAreOfferedResolvedAndServed()
    {
        using var hub = await TestHub.StartAsync();
        // setLanguage answers with the language it resolved to, and while only English is offered,
        // zh-CN resolves to en.
        Assert.Equal("en", await hub.CallAsync<string>("i18n.setLanguage", "zh-CN"));   // only English offered yet
        Assert.Equal("en", await hub.CallAsync<string>("i18n.offer", new object[] { new[] { "zh-CN", "en", "fr" } }));
        // Now that zh-CN is offered, the bare "zh" resolves to it.
        Assert.Equal("zh-CN", await hub.CallAsync<string>("i18n.setLanguage", "zh"));
        // Without an argument i18n.table serves the current language's table, and with "en" it
        // serves the English one.
        var zh = await hub.CallAsync<Dictionary<string, string>>("i18n.table");
        var en = await hub.CallAsync<Dictionary<string, string>>("i18n.table", "en");
        Assert.Equal("切换到 2D", zh["glasses.action.to2d"]);
        Assert.Equal("Switch to 2D", en["glasses.action.to2d"]);
    }

    [Fact]
    public async Task SettingsPatchMergesSavesAndSurvivesARestart()
    {
        string root;
        using (var hub = await TestHub.StartAsync())
        {
            root = hub.DataRoot;
            // The lower-case key still patches GlassesViewScale, and the unknown key is dropped
            // from the answer, as the next lines check.
            var s = await hub.CallAsync("settings.update", JsonDocument.Parse("""{"glassesViewScale":2,"NoSuchSetting":1,"FeedbackEmail":"a@b.c"}""").RootElement);
            Assert.Equal(2, s.GetProperty("GlassesViewScale").GetInt32());
            Assert.False(s.TryGetProperty("NoSuchSetting", out _));
            Assert.Equal(2, (await hub.WaitNotificationAsync("settings.changed")).GetProperty("GlassesViewScale").GetInt32());
            // Unpatched settings stay as they were.
            await hub.CallAsync("settings.update", JsonDocument.Parse("""{"RecordMicrophone":true}""").RootElement);
        }
        // A new hub on the same root reads the saved file, so values from both patches must be
        // there.
        using var again = await TestHub.StartAsync(dataRoot: root);
        var saved = await again.CallAsync("settings.get");
        Assert.Equal(2, saved.GetProperty("GlassesViewScale").GetInt32());
        Assert.Equal("a@b.c", saved.GetProperty("FeedbackEmail").GetString());
        Assert.True(saved.GetProperty("RecordMicrophone").GetBoolean());
    }

    [Fact]
    public async Task ConsentIsKeptAcrossARestartAndWithdrawn()
    {
        string root;
        using (var hub = await TestHub.StartAsync())
        {
            root = hub.DataRoot;
            Assert.False((await hub.CallAsync("consent.get")).GetProperty("Accepted").GetBoolean());
            var accepted = await hub.CallAsync("consent.accept");
            Assert.Equal(4, accepted.GetProperty("AcceptedVersion").GetInt32());
        }
        using var again = await TestHub.StartAsync(dataRoot: root);
        Assert.True((await again.CallAsync("consent.get")).GetProperty("Accepted").GetBoolean());
        // Withdrawing answers with the updated consent, which is no longer accepted.
        Assert.False((await again.CallAsync("consent.withdraw")).GetProperty("Accepted").GetBoolean());
    }

    [Fact]
    public void MissingKeysFallBackToChineseThenToTheKey()
    {
        // L is static and shared by the whole test process, so its state is saved here and
        // restored in finally.
        var (lang, offered) = (L.Language, L.Languages.ToArray());
        try
        {
            L.AddResources(typeof(Link.Backend.HubServer).Assembly);
            L.Offer("zh-CN", "en");
            L.SetLanguage("en");
            // "fr" has no table, so the lookup falls back to the Chinese text.
            Assert.Equal(L.T("session.noRuntime", "zh-CN"), L.T("session.noRuntime", "fr"));
            Assert.Equal("no.such.key", L.T("no.such.key"));
            // Then joins two parts with a space and leaves out an empty second part.
            Assert.Equal("a b", L.Then("a", "b"));
            Assert.Equal("a", L.Then("a", ""));
            // Resolve maps another Chinese variant to the offered zh-CN, and any language that is
            // not offered to en.
            Assert.Equal("zh-CN", L.Resolve("zh-TW"));
            Assert.Equal("en", L.Resolve("de-DE"));
        }
        finally { L.Offer(offered); L.SetLanguage(lang); }
    }
}
