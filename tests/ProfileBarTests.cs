using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Game.HomeDirectory;
using GameHost;
using ModProfiles;
using Newtonsoft.Json.Linq;
using UI.Common;
using Xunit;

// Harmony's patches and the mod's static state are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class ProfileBarTests : IDisposable
{
    private const string Self = "sysato/mod-profiles";
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("mod-profiles-").FullName;
    private GameSession _game;

    private string FilePath => Path.Combine(_folder, "ModSettings", "mod-profiles.json");
    private string Screen => Program.Screen(_game.Menu);
    private JObject SavedFile => JObject.Parse(File.ReadAllText(FilePath));

    private void Mod(string identifier, string extra = "")
    {
        // The slash is swapped so that the identifier makes one folder name, for example "ex/a"
        // becomes "ex_a". The name is the identifier upper-cased, which is why messages show
        // "EX/WEATHER". The extra text is raw JSON placed after the name, so it must start with a
        // comma.
        var dir = Directory.CreateDirectory(Path.Combine(_folder, "Mods", identifier.Replace('/', '_'))).FullName;
        File.WriteAllText(Path.Combine(dir, "Definition.json"), "{\"identifier\":\"" + identifier + "\",\"name\":\"" + identifier.ToUpperInvariant() + "\"" + extra + "}");
    }

    private void ProfilesFile(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllText(FilePath, json);
    }

    /// <summary>The game starts with these ticks, loads the mod and opens Manage Mods.</summary>
    private void Start(params string[] ticks)
    {
        Mod(Self);
        // Self is always appended. This keeps the list from being empty, which would make
        // GameSession enable every installed mod, and it is why the expected ticks include Self.
        _game = new GameSession(_folder, ticks.Append(Self).ToList());
        // The mod is started from the test's own reference instead of through LoadMods, since its
        // Definition.json lists no assemblies.
        _game.Start(new ModProfilesMod(), Self);
        _game.OpenMenu();
    }

    /// <summary>
    /// This skips the interactable check that Program.Run makes, and it throws if no button has
    /// that title.
    /// </summary>
    private void Press(string title) => _game.Menu.Panel.Button(title).OnPress();

    private void Answer(string button, string text = null)
    {
        Assert.True(ModalAlertController.Answer(button, text));
        _game.Menu.RunFrame();
    }

    public void Dispose()
    {
        // _game is still null when a test fails before Start.
        _game?.Unload();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void LoadShowsTheProfilesAndUnloadTakesTheBarAway()
    {
        ProfilesFile("{\"version\":1,\"profiles\":[{\"name\":\"Main\"},{\"name\":\"Test\"}]}");
        Start();
        // Entry 0 is a placeholder, so OnPick(1) picks the first profile.
        Assert.Equal(new[] { "Pick a profile...", "Main", "Test" }, _game.Menu.Panel.Dropdown.Options);

        _game.Unload();
        // The menu is reopened after unloading, so the panel is built again without the mod's bar.
        _game.OpenMenu();
        Assert.Null(_game.Menu.Panel.Dropdown);
    }

    [Fact]
    public void PickTicksTheProfilesInstalledModsAndReportsRefusals()
    {
        Mod("ex/a"); Mod("ex/b"); Mod("ex/cam", ",\"scope\":\"client\""); Mod("ex/cam2", ",\"scope\":\"client\"");
        Mod("ex/weather", ",\"requires\":[\"ex/clouds\"]");
        ProfilesFile("{\"version\":1,\"profiles\":[{\"name\":\"Pick\",\"selected\":[\"ex/a\",\"ex/weather\",\"ex/cam2\",\"ex/gone\"]}]}");
        Start("ex/b", "ex/cam");

        _game.Menu.Panel.Dropdown.OnPick(1);
        _game.Menu.RunFrame();

        // Traced from ticks ex/b, ex/cam and Self. ex/b is dropped and ex/a is added. The
        // client-only ex/cam stays ticked and ex/cam2 is not added, although only ex/cam2 is in
        // the profile. The missing ex/gone and the refused ex/weather stay unticked, and Self is
        // kept.
        Assert.Equal(new[] { "ex/a", "ex/cam", Self }, _game.Controller.UserSelectedMods.OrderBy(s => s, StringComparer.Ordinal));
        Assert.Contains("Couldn't enable: EX/WEATHER (requires ex/clouds, which isn't installed)", Screen);
        Assert.Equal("Pick", (string)SavedFile["lastProfile"]);
    }

    [Fact]
    public void SaveAsKeepsTheTicksAsANewCurrentProfile()
    {
        Mod("ex/b"); Mod("ex/a");
        Start("ex/b", "ex/a");

        Press("Save as...");
        // " <Main>\n" is saved as "Main", the same cleaning seen in the load test.
        Answer("Save", " <Main>\n");

        var file = SavedFile;
        Assert.Equal("Main", (string)file["lastProfile"]);
        // The ticks are saved in ordinal order, so ex/a comes before ex/b although ex/b was ticked
        // first.
        Assert.Equal(new[] { "ex/a", "ex/b", Self }, file["profiles"][0]["selected"].Values<string>());
        Assert.NotEqual("", (string)file["profiles"][0]["savedAt"]);
        Assert.Contains("Current profile: Main (2 mods)", Screen);
    }

    [Fact]
    public void UpdateReplacesTheCurrentProfilesMods()
    {
        Mod("ex/a"); Mod("ex/b");
        ProfilesFile("{\"version\":1,\"lastProfile\":\"Main\",\"profiles\":[{\"name\":\"Main\",\"selected\":[\"ex/a\"]}]}");
        Start("ex/b");

        Press("Update");
        Answer("Update");

        // Update replaces the profile's list with the current ticks, so ex/a is dropped.
        Assert.Equal(new[] { "ex/b", Self }, SavedFile["profiles"][0]["selected"].Values<string>());
    }

    [Fact]
    public void DeleteRemovesTheCurrentProfileAndKeepsTheTicks()
    {
        Mod("ex/a");
        ProfilesFile("{\"version\":1,\"lastProfile\":\"Main\",\"profiles\":[{\"name\":\"Main\"},{\"name\":\"Other\"}]}");
        Start("ex/a");

        Press("Delete");
        Answer("Delete");

        var file = SavedFile;
        Assert.Null((string)file["lastProfile"]);
        // Deleting the current profile also clears lastProfile, while the remaining profiles and
        // the ticks stay as they were.
        Assert.Equal(new[] { "Other" }, file["profiles"].Select(p => (string)p["name"]));
        Assert.Contains("ex/a", _game.Controller.UserSelectedMods);
    }

    [Fact]
    public void ANewerFileIsReadOnlyAndLeftAsItWas()
    {
        const string text = "{\"version\":2,\"lastProfile\":\"Main\",\"profiles\":[{\"name\":\"Main\"}]}";
        ProfilesFile(text);
        Start();

        Assert.Contains("<color=#E0A040>mod-profiles.json was written by a newer Mod Profiles (file version 2).", Screen);
        Assert.All(new[] { "Save as...", "Update", "Delete" }, title => Assert.False(_game.Menu.Panel.Button(title).IsInteractable));
        _game.Menu.Panel.Dropdown.OnPick(1);
        // The text is compared whole, so even a rewrite that changed only the formatting would
        // fail this check.
        Assert.Equal(text, File.ReadAllText(FilePath));
    }

    [Fact]
    public void TwoEnabledPacksCarryingOneAssemblyAreWarnedOf()
    {
        // The test's own build of the mod is copied into two packs under another file name. The
        // warning is expected to name ModProfiles.dll rather than Copy.dll, and LoadMods is never
        // called, so neither copy is loaded.
        var dll = typeof(ModProfilesMod).Assembly.Location;
        foreach (var id in new[] { "ex/one", "ex/two" })
        {
            Mod(id, ",\"assemblies\":[\"Copy.dll\"]");
            File.Copy(dll, Path.Combine(_folder, "Mods", id.Replace('/', '_'), "Copy.dll"));
        }
        Start("ex/one", "ex/two");

        Assert.Contains("EX/TWO and EX/ONE both carry ModProfiles.dll; only one of them can load it per session.", Screen);
    }

    [Fact]
    public void AFailingPickPutsTheTicksBackAndTurnsTheBarOff()
    {
        // A null requirement makes ComputeModSelection throw when it calls ContainsKey(null), so
        // picking "Broken" fails while the ticks are being resolved.
        Mod("ex/a"); Mod("ex/broken", ",\"requires\":[null]");
        ProfilesFile("{\"version\":1,\"profiles\":[{\"name\":\"Broken\",\"selected\":[\"ex/broken\"]}]}");
        Start("ex/a");
        var failed = typeof(ModProfilesMod).Assembly.GetType("ModProfiles.ManageModsPatch").GetField("_failed", BindingFlags.NonPublic | BindingFlags.Static);
        try
        {
            _game.Menu.Panel.Dropdown.OnPick(1);
            _game.Menu.RunFrame();

            Assert.Equal(new[] { "ex/a", Self }, _game.Controller.UserSelectedMods.OrderBy(s => s, StringComparer.Ordinal));
            Assert.Null(_game.Menu.Panel.Dropdown);
        }
        finally { failed.SetValue(null, false); }
    }

    // --- The rules the jobs rest on ---

    [Fact]
    public void LoadCleansTheFileAndSaveWritesItBackSortedWithABackup()
    {
        var original = "{\"version\":1,\"profiles\":[" +
            "{\"name\":\"Zed\",\"selected\":[\" ex/a \",\"ex/a\",\"\",\"EX/A\"]}," +
            "{\"name\":\"  <Main> Run\\n\"},{\"name\":\" main run \"},{\"name\":\"<>\"}," +
            "{\"name\":\"Long" + new string('x', 61) + "\"}]}";
        ProfilesFile(original);
        Start();
        // Traced from the file: the spaces, the angle brackets and the line break are stripped
        // from the second name, giving "Main Run". " main run " is then dropped as a
        // case-insensitive duplicate, "<>" is dropped because it cleans to nothing, and the
        // 65-character name is cut to 60.
        Assert.Equal(new[] { "Pick a profile...", "Zed", "Main Run", "Long" + new string('x', 56) }, _game.Menu.Panel.Dropdown.Options);

        _game.Menu.Panel.Dropdown.OnPick(1);

        var file = SavedFile;
        Assert.Equal(1, (int)file["version"]);
        Assert.Equal(new[] { "Long" + new string('x', 56), "Main Run", "Zed" }, file["profiles"].Select(p => (string)p["name"]));
        // The list is cleaned too: " ex/a " is trimmed and merges with "ex/a", "" is dropped, and
        // "EX/A" stays because identifiers are compared case-sensitively. It is index 2 because
        // the profiles are saved sorted by name.
        Assert.Equal(new[] { "ex/a", "EX/A" }, file["profiles"][2]["selected"].Values<string>());
        // The save keeps the text as it was before in the .bak file and leaves no .saving file
        // behind. Unlike the pick test, no frame is run before these checks.
        Assert.Equal(original, File.ReadAllText(FilePath + ".bak"));
        Assert.False(File.Exists(FilePath + ".saving"));
    }

    [Fact]
    public void AnUnreadableFileOrNoDocumentsFolderMakesTheProfilesReadOnly()
    {
        ProfilesFile("{ not json");
        Start();
        Assert.Contains("<color=#E0A040>Could not read " + FilePath, Screen);
        Assert.False(_game.Menu.Panel.Button("Save as...").IsInteractable);
        Assert.Equal("{ not json", File.ReadAllText(FilePath));
        _game.Unload();

        _game = new GameSession(_folder, new[] { Self });
        // This is set after GameSession has assigned the folder and before the mod starts, so the
        // mod sees no documents folder.
        UserPaths.RailroaderDirectory = null;
        _game.Start(new ModProfilesMod(), Self);
        _game.OpenMenu();
        Assert.Contains("<color=#E0A040>Could not find the Railroader documents folder.", Screen);
        Assert.False(_game.Menu.Panel.Button("Save as...").IsInteractable);
    }

    [Fact]
    public void SaveAsRefusesAnEmptyOrUsedNameAndWarnsWhenTheFileCantBeWritten()
    {
        const string text = "{\"version\":1,\"profiles\":[{\"name\":\"Main\"}]}";
        ProfilesFile(text);
        Start();

        Press("Save as...");
        Answer("Save", " <> ");
        // " <> " cleans to an empty name, so the dialog just closes and no other modal opens.
        Assert.Null(ModalAlertController.Open);
        Press("Save as...");
        // "MAIN" clashes with "Main" because names are compared without regard to case.
        Answer("Save", "MAIN");
        Assert.Equal("Profile Exists", ModalAlertController.Open.Title);
        Assert.Equal(text, File.ReadAllText(FilePath));

        // A directory at the .saving path makes the write fail, and the profiles file must be left
        // untouched.
        Directory.CreateDirectory(FilePath + ".saving");
        Press("Save as...");
        Answer("Save", "New");
        Assert.Equal("Profile Not Saved", ModalAlertController.Open.Title);
        Assert.Equal(text, File.ReadAllText(FilePath));
    }

    [Fact]
    public void StatusNamesModsNotInstalledAndTicksThatDiffer()
    {
        Mod("ex/a"); Mod("ex/b");
        ProfilesFile("{\"version\":1,\"lastProfile\":\"Main\",\"profiles\":[{\"name\":\"Main\",\"selected\":[\"ex/a\",\"ex/gone\"],\"disabledBuiltins\":[\"ex/old\"]}]}");
        Start("ex/a");
        Assert.Contains("Current profile: Main (2 mods)<color=#9A9A9A>, matches the mods ticked below", Screen);
        Assert.Contains("2 mods in it aren't installed: ex/gone, ex/old", Screen);

        // Ticking through the menu recomputes the selection and rebuilds the panel, so the status
        // line changes without a frame being run.
        _game.Menu.Tick("ex/b", true);
        Assert.Contains("the mods ticked below differ from it", Screen);
    }
}
