/*
 * Immutable snapshot of the desktop client's sign-in status: account fields, backend state,
 * pending browser login URL, node id and address list. Changes go through With, which builds a
 * fresh instance from the current one. Empty is the signed-out starting value.
 */
using System.Collections.Immutable;

namespace Ixviro.Desktop.Models;

public sealed class LoginState
{
    public LoginState(bool isLoggedIn, string? userName, string? email, string? domain, string? hostName,
        ImmutableArray<string> ixviroIps, string? backendState, string? interactiveLoginUrl,
        long nodeId, bool hasIps)
    {
        IsLoggedIn = isLoggedIn;
        UserName = userName;
        Email = email;
        Domain = domain;
        HostName = hostName;
        IxviroIps = ixviroIps;
        BackendState = backendState;
        InteractiveLoginUrl = interactiveLoginUrl;
        NodeId = nodeId;
        HasIps = hasIps;
    }

    public bool IsLoggedIn { get; }
    public string? UserName { get; }
    public string? Email { get; }
    public string? Domain { get; }
    public string? HostName { get; }
    public ImmutableArray<string> IxviroIps { get; }
    public string? BackendState { get; }
    public string? InteractiveLoginUrl { get; }
    public long NodeId { get; }
    public bool HasIps { get; }

    /// <summary>
    /// Copies this state, replacing only the arguments given. By default a null argument keeps the
    /// current value, so a string field cannot be cleared that way. With useNullValues true, the
    /// six string fields take the argument as it is, so With(useNullValues: true) sets them all to
    /// null. The bool, long and IP list parameters always fall back to the current value when null,
    /// whatever useNullValues says.
    /// </summary>
    public LoginState With(bool? isLoggedIn = null, string? userName = null, string? email = null, string? domain = null,
        string? hostName = null, ImmutableArray<string>? ixviroIps = null, string? backendState = null,
        string? interactiveLoginUrl = null, long? nodeId = null, bool? hasIps = null, bool useNullValues = false)
    {
        return new LoginState(
            isLoggedIn ?? IsLoggedIn,
            useNullValues ? userName : (userName ?? UserName),
            useNullValues ? email : (email ?? Email),
            useNullValues ? domain : (domain ?? Domain),
            useNullValues ? hostName : (hostName ?? HostName),
            ixviroIps ?? IxviroIps,
            useNullValues ? backendState : (backendState ?? BackendState),
            useNullValues ? interactiveLoginUrl : (interactiveLoginUrl ?? InteractiveLoginUrl),
            nodeId ?? NodeId,
            hasIps ?? HasIps
        );
    }

    public override bool Equals(object? obj)
    {
        // IxviroIps is not compared. Two states differing only in their IP list count as equal.
        return obj is LoginState state &&
               IsLoggedIn == state.IsLoggedIn &&
               UserName == state.UserName &&
               Email == state.Email &&
               Domain == state.Domain &&
               HostName == state.HostName &&
               BackendState == state.BackendState &&
               InteractiveLoginUrl == state.InteractiveLoginUrl &&
               NodeId == state.NodeId &&
               HasIps == state.HasIps;
    }

    /// <summary>
    /// Hashes only IsLoggedIn, UserName, Email and NodeId. Equals also compares each of these, so
    /// equal states always give equal hashes. States that differ only in other fields simply share
    /// a hash.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = 17;
        hash = hash * 31 + IsLoggedIn.GetHashCode();
        hash = hash * 31 + (UserName?.GetHashCode() ?? 0);
        hash = hash * 31 + (Email?.GetHashCode() ?? 0);
        hash = hash * 31 + NodeId.GetHashCode();
        return hash;
    }

    /// <summary>
    /// Signed-out default: no account data, node 0, and an empty IP list rather than a default
    /// (uninitialised) ImmutableArray.
    /// </summary>
    public static readonly LoginState Empty = new(false, null, null, null, null, ImmutableArray<string>.Empty, null, null, 0, false);
}
