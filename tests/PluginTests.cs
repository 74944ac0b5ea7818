using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using Xunit;

// The stand-ins hold static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    // A near lobby and a far one that can be joined, one of another version and a full one. In the
    // window after P: 3 Refresh, 4 Close, 8 the search field, 9 Regional, 10 Expand and 12 Join on
    // lobby 100, 13 Global, 16 Join on lobby 200.
    private const string Lobbies = @"
steam 7 Me
lobby 100 near 4 1.0.0 10:Owner:30 11::42
lobby 200 far 4 1.0.0 20:Far:50
lobby 300 near 4 0.9.0 30:Old:10
lobby 400 near 1 1.0.0 40:Full:10
";

    /// <summary>
    /// Set by Run so that a test can call the loaded plug-in's methods by reflection afterwards.
    /// </summary>
    private BaseUnityPlugin _plugin;

    /// <summary>
    /// Runs a script in a folder of its own and returns what it printed, split at each command:
    /// [0] is what came before the first one.
    /// </summary>
    private string[] Run(string script, string config = null)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        if (config != null)
        {
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            // The file name must match the plug-in's GUID, because the stub config file is named
            // after that GUID.
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "com.sampledev.bopl.lobbybrowser.cfg"), config);
        }
        // This must come before Program.Run, because the plug-in's constructor resolves its config
        // path against the working directory.
        Directory.SetCurrentDirectory(folder);
        StringWriter output = new StringWriter();
        _plugin = Program.Run(new StringReader(script), output);
        // Each command is echoed as "> line", so every piece after the first starts with a command
        // followed by its screen. With the five Lobbies commands, screens[6] is the first command
        // after them.
        return output.ToString().Split("\n> ");
    }

    private static string Last(string[] screens)
    {
        return screens[screens.Length - 1];
    }

    private static int ClientSideMods
    {
        get { return CharacterSelectHandler_online.clientSideMods_you_can_increment_this_to_enable_matchmaking_for_your_mods__please_dont_use_it_to_cheat_thats_really_cringe_especially_if_its_desyncing_others___you_didnt_even_win_on_your_opponents_screen___I_cannot_imagine_a_sadder_existence; }
    }

    [Fact]
    public void LoadLogsAndRegistersOneClientSideModAllowance()
    {
        string[] screens = Run(string.Empty);

        Assert.Contains("[LobbyBrowser] loaded.", screens[0]);
        Assert.Equal(1, ClientSideMods);
        // Calling Start a second time must not add a second allowance to the counter.
        _plugin.GetType().GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_plugin, null);
        Assert.Equal(1, ClientSideMods);
    }

    [Fact]
    public void ToggleKeyEscapeAndCloseOpenAndCloseTheWindow()
    {
        // Screen 6 is the window opened by P, and 7 is Escape closing it. At 9, Close (control 4)
        // closes it. At 11 a click focuses the search field, and at 12 the typed letter lands in
        // it.
        string[] screens = Run(Lobbies + "key P\nkey Escape\nkey P\nclick 4\nkey P\nclick 8\ntype p");

        Assert.Contains("Lobby 100", screens[6]);
        Assert.StartsWith("key Escape\n(window closed)", screens[7]);
        Assert.StartsWith("click 4\n(window closed)", screens[9]);
        Assert.Contains("8 textfield p", screens[12]);

        // With ToggleKey bound to F5 in the config, P no longer opens the window and F5 does.
        screens = Run("key P\nkey F5", "[Controls]\nToggleKey = F5\n");
        Assert.StartsWith("key P\n(window closed)", screens[1]);
        Assert.Contains("window Bopl Lobby Browser", screens[2]);
    }

    [Fact]
    public void SearchListsCompatibleOpenLobbiesRegionalThenGlobal()
    {
        // Lobby 500 appears only after the Refresh at 8, not when it is published at 7. After
        // Steam logs off at 9, the next Refresh shows the error and no lobbies. Lobby 300 runs
        // another version and lobby 400 has no free slot, so neither is listed.
        string[] screens = Run(Lobbies + "key P\nlobby 500 near 4 1.0.0 50:New:10\nclick 3\nsteam off\nclick 3");

        Assert.Matches(new Regex(@"Regional  \(1\).*Lobby 100.*Global \(outside regional results\)  \(1\).*Lobby 200", RegexOptions.Singleline), screens[6]);
        Assert.DoesNotContain("Lobby 300", screens[6]);
        Assert.DoesNotContain("Lobby 400", screens[6]);
        Assert.Contains("Lobby 500", screens[8]);
        Assert.Contains("6 label Steam is not initialized or not logged in.", screens[10]);
        Assert.DoesNotContain("Lobby 100", screens[10]);
    }

    [Fact]
    public void SearchTextFiltersLobbiesById()
    {
        // Typed text accumulates in the focused field. "20" matches only lobby 200, and the second
        // type makes the search "209", which matches no id.
        string[] screens = Run(Lobbies + "key P\nclick 8\ntype 20\ntype 9");

        Assert.Contains("Lobby 200", screens[8]);
        Assert.DoesNotContain("Lobby 100", screens[8]);
        Assert.Contains("No lobbies match that search.", screens[8]);
        Assert.DoesNotContain("Lobby 200", screens[9]);
    }

    [Fact]
    public void SectionsCollapseAndEntriesExpand()
    {
        string[] screens = Run(Lobbies + "key P\nclick 10\nclick 9");

        // Clicking control 10 expands lobby 100's entry and adds its details line. Clicking
        // control 9 then collapses the whole regional section.
        Assert.Contains("10 toggle [x] Collapse\n11 label 2/4 players  |  Lobby 100\n12 button Join\n13 label Player names and ping are shown only after you join this lobby.", screens[7]);
        Assert.DoesNotContain("Lobby 100", screens[8]);
        Assert.Contains("Lobby 200", screens[8]);
    }

    [Fact]
    public void JoinIsConfirmedByTheCurrentLobbyAndNoLongerOffered()
    {
        // Screen 7 comes right after Join is clicked. After a second of frames the current lobby
        // is 100, and lobby 100 is no longer listed, even after the Refresh at 9.
        string[] screens = Run(Lobbies + "key P\nclick 12\nwait 1\nclick 3");

        Assert.Contains("12 button Joining... (disabled)\n13 toggle [x] Global (outside regional results)  (1)  |  1 additional worldwide lobby/lobbies.\n", screens[7]);
        Assert.Contains("6 label Joined lobby 100.", screens[8]);
        Assert.DoesNotContain("Lobby 100", screens[8]);
        Assert.DoesNotContain("Lobby 100", screens[9]);
    }

    [Fact]
    public void JoinIsRefusedForAnotherVersionAndTimesOutForAFullLobby()
    {
        // Lobby 100 is republished in place as 0.9.0, so its listed entry refuses the join. Lobby
        // 200 is made full (at most 1 member, with one member), so the stub's JoinLobby changes
        // nothing. The plug-in then reports failure between 19 and 21 seconds after asking.
        string[] screens = Run(Lobbies + "key P\nlobby 100 near 4 0.9.0 10:Owner:30\nclick 12\nlobby 200 far 1 1.0.0 20:Far:50\nclick 16\nwait 19\nwait 2");

        Assert.Contains("6 label This lobby is running a different game version and cannot be joined.", screens[8]);
        Assert.Contains("12 button Join\n", screens[8]);
        Assert.Contains("6 label Asking the game's normal lobby flow to join lobby 200...", screens[11]);
        Assert.Contains("6 label Join was not confirmed: current lobby ID did not match lobby 200.", screens[12]);
        Assert.Contains("16 button Join\n", screens[12]);
    }

    [Fact]
    public void CurrentLobbyListsItsPlayersWithHostAndPing()
    {
        string[] screens = Run(Lobbies + "key P\nclick 12\nwait 1");

        Assert.Contains("7 label Not currently in a lobby.", screens[6]);
        // Member 11 has an empty name, so its id is shown instead. The local player, added by the
        // join, has no ping entry.
        Assert.Contains("7 label Currently in lobby 100  |  3 player(s)\n8 label   HOST  Owner  |  30 ms\n9 label   11  |  42 ms\n10 label   Me  |  Ping unavailable", screens[8]);
    }

    [Fact]
    public void WindowIsSizedAndKeptOnTheScreen()
    {
        // At the default 1280x720 the 620x460 window is centred: (1280-620)/2 = 330 and
        // (720-460)/2 = 130. At 500x400 it is 484x384 at (16, 16), ending at the screen's edge. At
        // 300x200 it stays at 320x240 at (0, 0), larger than the screen.
        string[] screens = Run("key P\nscreen 500 400\nwait 0.1\nscreen 300 200\nwait 0.1");

        Assert.Contains("window Bopl Lobby Browser at (330, 130) size 620x460", screens[1]);
        Assert.Contains("window Bopl Lobby Browser at (16, 16) size 484x384", screens[3]);
        Assert.Contains("window Bopl Lobby Browser at (0, 0) size 320x240", screens[5]);
    }
}
