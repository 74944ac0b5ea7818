/*
 * Adds an in-game window, opened by a configurable key, that lists public Steam lobbies whose
 * "version" data equals the game's version and that have at least one free slot, and lets the
 * player join one through the game's own SteamManager join method. Update polls the game's current
 * lobby, handles the toggle and Esc keys, and rebuilds the roster of the lobby the player is in.
 * RefreshLobbies runs a regional query and then a worldwide query, and keeps worldwide results
 * only if they are not already regional. OnGUI draws the window each frame from the shared lists
 * and status strings. A join records a pending lobby ID, which ObserveCurrentLobby later confirms
 * by matching the game's current lobby ID, or gives up after a timeout.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.InputSystem;

[BepInPlugin("com.sampledev.bopl.lobbybrowser", "Bopl Lobby Browser", "1.4.0")]
public sealed class BoplLobbyBrowserPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Snapshot of one search result. The ID text is kept for filtering, and Expanded holds
    /// per-entry UI state that lasts until the list is cleared by the next search.
    /// </summary>
    private sealed class LobbyEntry
    {
        public LobbyEntry(Lobby lobby, string idText, int memberCount, int maxMembers, bool compatible)
        {
            Lobby = lobby;
            IdText = idText;
            MemberCount = memberCount;
            MaxMembers = maxMembers;
            Compatible = compatible;
            Expanded = false;
        }

        public Lobby Lobby { get; }
        public string IdText { get; }
        public int MemberCount { get; }
        public int MaxMembers { get; }
        public bool Compatible { get; }
        public bool Expanded { get; set; }

        /// <summary>
        /// An empty or whitespace query matches every entry. Otherwise this is a case-insensitive
        /// substring test on the decimal ID text, so the query "48" matches the ID text "1234867".
        /// </summary>
        public bool Matches(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return true;
            }
            return IdText.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
    /// <summary>
    /// Cap applied to each Steam query, so each section holds at most this many entries.
    /// </summary>
    private const int MaxLobbyResults = 20;
    /// <summary>
    /// Seconds, measured with realtimeSinceStartup, that a pending join may go unconfirmed before
    /// it is abandoned.
    /// </summary>
    private const float JoinConfirmationTimeout = 20f;
    /// <summary>
    /// Lobby poll interval while a join is pending; otherwise Update polls once per second.
    /// </summary>
    private const float LobbyCheckInterval = 0.25f;
    /// <summary>
    /// Preferred window size; UpdateWindowBounds shrinks it on small screens.
    /// </summary>
    private const float WindowWidth = 620f;
    private const float WindowHeight = 460f;

    /// <summary>
    /// Neither list gets the current lobby when results are added, and the global list never
    /// repeats an ID already in the regional list.
    /// </summary>
    private readonly List<LobbyEntry> _regionalLobbies = new List<LobbyEntry>();
    private readonly List<LobbyEntry> _globalLobbies = new List<LobbyEntry>();
    private string _searchText = string.Empty;
    private string _status = "Press P to search regional and global public lobbies.";
    private string _regionalStatus = "Not searched.";
    private string _globalStatus = "Not searched.";
    /// <summary>
    /// Rebuilt once per second while the window is open; an empty array means the player is not in
    /// a lobby.
    /// </summary>
    private string[] _currentLobbyRoster = Array.Empty<string>();
    private string _currentLobbyIdText = string.Empty;
    private bool _regionalExpanded = true;
    private bool _globalExpanded = true;
    private ConfigEntry<KeyboardShortcut> _toggleKey;
    private Vector2 _scrollPosition;
    private Rect _windowRect;
    private bool _isOpen;
    private bool _isRefreshing;
    private bool _isJoining;
    private float _nextLobbyCheck;
    private float _nextRosterRefresh;
    private float _joinStartedAt;
    /// <summary>
    /// Zero means no current lobby.
    /// </summary>
    private ulong _currentLobbyId;
    /// <summary>
    /// Nonzero while a join awaits confirmation; this keeps lobby polling running even when the
    /// window is closed.
    /// </summary>
    private ulong _pendingJoinLobbyId;
    /// <summary>
    /// Guards the counter increment in Start so it happens at most once per plugin instance.
    /// </summary>
    private bool _clientSideAllowanceRegistered;
    private GUIStyle _creditStyle;

    private void Awake()
    {
        // Only the shortcut's MainKey is used later, and only keys that ConvertKey maps (A–Z,
        // Escape, F1–F12) can open the window.
        _toggleKey = Config.Bind(
            "Controls",
            "ToggleKey",
            new KeyboardShortcut(KeyCode.P),
            "Open or close the lobby browser.");
        // Sets the initial centred rectangle before the first OnGUI call.
        UpdateWindowBounds();
        Logger.LogInfo("[LobbyBrowser] loaded. Press P to list compatible public lobbies; no lobby is joined automatically.");
    }

    private void Start()
    {
        if (_clientSideAllowanceRegistered)
        {
            return;
        }

        try
        {
            // Adds one to the game's static counter. The flag is set only after this succeeds, so
            // a failure leaves the plugin unregistered.
            CharacterSelectHandler_online.clientSideMods_you_can_increment_this_to_enable_matchmaking_for_your_mods__please_dont_use_it_to_cheat_thats_really_cringe_especially_if_its_desyncing_others___you_didnt_even_win_on_your_opponents_screen___I_cannot_imagine_a_sadder_existence++;
            _clientSideAllowanceRegistered = true;
            Logger.LogInfo("[LobbyBrowser] registered one client-side mod allowance in Start.");
        }
        catch (Exception ex)
        {
            Logger.LogError("[LobbyBrowser] failed to register client-side mod allowance: " + ex);
        }
    }

    private void Update()
    {
        // Unscaled time keeps polling going when the game's time scale is zero.
        float now = Time.unscaledTime;
        // Polls while the window is open or a join is pending. With a pending join at now = 10,
        // the next check is at 10.25; without one it is at 11.
        if ((_isOpen || _pendingJoinLobbyId != 0UL) && now >= _nextLobbyCheck)
        {
            ObserveCurrentLobby();
            _nextLobbyCheck = now + (_pendingJoinLobbyId == 0UL ? 1f : LobbyCheckInterval);
        }

        if (_isOpen && now >= _nextRosterRefresh)
        {
            RefreshCurrentLobbyRoster();
            _nextRosterRefresh = now + 1f;
        }

        // With no keyboard device, input is skipped, but the polling above has already run.
        if (Keyboard.current == null)
        {
            return;
        }

        try
        {
            Key configuredKey = ConvertKey(_toggleKey.Value.MainKey);
            if (configuredKey != Key.None && Keyboard.current[configuredKey].wasPressedThisFrame)
            {
                // While the window is open, the key closes it only if no named control has focus,
                // so typing that letter into the named search field does not close the window.
                if (!_isOpen || string.IsNullOrEmpty(GUI.GetNameOfFocusedControl()))
                {
                    _isOpen = !_isOpen;
                    if (_isOpen)
                    {
                        // Observes right away so results that contain the lobby the player is now
                        // in are pruned before the first draw.
                        ObserveCurrentLobby();
                        _nextLobbyCheck = Time.unscaledTime + 1f;
                    }
                    // Searches automatically only when both lists are empty, such as on the first
                    // open.
                    if (_isOpen && _regionalLobbies.Count == 0 && _globalLobbies.Count == 0)
                    {
                        RefreshLobbies();
                    }
                }
            }

            if (_isOpen && Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                _isOpen = false;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError("[LobbyBrowser] input handling failed: " + ex);
        }
    }

    /// <summary>
    /// Maps a legacy KeyCode to an Input System Key. Letters use an offset that relies on both
    /// enums listing A–Z in order: KeyCode.P is 15 past A, which gives Key.A + 15 = Key.P. Unmapped
    /// keys return None, and Update then ignores the toggle.
    /// </summary>
    private static Key ConvertKey(KeyCode keyCode)
    {
        if (keyCode >= KeyCode.A && keyCode <= KeyCode.Z)
        {
            return Key.A + (keyCode - KeyCode.A);
        }

        switch (keyCode)
        {
            case KeyCode.Escape:
                return Key.Escape;
            case KeyCode.F1:
                return Key.F1;
            case KeyCode.F2:
                return Key.F2;
            case KeyCode.F3:
                return Key.F3;
            case KeyCode.F4:
                return Key.F4;
            case KeyCode.F5:
                return Key.F5;
            case KeyCode.F6:
                return Key.F6;
            case KeyCode.F7:
                return Key.F7;
            case KeyCode.F8:
                return Key.F8;
            case KeyCode.F9:
                return Key.F9;
            case KeyCode.F10:
                return Key.F10;
            case KeyCode.F11:
                return Key.F11;
            case KeyCode.F12:
                return Key.F12;
            default:
                return Key.None;
        }
    }

    /// <summary>
    /// async void, so no caller awaits it; _isRefreshing blocks overlapping searches started from
    /// the toggle key or the Refresh button. The searches run one after the other because worldwide
    /// deduplication needs the regional list to be complete.
    /// </summary>
    private async void RefreshLobbies()
    {
        if (_isRefreshing)
        {
            return;
        }

        _isRefreshing = true;
        _status = "Searching regionally, then across all regions for version " + Constants.version + "...";

        try
        {
            // Both lists are emptied so the window does not show results from an earlier session.
            if (!SteamClient.IsValid || !SteamClient.IsLoggedOn)
            {
                _status = "Steam is not initialized or not logged in.";
                _regionalLobbies.Clear();
                _globalLobbies.Clear();
                return;
            }

            _regionalStatus = "Searching...";
            _globalStatus = "Waiting for regional search...";
            // Cleared before the awaits, so the sections show as empty while the search runs.
            _regionalLobbies.Clear();
            _globalLobbies.Clear();

            Lobby[] regionalResults = await RequestLobbies(true);
            AddResults(_regionalLobbies, regionalResults);
            _regionalStatus = _regionalLobbies.Count + " compatible open lobby/lobbies.";
            _globalStatus = "Searching worldwide...";

            Lobby[] globalResults = await RequestLobbies(false);
            AddGlobalResults(globalResults);
            _globalStatus = _globalLobbies.Count + " additional worldwide lobby/lobbies.";

            _status = "Search complete. Regional results are listed separately from additional worldwide results.";
            Logger.LogInfo("[LobbyBrowser] search completed; regional=" + _regionalLobbies.Count + ", additional worldwide=" + _globalLobbies.Count + ".");
        }
        catch (Exception ex)
        {
            _status = "Lobby search failed: " + ex.GetType().Name + " (see BepInEx log).";
            Logger.LogError("[LobbyBrowser] lobby search failed: " + ex);
        }
        finally
        {
            _isRefreshing = false;
        }
    }

    /// <summary>
    /// The version, free-slot and result-count filters are sent with the query. Only the distance
    /// filter differs between the regional and the worldwide search.
    /// </summary>
    private static async Task<Lobby[]> RequestLobbies(bool regional)
    {
        LobbyQuery query = SteamMatchmaking.LobbyList
            .WithMaxResults(MaxLobbyResults)
            .WithKeyValue("version", Constants.version)
            .WithSlotsAvailable(1);
        query = regional ? query.FilterDistanceClose() : query.FilterDistanceWorldwide();
        return await query.RequestAsync();
    }

    /// <summary>
    /// A null result adds nothing. The lobby the player is currently in is skipped.
    /// </summary>
    private void AddResults(List<LobbyEntry> destination, Lobby[] results)
    {
        if (results == null)
        {
            return;
        }
        for (int i = 0; i < results.Length; i++)
        {
            if ((ulong)results[i].Id != _currentLobbyId)
            {
                destination.Add(CreateLobbyEntry(results[i]));
            }
        }
    }

    /// <summary>
    /// Builds a set of regional IDs so worldwide results that overlap are dropped. If the worldwide
    /// search returns A, B and C and the regional list holds B, the global list gets A and C.
    /// </summary>
    private void AddGlobalResults(Lobby[] results)
    {
        if (results == null)
        {
            return;
        }

        HashSet<ulong> regionalIds = new HashSet<ulong>();
        for (int i = 0; i < _regionalLobbies.Count; i++)
        {
            regionalIds.Add(_regionalLobbies[i].Lobby.Id);
        }

        for (int i = 0; i < results.Length; i++)
        {
            ulong id = results[i].Id;
            if (!regionalIds.Contains(id) && id != _currentLobbyId)
            {
                _globalLobbies.Add(CreateLobbyEntry(results[i]));
            }
        }
    }

    /// <summary>
    /// Reads the game's current lobby ID, or 0 when there is no manager, and prunes a newly entered
    /// lobby from both result lists. It then settles a pending join: a matching ID confirms it;
    /// otherwise a join started at realtime 100 that is still unmatched at 120 times out.
    /// </summary>
    private void ObserveCurrentLobby()
    {
        try
        {
            SteamManager manager = SteamManager.instance;
            ulong previousCurrentLobbyId = _currentLobbyId;
            _currentLobbyId = manager == null ? 0UL : (ulong)manager.currentLobby.Id;
            if (_currentLobbyId != 0UL && _currentLobbyId != previousCurrentLobbyId)
            {
                RemoveLobbyFromSearchResults(_currentLobbyId);
            }

            if (_pendingJoinLobbyId != 0UL && _currentLobbyId == _pendingJoinLobbyId)
            {
                _pendingJoinLobbyId = 0UL;
                _isJoining = false;
                _status = "Joined lobby " + _currentLobbyId + ".";
                Logger.LogInfo("[LobbyBrowser] confirmed lobby join by current lobby ID " + _currentLobbyId + ".");
            }
            else if (_pendingJoinLobbyId != 0UL && Time.realtimeSinceStartup - _joinStartedAt >= JoinConfirmationTimeout)
            {
                // Copied before clearing so the status message can name the lobby.
                ulong expectedLobbyId = _pendingJoinLobbyId;
                _pendingJoinLobbyId = 0UL;
                _isJoining = false;
                _status = "Join was not confirmed: current lobby ID did not match lobby " + expectedLobbyId + ".";
                Logger.LogWarning("[LobbyBrowser] join timed out without current lobby ID matching " + expectedLobbyId + ".");
            }
        }
        catch (Exception ex)
        {
            // Only logs; any pending join is left as is, so the next poll tries again.
            Logger.LogWarning("[LobbyBrowser] could not check current lobby ID: " + ex.Message);
        }
    }

    private void RemoveLobbyFromSearchResults(ulong lobbyId)
    {
        _regionalLobbies.RemoveAll(entry => (ulong)entry.Lobby.Id == lobbyId);
        _globalLobbies.RemoveAll(entry => (ulong)entry.Lobby.Id == lobbyId);
    }

    /// <summary>
    /// Clears the roster when there is no manager or the current lobby ID is 0. Otherwise it builds
    /// one row per lobby member, with ping taken from the game's connected players matched by Steam
    /// ID. On an exception the previous roster stays in place.
    /// </summary>
    private void RefreshCurrentLobbyRoster()
    {
        try
        {
            SteamManager manager = SteamManager.instance;
            if (manager == null)
            {
                _currentLobbyRoster = Array.Empty<string>();
                _currentLobbyIdText = string.Empty;
                return;
            }

            Lobby currentLobby = manager.currentLobby;
            if ((ulong)currentLobby.Id == 0UL)
            {
                _currentLobbyRoster = Array.Empty<string>();
                _currentLobbyIdText = string.Empty;
                return;
            }
            _currentLobbyIdText = currentLobby.Id.ToString();
            Dictionary<ulong, string> pingByPlayerId = new Dictionary<ulong, string>();
            if (manager.connectedPlayers != null)
            {
                for (int i = 0; i < manager.connectedPlayers.Count; i++)
                {
                    SteamConnection connection = manager.connectedPlayers[i];
                    if (connection != null)
                    {
                        // Ping is multiplied by 1000 and rounded, so 0.0426 becomes "43 ms". A
                        // later connection with the same ID overwrites an earlier one.
                        pingByPlayerId[connection.id] = Mathf.RoundToInt(connection.Ping * 1000f) + " ms";
                    }
                }
            }
            List<string> rows = new List<string>();
            foreach (Friend member in currentLobby.Members)
            {
                // Falls back to the numeric Steam ID when the member's name is empty.
                string name = string.IsNullOrEmpty(member.Name) ? member.Id.ToString() : member.Name;
                bool isOwner = (ulong)member.Id == (ulong)currentLobby.Owner.Id;
                string ping;
                // Members with no matching connection entry get a placeholder instead of a ping.
                if (!pingByPlayerId.TryGetValue(member.Id, out ping))
                {
                    ping = "Ping unavailable";
                }
                // Produces rows such as "HOST  Name  |  43 ms"; only the lobby owner gets the
                // prefix.
                rows.Add((isOwner ? "HOST  " : string.Empty) + name + "  |  " + ping);
            }
            _currentLobbyRoster = rows.ToArray();
        }
        catch (Exception ex)
        {
            Logger.LogWarning("[LobbyBrowser] could not refresh current lobby roster: " + ex.Message);
        }
    }

    /// <summary>
    /// Compatible requires the lobby's "version" data to equal the game's version exactly, using an
    /// ordinal comparison.
    /// </summary>
    private static LobbyEntry CreateLobbyEntry(Lobby lobby)
    {
        string lobbyVersion = lobby.GetData("version");
        return new LobbyEntry(
            lobby,
            lobby.Id.ToString(),
            lobby.MemberCount,
            lobby.MaxMembers,
            string.Equals(lobbyVersion, Constants.version, StringComparison.Ordinal));
    }

    /// <summary>
    /// The window uses the plugin's instance ID as its GUI ID. The returned rectangle is stored so
    /// drags persist between frames.
    /// </summary>
    private void OnGUI()
    {
        if (!_isOpen)
        {
            return;
        }
        // Clamps every frame so the window stays on screen after a resolution change.
        UpdateWindowBounds();
        _windowRect = GUI.Window(GetInstanceID(), _windowRect, DrawWindow, "Bopl Lobby Browser");
    }

    /// <summary>
    /// Size is min(preferred, max(floor, screen − 16)). On a 500-pixel-wide screen: max(320, 484) =
    /// 484, then min(620, 484) = 484. On a 300-pixel screen the width becomes 320 and x clamps to
    /// max(0, −20) = 0. A zero-sized rectangle is centred; otherwise the position is kept and
    /// clamped.
    /// </summary>
    private void UpdateWindowBounds()
    {
        float boundedWidth = Mathf.Min(WindowWidth, Mathf.Max(320f, Screen.width - 16f));
        float boundedHeight = Mathf.Min(WindowHeight, Mathf.Max(240f, Screen.height - 16f));
        if (_windowRect.width <= 0f || _windowRect.height <= 0f)
        {
            _windowRect = new Rect(
                Mathf.Max(0f, (Screen.width - boundedWidth) * 0.5f),
                Mathf.Max(0f, (Screen.height - boundedHeight) * 0.5f),
                boundedWidth,
                boundedHeight);
            return;
        }

        _windowRect.width = boundedWidth;
        _windowRect.height = boundedHeight;
        _windowRect.x = Mathf.Clamp(_windowRect.x, 0f, Mathf.Max(0f, Screen.width - boundedWidth));
        _windowRect.y = Mathf.Clamp(_windowRect.y, 0f, Mathf.Max(0f, Screen.height - boundedHeight));
    }

    private void DrawWindow(int windowId)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label("P: toggle | Esc: close", GUILayout.ExpandWidth(true));
        // Created lazily here because GUI.skin can only be read during GUI calls.
        if (_creditStyle == null)
        {
            _creditStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 9,
                normal = { textColor = new Color(1f, 1f, 1f, 0.55f) }
            };
        }
        GUILayout.Label("Made by RaldeRa", _creditStyle, GUILayout.Width(84f));
        GUILayout.FlexibleSpace();
        // A click during a search is ignored here, and RefreshLobbies guards against it as well.
        if (GUILayout.Button(_isRefreshing ? "Searching..." : "Refresh", GUILayout.Width(84f)) && !_isRefreshing)
        {
            RefreshLobbies();
        }
        if (GUILayout.Button("Close", GUILayout.Width(60f)))
        {
            _isOpen = false;
        }
        GUILayout.EndHorizontal();

        _scrollPosition = GUILayout.BeginScrollView(_scrollPosition, GUILayout.ExpandHeight(true));
        GUILayout.Label("Compatible version: " + Constants.version + " | Open public lobbies with a free slot.");
        GUILayout.Label(_status);
        DrawCurrentLobby();
        // Names the next control so Update can tell when the search field has focus.
        GUI.SetNextControlName("LobbyBrowserSearch");
        _searchText = GUILayout.TextField(_searchText ?? string.Empty, GUILayout.Height(22f));
        // Each section returns its toggle state, which is stored so collapsing persists.
        _regionalExpanded = DrawLobbySection("Regional", _regionalStatus, _regionalLobbies, _regionalExpanded);
        _globalExpanded = DrawLobbySection("Global (outside regional results)", _globalStatus, _globalLobbies, _globalExpanded);
        GUILayout.EndScrollView();

        // Only the top 24-pixel strip drags the window, so the buttons below still take clicks.
        GUI.DragWindow(new Rect(0f, 0f, _windowRect.width, 24f));
    }

    private void DrawCurrentLobby()
    {
        GUILayout.BeginVertical(GUI.skin.box);
        if (_currentLobbyRoster.Length == 0)
        {
            GUILayout.Label("Not currently in a lobby.");
        }
        else
        {
            GUILayout.Label("Currently in lobby " + _currentLobbyIdText + "  |  " + _currentLobbyRoster.Length + " player(s)");
            for (int i = 0; i < _currentLobbyRoster.Length; i++)
            {
                GUILayout.Label("  " + _currentLobbyRoster[i]);
            }
        }
        GUILayout.EndVertical();
    }

    /// <summary>
    /// Draws a button-styled toggle with the section's count and status. A collapsed section
    /// returns false without drawing entries. Otherwise it draws the entries that match the search,
    /// and the fallback message tells an empty list apart from a search with no matches.
    /// </summary>
    private bool DrawLobbySection(string title, string status, List<LobbyEntry> entries, bool expanded)
    {
        expanded = GUILayout.Toggle(expanded,
            title + "  (" + entries.Count + ")  |  " + status,
            GUI.skin.button);
        if (!expanded)
        {
            return false;
        }

        bool anyMatch = false;
        for (int i = 0; i < entries.Count; i++)
        {
            LobbyEntry entry = entries[i];
            if (!entry.Matches(_searchText))
            {
                continue;
            }
            anyMatch = true;
            DrawLobbyEntry(entry);
        }
        if (!anyMatch)
        {
            GUILayout.Label(entries.Count == 0 ? "  No results yet." : "  No lobbies match that search.");
        }
        return expanded;
    }

    /// <summary>
    /// The Join button is disabled for incompatible entries or while any join is pending.
    /// GUI.enabled is reset afterwards so the controls drawn after it stay active.
    /// </summary>
    private void DrawLobbyEntry(LobbyEntry entry)
    {
        GUILayout.BeginVertical(GUI.skin.box);
        GUILayout.BeginHorizontal();
        entry.Expanded = GUILayout.Toggle(entry.Expanded, entry.Expanded ? "Collapse" : "Expand", GUILayout.Width(90f));
        GUILayout.Label(entry.MemberCount + "/" + entry.MaxMembers + " players  |  Lobby " + entry.IdText, GUILayout.ExpandWidth(true));
        GUI.enabled = entry.Compatible && !_isJoining;
        if (GUILayout.Button(_isJoining ? "Joining..." : "Join", GUILayout.Width(90f)))
        {
            JoinLobby(entry.Lobby, entry);
        }
        GUI.enabled = true;
        GUILayout.EndHorizontal();
        if (entry.Expanded)
        {
            GUILayout.Label("Player names and ping are shown only after you join this lobby.");
        }
        GUILayout.EndVertical();
    }

    /// <summary>
    /// Rechecks Steam state and the lobby's live version data at click time, not only the stored
    /// flag. The game's non-public JoinLobby(Lobby) is looked up by reflection; if it is missing,
    /// the join is refused with no other path.
    /// </summary>
    private void JoinLobby(Lobby lobby, LobbyEntry entry)
    {
        if (_isJoining || !SteamClient.IsValid || !SteamClient.IsLoggedOn)
        {
            return;
        }

        string lobbyVersion = lobby.GetData("version");
        if (!entry.Compatible || !string.Equals(lobbyVersion, Constants.version, StringComparison.Ordinal))
        {
            _status = "This lobby is running a different game version and cannot be joined.";
            return;
        }

        try
        {
            SteamManager manager = SteamManager.instance;
            if (manager == null)
            {
                _status = "The game's SteamManager is not ready.";
                return;
            }

            MethodInfo joinLobbyMethod = typeof(SteamManager).GetMethod(
                "JoinLobby",
                BindingFlags.Instance | BindingFlags.NonPublic,
                null,
                new Type[] { typeof(Lobby) },
                null);

            if (joinLobbyMethod == null)
            {
                _status = "The game's lobby-join method was not found.";
                Logger.LogError("[LobbyBrowser] SteamManager.JoinLobby(Lobby) not found; refusing to join through a fallback path.");
                return;
            }

            // Pending state is set before the call so ObserveCurrentLobby can confirm a lobby
            // change that happens during or after it.
            _isJoining = true;
            _joinStartedAt = Time.realtimeSinceStartup;
            _pendingJoinLobbyId = lobby.Id;
            _status = "Asking the game's normal lobby flow to join lobby " + entry.IdText + "...";
            joinLobbyMethod.Invoke(manager, new object[] { lobby });
            Logger.LogInfo("[LobbyBrowser] requested join via SteamManager.JoinLobby for lobby " + lobby.Id + ".");
        }
        catch (Exception ex)
        {
            // Reflection wraps errors from the invoked method in an exception that lands here,
            // which clears the pending join so the Join buttons become usable again.
            _isJoining = false;
            _pendingJoinLobbyId = 0UL;
            _status = "Could not request lobby join; see BepInEx log.";
            Logger.LogError("[LobbyBrowser] failed to invoke game's lobby join flow: " + ex);
        }
    }
}
