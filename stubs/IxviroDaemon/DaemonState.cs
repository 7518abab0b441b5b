// Stand-in for the VPN daemon's state: its profiles (accounts), the sign-in codes handed out by
// its sign-in service, the VPN state, and the watchers of its bus. Kept in memory only.
using System.Text.Json;
using System.Threading.Channels;

namespace IxviroDaemon;

internal sealed class DaemonState
{
    private readonly object _lock = new();
    private readonly string _signInBaseUrl;
    private readonly List<Profile> _profiles = new();
    private readonly List<Channel<string>> _watchers = new();
    private Profile _current;
    private long _lastNodeId = 1000;
    private string _vpnState = "Disconnected";

    public DaemonState(string signInBaseUrl)
    {
        _signInBaseUrl = signInBaseUrl;
        _current = AddProfile();
    }

    /// <summary>
    /// The current profile's status object, as GET status and the bus carry it.
    /// </summary>
    public object Status()
    {
        lock (_lock)
        {
            return new
            {
                backend_state = _current.LoggedIn ? "Running" : "NeedsLogin",
                logged_in = _current.LoggedIn,
                interactive_login_url = _current.SignInCode is null ? null : _signInBaseUrl + _current.SignInCode,
                user_name = _current.UserName,
                email = _current.Email,
                domain = _current.Domain,
                host_name = _current.HostName,
                ixviro_ips = _current.Ips,
                node_id = _current.NodeId,
                vpn_state = _vpnState,
            };
        }
    }

    public Channel<string> Watch()
    {
        var watcher = Channel.CreateUnbounded<string>();
        lock (_lock)
        {
            _watchers.Add(watcher);
            watcher.Writer.TryWrite(JsonSerializer.Serialize(Status()));
        }
        return watcher;
    }

    public void Unwatch(Channel<string> watcher)
    {
        lock (_lock) _watchers.Remove(watcher);
    }

    /// <summary>
    /// Signed in: the status as it is. Otherwise a new sign-in code for the current profile.
    /// </summary>
    public object Login()
    {
        lock (_lock)
        {
            if (!_current.LoggedIn)
            {
                _current.SignInCode = Guid.NewGuid().ToString("N");
                Publish();
            }
            return Status();
        }
    }

    public bool IsPendingSignIn(string code)
    {
        lock (_lock) return _profiles.Any(p => p.SignInCode == code);
    }

    /// <summary>
    /// The profile that was given this code signs in as the email's user.
    /// </summary>
    public void CompleteSignIn(string code, string email)
    {
        lock (_lock)
        {
            var profile = _profiles.FirstOrDefault(p => p.SignInCode == code);
            if (profile is null) return;

            var at = email.IndexOf('@');
            var nodeId = ++_lastNodeId;
            profile.Email = email;
            profile.UserName = email[..at];
            profile.Domain = email[(at + 1)..];
            profile.HostName = $"{Environment.MachineName.ToLowerInvariant()}.{profile.Domain}.";
            profile.NodeId = nodeId;
            profile.Ips = new[] { $"100.80.{(nodeId >> 8) & 255}.{nodeId & 255}", $"fd80::{nodeId:x}" };
            profile.SignInCode = null;
            Publish();
        }
    }

    public void Logout()
    {
        lock (_lock)
        {
            _current.SignOut();
            _vpnState = "Disconnected";
            Publish();
        }
    }

    /// <summary>
    /// Null when connected, else the reason it could not connect.
    /// </summary>
    public string? Up()
    {
        lock (_lock)
        {
            if (!_current.LoggedIn) return "not signed in: log in before connecting";
            _vpnState = "Connecting";
            Publish();
            _vpnState = "Connected";
            Publish();
            return null;
        }
    }

    public void Down()
    {
        lock (_lock)
        {
            _vpnState = "Disconnected";
            Publish();
        }
    }

    /// <summary>
    /// The profiles with a signed-in user, named after their domain.
    /// </summary>
    public object Profiles()
    {
        lock (_lock)
        {
            return new
            {
                current_profile_id = _current.Id,
                profiles = _profiles.Where(p => p.LoggedIn).Select(p => new
                {
                    id = p.Id,
                    name = p.Domain,
                    user_email = p.Email,
                    node_id = p.NodeId,
                    is_current = p == _current,
                }).ToList(),
            };
        }
    }

    public bool Switch(string id)
    {
        lock (_lock)
        {
            var profile = _profiles.FirstOrDefault(p => p.Id == id);
            if (profile is null) return false;
            _current = profile;
            _vpnState = "Disconnected";
            Publish();
            return true;
        }
    }

    /// <summary>
    /// A new empty profile becomes current, with its sign-in started at once.
    /// </summary>
    public void NewProfile()
    {
        lock (_lock)
        {
            _current = AddProfile();
            _current.SignInCode = Guid.NewGuid().ToString("N");
            _vpnState = "Disconnected";
            Publish();
        }
    }

    /// <summary>
    /// Ends every open bus stream.
    /// </summary>
    public void Quit()
    {
        lock (_lock)
        {
            foreach (var watcher in _watchers) watcher.Writer.TryComplete();
            _watchers.Clear();
        }
    }

    private Profile AddProfile()
    {
        var profile = new Profile { Id = $"profile-{_profiles.Count + 1}" };
        _profiles.Add(profile);
        return profile;
    }

    private void Publish()
    {
        var line = JsonSerializer.Serialize(Status());
        foreach (var watcher in _watchers) watcher.Writer.TryWrite(line);
    }

    private sealed class Profile
    {
        public required string Id { get; init; }
        public string? Email { get; set; }
        public string? UserName { get; set; }
        public string? Domain { get; set; }
        public string? HostName { get; set; }
        public long NodeId { get; set; }
        public string[] Ips { get; set; } = Array.Empty<string>();
        public string? SignInCode { get; set; }
        public bool LoggedIn => Email is not null;

        public void SignOut()
        {
            Email = UserName = Domain = HostName = SignInCode = null;
            NodeId = 0;
            Ips = Array.Empty<string>();
        }
    }
}
