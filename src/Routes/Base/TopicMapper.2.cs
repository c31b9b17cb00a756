using System;
using System.Collections.Generic;
using System.Linq;
using TalroTix.Station;

namespace TalroTix.Routes.Base;

public static class TopicMapper
{
    /// <summary>
    /// Maps a destination topic pattern with wildcards to an actual topic based on the source pattern
    /// </summary>
    /// <param name="sourceTopic">Source topic pattern with wildcards (e.g., "Sensors/+/+/data")</param>
    /// <param name="destinationTopic">Destination topic pattern with wildcards (e.g., "Processed/+/+/data")</param>
    /// <param name="actualSourceTopic">Actual received topic (e.g., "Sensors/BuildingA/Floor1/data")</param>
    /// <returns>Mapped destination topic with actual values (e.g., "Processed/BuildingA/Floor1/data")</returns>
    public static string MapTopic(string sourceTopic, string destinationTopic, string actualSourceTopic)
    {
        // With a null or empty pattern, the destination is returned unchanged, even when it is
        // null.
        if (string.IsNullOrEmpty(sourceTopic) || string.IsNullOrEmpty(destinationTopic))
        {
            return destinationTopic;
        }

        try
        {
            // If destination doesn't have wildcards, return as is
            if (!destinationTopic.Contains("+"))
            { 
                return destinationTopic;
            }

            // If source doesn't have wildcards, can't map, return destination as is
            if (!sourceTopic.Contains("+"))
            {
                return destinationTopic;
            }

            string[] sourceParts = sourceTopic.Split('/');
            string[] destParts = destinationTopic.Split('/');
            // If actualSourceTopic is null, this throws, and the catch returns the destination
            // unchanged.
            string[] actualSourceParts = actualSourceTopic.Split('/');

            // Track which wildcard positions exist in the source
            List<int> sourceWildcardPositions = new List<int>();
            for (int i = 0; i < sourceParts.Length; i++)
            {
                if (sourceParts[i] == "+")
                {
                    sourceWildcardPositions.Add(i);
                }
            } 

            // Map each position in the destination
            List<string> resultParts = new List<string>();
            // Destination wildcards take source values in order, left to right. With source
            // A/+/B/+ and actual A/x/B/y, the destination +/+ maps to x/y.
            for (int i = 0; i < destParts.Length; i++)
            {
                string destPart = destParts[i];

                if (destPart == "+")
                {
                    // This is a wildcard in destination, try to map from source
                    int sourcePosition = sourceWildcardPositions.FirstOrDefault();

                    // Extra destination wildcards, or a source position beyond the actual topic,
                    // stay as a literal '+'.
                    if (sourceWildcardPositions.Count > 0 && sourcePosition < actualSourceParts.Length)
                    {
                        // Use the actual value from the message
                        resultParts.Add(actualSourceParts[sourcePosition]);
                        sourceWildcardPositions.RemoveAt(0);
                    }
                    else
                    {
                        // Can't map, keep as is
                        resultParts.Add("+");
                    }
                }
                else
                {
                    // Regular part, keep as is
                    resultParts.Add(destPart);
                }
            }

            string result = string.Join("/", resultParts);

            return result;
        }
        catch (Exception ex)
        {
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "TopicMapper", "MapTopic",
                $"Error mapping topic: {ex.Message}. Source: '{sourceTopic}', Destination: '{destinationTopic}', Actual: '{actualSourceTopic}'").Wait();
            return destinationTopic;
        }
    }

    /// <summary>
    /// Alternative approach: simple wildcard replacement based on position matching
    /// </summary>
    public static string MapTopicWithMultipleWildcards(string sourceTopic, string destinationTopic, string actualSourceTopic)
    {
        if (string.IsNullOrEmpty(sourceTopic) || string.IsNullOrEmpty(destinationTopic))
        {
            return destinationTopic;
        }

        try
        {
            // If destination has no wildcards, return as is
            if (!destinationTopic.Contains("+"))
            {
                return destinationTopic;
            }

            // Unlike MapTopic, a source without wildcards is not rejected early; it just maps
            // nothing.
            string[] sourceParts = sourceTopic.Split('/');
            string[] destParts = destinationTopic.Split('/');
            string[] actualSourceParts = actualSourceTopic.Split('/');

            // Find all wildcard positions in source (where actual values come from)
            List<int> sourceWildcardPositions = new List<int>();
            for (int i = 0; i < sourceParts.Length; i++)
            {
                if (sourceParts[i] == "+")
                {
                    sourceWildcardPositions.Add(i);
                }
            }

            // Find all wildcard positions in destination (where we need to insert)
            List<int> destWildcardPositions = new List<int>();
            for (int i = 0; i < destParts.Length; i++)
            {
                if (destParts[i] == "+")
                {
                    destWildcardPositions.Add(i);
                }
            }

            // Create result array
            List<string> resultParts = new List<string>(destParts);

            // Map wildcards from source to destination in order
            int sourceWildcardIndex = 0;
            // The loop stops once the source values run out, leaving any remaining '+' as is.
            for (int i = 0; i < resultParts.Count && sourceWildcardIndex < sourceWildcardPositions.Count; i++)
            {
                if (resultParts[i] == "+")
                {
                    int actualPosition = sourceWildcardPositions[sourceWildcardIndex];
                    // When the actual topic is too short, the index does not advance, so the same
                    // source value is tried on the next destination '+'.
                    if (actualPosition < actualSourceParts.Length)
                    {
                        resultParts[i] = actualSourceParts[actualPosition];
                        sourceWildcardIndex++;
                    }
                }
            }

            string result = string.Join("/", resultParts);
            return result;
        }
        catch (Exception ex)
        {
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "TopicMapper", "MapTopicWithMultipleWildcards",
                $"Error mapping topic with multiple wildcards: {ex.Message}").Wait();
            return destinationTopic;
        }
    }

    /// <summary>
    /// Usage examples for the route system
    /// </summary>
    public static Dictionary<string, string> GetMappingExamples()
    {
        // Each key describes the inputs and each value is the expected output. The last entry
        // shows that a destination without '+' comes back unchanged.
        return new Dictionary<string, string>
        {
            // Source Pattern -> Destination Pattern -> Actual Received -> Result
            {
                "Source: Query/+/RestartEvent, Dest: Query/+/RestartEvent/Result, Actual: Query/Docker/RestartEvent",
                "Query/Docker/RestartEvent/Result"
            },
            {
                "Source: Query/+/+/HealthEvent, Dest: Query/+/+/HealthEvent/Result, Actual: Query/Docker/Production/HealthEvent",
                "Query/Docker/Production/HealthEvent/Result"
            },
            {
                "Source: Sensors/+/+/data, Dest: Sensors/+/+/data/processed, Actual: Sensors/BuildingA/Floor1/data",
                "Sensors/BuildingA/Floor1/data/processed"
            },
            {
                "Source: Query/+/RestartEvent, Dest: Query/RestartEvent/Result, Actual: Query/Docker/RestartEvent",
                "Query/RestartEvent/Result"
            }
        };
    }

    /// <summary>
    /// Check if a topic matches a pattern with wildcards
    /// </summary>
    public static bool IsValidMapping(string sourceTopic, string destinationTopic, string actualSourceTopic)
    {
        // Only the source and actual topics are checked; destinationTopic is ignored. A null
        // argument lands in the catch and yields false.
        try
        {
            // Split by the same delimiter used for MQTT topic matching
            string[] sourceParts = sourceTopic.Split('/');
            // '#' has no special meaning here; it is compared as a literal level.
            string[] actualParts = actualSourceTopic.Split('/');

            // The number of levels must match; '+' matches exactly one level
            if (sourceParts.Length != actualParts.Length)
            {
                return false; // This means this particular actual topic doesn't match the source pattern
            }

            // Check each level for simple matching
            for (int i = 0; i < sourceParts.Length; i++)
            {
                // If source has a wildcard, any value can be matched
                if (sourceParts[i] == "+")
                {
                    continue; // This level accepts any value at this position
                }

                // For non-wildcard positions, the actual part must match exactly
                if (sourceParts[i] != actualParts[i])
                {
                    return false;
                }
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
