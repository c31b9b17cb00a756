/*
 * Reads and edits the Groups list of users held in MQTTUsers.Users. Each command takes the raw
 * argument string and reports through a CommandResult instead of throwing: any exception becomes
 * Success false, with its message in both Message and Errors. Add and remove split the argument
 * with ParseTwoTokens, find the user by case-insensitive name and change Groups in place. They
 * then persist the list through MQTTUsers.Save with a backup, which also clears the username
 * cache. List returns the groups as a JSON object in Message.
 */
#pragma warning disable CS8072, CS8073
using TalroTix.Commands;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TalroTix.Users
{
    /// <summary>
    /// User group management commands: addUserToGroup, removeUserFromGroup, listUserGroups.
    /// </summary>
    public static class UserGroupCommands
    {
        public static CommandResult AddUserToGroupCommand(string argument)
        {
            CommandResult result = new CommandResult();
            try
            {
                (string username, string groupName, string? error) = ParseTwoTokens(argument);
                if (error != null) { result.Success = false; result.Message = error; return result; }

                // Searches the live list directly rather than the cached GetUserByUsername, so the
                // user object that is changed and saved is the one held in MQTTUsers.Users.
                MQTTUser? user = MQTTUsers.Users.FirstOrDefault(u => string.Equals(u.UserName, username, StringComparison.OrdinalIgnoreCase));
                if (user == null) { result.Success = false; result.Message = $"User '{username}' not found."; return result; }

                user.Groups ??= new List<string>();
                // The case-insensitive check keeps duplicates out: adding "Ops" when "ops" is
                // present changes nothing and skips the save, yet still reports success.
                if (!user.Groups.Contains(groupName, StringComparer.OrdinalIgnoreCase))
                {
                    user.Groups.Add(groupName);
                    MQTTUsers.Save(withBackup: true);
                }

                result.Success = true;
                result.Message = $"User '{username}' added to group '{groupName}'.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Failed to add user to group: " + ex.Message;
                result.Errors.Add(ex.Message);
            }
            return result;
        }

        public static CommandResult RemoveUserFromGroupCommand(string argument)
        {
            CommandResult result = new CommandResult();
            try
            {
                (string username, string groupName, string? error) = ParseTwoTokens(argument);
                if (error != null) { result.Success = false; result.Message = error; return result; }

                MQTTUser? user = MQTTUsers.Users.FirstOrDefault(u => string.Equals(u.UserName, username, StringComparison.OrdinalIgnoreCase));
                if (user == null) { result.Success = false; result.Message = $"User '{username}' not found."; return result; }

                if (user.Groups != null)
                {
                    // Removes every case-insensitive match. The save runs whether or not anything
                    // matched, and success is reported even if the user was never in the group.
                    user.Groups.RemoveAll(g => string.Equals(g, groupName, StringComparison.OrdinalIgnoreCase));
                    MQTTUsers.Save(withBackup: true);
                }

                result.Success = true;
                result.Message = $"User '{username}' removed from group '{groupName}'.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Failed to remove user from group: " + ex.Message;
                result.Errors.Add(ex.Message);
            }
            return result;
        }

        public static CommandResult ListUserGroupsCommand(string argument)
        {
            CommandResult result = new CommandResult();
            try
            {
                string username = (argument ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(username)) { result.Success = false; result.Message = "Usage: -listUserGroups <username>"; return result; }

                MQTTUser? user = MQTTUsers.Users.FirstOrDefault(u => string.Equals(u.UserName, username, StringComparison.OrdinalIgnoreCase));
                if (user == null) { result.Success = false; result.Message = $"User '{username}' not found."; return result; }

                // A null Groups list is reported as empty with count 0. The echoed username is the
                // typed one, not the stored casing.
                List<string> groups = user.Groups ?? new List<string>();
                result.Success = true;
                result.Message = JsonSerializer.Serialize(new { username = username, groups = groups, count = groups.Count });
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Failed to list groups: " + ex.Message;
                result.Errors.Add(ex.Message);
            }
            return result;
        }

        private static (string username, string groupName, string? error) ParseTwoTokens(string argument)
        {
            // The name slots are null whenever error is set, so callers must check error before
            // using them.
            if (string.IsNullOrWhiteSpace(argument)) return (null!, null!, "Argument must be: <username> <groupName>");
            // A count of 2 makes the first token the user and the whole rest the group, so "alice
            // ops team" gives ("alice", "ops team"); a lone token is rejected below.
            string[] parts = argument.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) return (null!, null!, "Argument must be: <username> <groupName>");
            return (parts[0].Trim(), parts[1].Trim(), null);
        }
    }
}
