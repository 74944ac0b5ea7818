// Stand-in for the game's own assembly, not the game itself: its version, its client-side mods counter and its SteamManager's part of a lobby join.
using System.Collections.Generic;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

public static class Constants
{
    public static readonly string version = "1.0.0";
}

public class CharacterSelectHandler_online : MonoBehaviour
{
    public static int clientSideMods_you_can_increment_this_to_enable_matchmaking_for_your_mods__please_dont_use_it_to_cheat_thats_really_cringe_especially_if_its_desyncing_others___you_didnt_even_win_on_your_opponents_screen___I_cannot_imagine_a_sadder_existence;
}

public class SteamConnection
{
    public SteamId id;
    /// <summary>
    /// Round-trip time in seconds.
    /// </summary>
    public float Ping;
}

public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    public Lobby currentLobby;
    public List<SteamConnection> connectedPlayers = new List<SteamConnection>();

    /// <summary>
    /// A lobby with a free slot takes the local player in and becomes the current lobby, with a
    /// connection to each other member; a full lobby is not entered and nothing changes.
    /// </summary>
    private void JoinLobby(Lobby lobby)
    {
        if (lobby.MemberCount >= lobby.MaxMembers)
        {
            return;
        }
        connectedPlayers = new List<SteamConnection>();
        foreach (Friend member in lobby.Members)
        {
            connectedPlayers.Add(new SteamConnection { id = member.Id, Ping = lobby.State.PingSeconds[member.Id] });
        }
        lobby.State.Members.Add(SteamClient.User.Value);
        currentLobby = lobby;
    }
}
