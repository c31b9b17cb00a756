using static TalroTix.MQTT.Config;
using TalroTix.Station;
using TalroTix.Rules;
using Serilog;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.IO;

namespace TalroTix.Users;

public static class MQTTUsers
{
    public static List<MQTTUser> Users = new List<MQTTUser>();

    /// <summary>Path to the plaintext users file (when ConfigPath points to a .json file).</summary>
    public static string? UsersFilePath { get; set; }

    /// <summary>True when users are stored as plaintext JSON (ConfigPath parent is an existing directory).</summary>
    public static bool IsPlaintextMode { get; set; }

    /// <summary>
    /// Retrieves a user object by its username.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MQTTUser> _userCache =
        new ConcurrentDictionary<string, MQTTUser>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Both found users and misses are cached; a null result stays cached until InvalidateUserCache
    /// runs.
    /// </summary>
    public static MQTTUser? GetUserByUsername(string username)
    {
        if (string.IsNullOrEmpty(username)) return null;
        // GetOrAdd may run the factory more than once under contention, but only one result is
        // stored.
        return _userCache.GetOrAdd(username, name =>
            Users.FirstOrDefault(u => string.Equals(u.UserName, name, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Clears the username → user cache.</summary>
    public static void InvalidateUserCache()
    {
        // Anything that replaces or edits Users must call this, or stale user objects and cached
        // misses stay in use.
        _userCache.Clear();
    }
    
     /// <summary>
    /// Checks whether a user (or an anonymous client) may subscribe to a topic.
    /// </summary>
    public static TopicRule.Feedback SubscribeTopic(string? userName, string topic, bool sysTopic, string? clientId = null)
    {
        // Anonymous callers keep this blank user, so the permission rules see an empty name
        // instead of null.
        MQTTUser user = new MQTTUser();
        // Named users resolve to their federated session principal first, then by username;
        // anonymous clients are only allowed when anonymous login is enabled.
        if (userName != null)
            user = FederatedSessionPrincipal(userName, clientId) ?? GetUserByUsername(userName);
        else if (!MQTTConfig.AnonymousLogin)
            return TopicRule.Feedback.PermissionDenied;
                                    
        bool allowedSubscription = false;
        bool deniedSubscription = false;
        
        OperationType operationType = OperationType.Subscribe;
        
        if (sysTopic)
        {
            operationType = OperationType.SubscribeSys;
        }
        
        // A null client id is passed as an empty string, so client-bound rules never receive null.
        var checkPermission = PermissionRules.CheckPermission(operationType, user, topic, clientId ?? "");
        
        if (checkPermission)
        {
            allowedSubscription = true;
        }    
        else
        {
            deniedSubscription = true;
        }
    
        if (deniedSubscription)
        {
            return TopicRule.Feedback.PermissionDenied;    
        }
        else if (allowedSubscription)
        {
            return TopicRule.Feedback.Ok;
        }
        
        // This return is never reached, because one of the two flags is always set.
        return TopicRule.Feedback.PermissionDenied;
    }
    
    /// <summary>
    /// Resolves the permission principal bound to a client session.
    /// Null unless <paramref name="userName"/> names a federated principal AND the
    /// given client carries it, so an arbitrary username cannot masquerade for another client.
    /// </summary>
    public static MQTTUser? FederatedSessionPrincipal(string userName, string clientId)
    {
        if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(clientId))
            return null;
        // Resolve the bound session's principal, never the first record naming the username.
        MQTTUser? user = TalroTix.LOT.ScriptManager.ResolvePrincipalByClientId?.Invoke(clientId);
        // The username match is exact and case-sensitive, unlike the case-insensitive lookup by
        // username.
        if (user == null || !user.IsFederated || !string.Equals(user.UserName, userName, StringComparison.Ordinal))
            return null;
        return user;
    }

    /// <summary>
    /// Saves the users based on the current configuration (plaintext JSON or encrypted).
    /// </summary>
    public static void Save(bool withBackup)
    {
        // Plaintext mode with no file path set falls through to the protected config store.
        if (IsPlaintextMode && !string.IsNullOrEmpty(UsersFilePath))
        {
            try
            {
                string json = JsonConvert.SerializeObject(MQTTUsers.Users, Newtonsoft.Json.Formatting.Indented);
                // The file is overwritten in place and withBackup is ignored on this path.
                File.WriteAllText(UsersFilePath, json);
            }
            catch (Exception ex)
            {
                // A write error is only logged; callers still report success.
                Serilog.Log.Error(ex, "Failed to save users to plaintext file {Path}", UsersFilePath);
            }
        }
        else
        {
            StationRuntime.CreateOrUpdateConfig(MQTTUsers.Users, StationRuntime.ConfigPathUsers, withBackup);
        }

        // The cache is cleared even when the plaintext write failed.
        InvalidateUserCache();
    }
}
