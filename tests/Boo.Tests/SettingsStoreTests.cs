/*
 * Checks that SettingsStore saves and loads settings.json in its folder and reports a first run
 * until something is saved. It also checks that keys missing from the file keep their defaults and
 * that unreadable JSON falls back to the defaults.
 */
using Boo.Services;

namespace Boo.Tests;

public sealed class SettingsStoreTests
{
    [Fact]
    public void FirstRunSaveAndLoadBackKeepingDefaultsForWhatTheFileLacks()
    {
        var folder = Temp.Folder();
        var store = new SettingsStore(folder);
        Assert.True(store.IsFirstRun);
        store.Load();
        Assert.Null(store.Current.Theme);

        var s = store.Current.Copy();
        s.Port = 6001;
        s.Theme = "Oscuro";
        s.CliAgents.Add(new CliAgent { Name = "Mio", Command = "mio" });
        store.Save(s);
        Assert.False(store.IsFirstRun);

        var again = new SettingsStore(folder);
        again.Load();
        Assert.Equal(6001, again.Current.Port);
        Assert.Equal("Oscuro", again.Current.Theme);
        Assert.Equal("mio", Assert.Single(again.Current.CliAgents).Command);

        // A file holding only Port keeps every other property at its default.
        File.WriteAllText(Path.Combine(folder, "settings.json"), """{ "Port": 7000 }""");
        again.Load();
        Assert.Equal(7000, again.Current.Port);
        Assert.Equal(new AppSettings().Rules, again.Current.Rules);
        Assert.Equal(ExplanationDetail.DefaultKey, again.Current.Detail);
    }

    [Fact]
    public void AnUnreadableFileLoadsTheDefaults()
    {
        var folder = Temp.Folder();
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{ no es json");
        var store = new SettingsStore(folder);
        store.Load();
        // 5199 is the default port.
        Assert.Equal(5199, store.Current.Port);
    }
}
