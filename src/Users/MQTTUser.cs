#pragma warning disable CS8600, CS8602, CS8603
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using TalroTix.Rules;
using Serilog;

namespace TalroTix.Users
{
    /// <summary>
    /// Represents a MQTT user.
    /// </summary>
    public class MQTTUser
    {
        public string UserName { get; set; } = String.Empty;

        public string Password { get; set; } = String.Empty;

        public bool AllowedSystemConfiguration { get; set; } = false;

        public bool AllowedUserManagement { get; set; } = false;

        public bool AllowedLogManagement { get; set; } = false;

        // Agent permissions: read agent state, approve agent steps, manage agents.
        public bool AllowedAgentRead { get; set; } = false;

        public bool AllowedAgentApproval { get; set; } = false;

        public bool AllowedAgentManagement { get; set; } = false;

        public bool IsFederated { get; set; } = false;
        
        public string AllowedBaseTopic { get; set; } = String.Empty;

        [JsonIgnore] 
        public string DisplayName { get; set; } = String.Empty;
        
        public List<string> Groups { get; set; } = new List<string>();

        public string GetObfuscatedPassword()
        {
            // Any non-empty password, whatever its length, shows as six asterisks, so the output
            // never reveals the real length; an empty password stays empty.
            if (Password.Length > 0)
            {
                return "******";
            }
            else 
            {
                return string.Empty;
            }
        }
        
        public bool CheckIfTopicAcessible(string topic)
        {
            bool topicAcessible = false;
            
            // An empty base topic or the "#" wildcard grants every topic, so the topic argument is
            // never looked at in that case.
            if ((AllowedBaseTopic.Equals("")) || (AllowedBaseTopic.Equals("#")))
            {
                topicAcessible = true;
            }
            else if (topic.Equals(AllowedBaseTopic) || topic.StartsWith(AllowedBaseTopic.EndsWith("/") ? AllowedBaseTopic : AllowedBaseTopic + "/"))
            {
                topicAcessible = true;
            }
            else
            {
                topicAcessible = false;
            }
            
            return topicAcessible;
        }

        /// <summary>
        /// Validates that the user has a non-empty UserName and Password.
        /// Returns a detailed feedback string: "OK!" if valid, otherwise a description of what is missing.
        /// </summary>
        public string IsValidUserSettings()
        {
            StringBuilder errors = new StringBuilder();

            // Whitespace-only values count as missing, just like null or empty ones.
            if (string.IsNullOrWhiteSpace(UserName))
            {
                errors.AppendLine("The user name is empty or invalid.");
            }

            if (string.IsNullOrWhiteSpace(Password))
            {
                errors.AppendLine("The password is empty or invalid.");
            }

            // Every failed check adds its own line, so one call can report both the missing name
            // and the missing password.
            if (errors.Length > 0)
            {
                return errors.ToString();
            }

            return "OK!";
        }

        /// <summary>
        /// Describes all the possible outcomes for user modification.
        /// </summary>
        public enum UserChangeFeedback
        {
            Ok,                        // For operations that didn't change anything
            OkRemoved,                 // Removal was successful
            UserAlreadyExists,         // User already exists
            UserNotFound,              // User not found
            UserAddFailed,             // Failed to add user
            UserRemoveFailed,          // Failed to remove user
            PasswordChangeSuccessful,  // Password change succeeded
            PasswordChangeFailed,      // Password change failed
            SettingsChangeSuccessful,  // Settings change succeeded
            SettingsChangeFailed,      // Settings change failed
            PermissionDenied,          // Caller lacks the required permission
        };

    }

    /// <summary>
    /// Represents a collection of MQTT users.
    /// </summary>
    public class Users : List<MQTTUser>
    {
        /// <summary>
        /// Checks if the Users configuration is valid.
        /// Returns a detailed feedback string: "OK!" if valid, otherwise a description of what is missing.
        /// </summary>
        public string IsConfigValidToBeCreated()
        {
            StringBuilder errors = new StringBuilder();

            // Only an empty list is rejected; the individual users are not checked here.
            if (!this.Any())
            {
                errors.AppendLine("The users are not valid");
            }

            if (errors.Length > 0)
            {
                return errors.ToString();
            }

            return "OK!";
        }
    } 
}
