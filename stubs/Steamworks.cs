// Stand-in for Steam through its C# wrapper (Steamworks, Steamworks.Data), not Steam itself: the local player's log-on and the public lobbies that the host publishes.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;

        public static implicit operator ulong(SteamId id)
        {
            return id.Value;
        }

        public static implicit operator SteamId(ulong value)
        {
            return new SteamId { Value = value };
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    public struct Friend
    {
        public Friend(SteamId id, string name)
        {
            Id = id;
            Name = name;
        }

        public SteamId Id;
        public string Name { get; }
    }

    public static class SteamClient
    {
        /// <summary>
        /// The local player, set by the host when it logs on to Steam; null while logged off.
        /// </summary>
        public static Friend? User { get; set; }

        public static bool IsValid
        {
            get { return User.HasValue; }
        }

        public static bool IsLoggedOn
        {
            get { return User.HasValue; }
        }
    }

    public static class SteamMatchmaking
    {
        private static readonly List<LobbyState> _published = new List<LobbyState>();

        public static LobbyQuery LobbyList
        {
            get { return new LobbyQuery(_published.Select(state => new Lobby(state))); }
        }

        public static void Clear()
        {
            _published.Clear();
        }

        /// <summary>
        /// Publishes a public lobby, or replaces the one with that id in place, so that every Lobby
        /// already handed out sees the change. The first member is the owner.
        /// </summary>
        public static void Publish(SteamId id, bool near, int maxMembers, string version, IEnumerable<(Friend member, float pingSeconds)> members)
        {
            LobbyState state = _published.FirstOrDefault(lobby => lobby.Id.Value == id.Value);
            if (state == null)
            {
                state = new LobbyState { Id = id };
                _published.Add(state);
            }
            state.Near = near;
            state.MaxMembers = maxMembers;
            state.Data["version"] = version;
            state.Members = members.Select(pair => pair.member).ToList();
            state.PingSeconds = members.ToDictionary(pair => pair.member.Id.Value, pair => pair.pingSeconds);
        }
    }
}

namespace Steamworks.Data
{
    internal sealed class LobbyState
    {
        public SteamId Id;
        public bool Near;
        public int MaxMembers;
        public Dictionary<string, string> Data = new Dictionary<string, string>();
        public List<Friend> Members;
        public Dictionary<ulong, float> PingSeconds;
    }

    /// <summary>
    /// Every copy of a lobby shares its state; the default lobby has id 0.
    /// </summary>
    public struct Lobby
    {
        internal Lobby(LobbyState state)
        {
            State = state;
        }

        internal LobbyState State { get; }

        public SteamId Id
        {
            get { return State == null ? default(SteamId) : State.Id; }
        }

        public int MemberCount
        {
            get { return State.Members.Count; }
        }

        public int MaxMembers
        {
            get { return State.MaxMembers; }
        }

        public IEnumerable<Friend> Members
        {
            get { return State.Members; }
        }

        public Friend Owner
        {
            get { return State.Members[0]; }
        }

        public string GetData(string key)
        {
            string value;
            return State.Data.TryGetValue(key, out value) ? value : string.Empty;
        }
    }

    public sealed class LobbyQuery
    {
        private IEnumerable<Lobby> _lobbies;
        private int _maxResults = int.MaxValue;

        internal LobbyQuery(IEnumerable<Lobby> lobbies)
        {
            _lobbies = lobbies;
        }

        public LobbyQuery WithKeyValue(string key, string value)
        {
            _lobbies = _lobbies.Where(lobby => lobby.GetData(key) == value);
            return this;
        }

        public LobbyQuery WithSlotsAvailable(int slots)
        {
            _lobbies = _lobbies.Where(lobby => lobby.MaxMembers - lobby.MemberCount >= slots);
            return this;
        }

        public LobbyQuery FilterDistanceClose()
        {
            _lobbies = _lobbies.Where(lobby => lobby.State.Near);
            return this;
        }

        public LobbyQuery FilterDistanceWorldwide()
        {
            return this;
        }

        public LobbyQuery WithMaxResults(int max)
        {
            _maxResults = max;
            return this;
        }

        /// <summary>
        /// A completed task of the matches, or of null when nothing matched.
        /// </summary>
        public Task<Lobby[]> RequestAsync()
        {
            Lobby[] matches = _lobbies.Take(_maxResults).ToArray();
            return Task.FromResult(matches.Length == 0 ? null : matches);
        }
    }
}
