using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.Routes.Base
{
    /// <summary>
    /// Utility class for mapping actual topic values when source topic has wildcards
    /// </summary>
    public static class TopicMapper
    {
        /// <summary>
        /// Maps wildcard values from source topic to destination topic
        /// </summary>
        /// <param name="sourceTopic">Source topic with wildcards (+)</param>
        /// <param name="destinationTopic">Destination topic with wildcards (+)</param>
        /// <param name="actualSourceTopic">Actual source topic with real values</param>
        /// <returns>Mapped destination topic with wildcards replaced by actual values</returns>
        public static string MapTopic(string sourceTopic, string destinationTopic, string actualSourceTopic)
        {
            // A null or empty source or destination is returned as given. A null actual topic
            // throws at Split and is caught below.
            if (string.IsNullOrEmpty(sourceTopic) || string.IsNullOrEmpty(destinationTopic))
                return destinationTopic;

            try
            {
                // If destination topic doesn't contain wildcards, return as is
                if (!destinationTopic.Contains("+"))
                    return destinationTopic;

                // If source topic doesn't contain wildcards, return destination as is
                if (!sourceTopic.Contains("+"))
                    return destinationTopic;

                // Split topics by '/' delimiter
                var sourceParts = sourceTopic.Split('/');
                var destinationParts = destinationTopic.Split('/');
                var actualParts = actualSourceTopic.Split('/');

                // Find wildcard positions in source topic
                var wildcardPositions = new List<int>();
                for (int i = 0; i < sourceParts.Length; i++)
                {
                    if (sourceParts[i] == "+")
                        wildcardPositions.Add(i);
                }

                // Create mapping for destination topic
                var resultParts = new List<string>();
                
                // Destination wildcards are filled in order from the source wildcard positions.
                // For source "a/+/b/+", actual "a/x/b/y" and destination "+/+", the result is
                // "x/y".
                for (int i = 0; i < destinationParts.Length; i++)
                {
                    if (destinationParts[i] == "+")
                    {
                        // Find which wildcard position this corresponds to
                        var wildcardIndex = wildcardPositions.Count > 0 ? wildcardPositions[0] : -1;
                        
                        // When the source has too few wildcards, or the actual topic is too short,
                        // a literal "+" stays in the result.
                        if (wildcardIndex >= 0 && wildcardIndex < actualParts.Length)
                        {
                            resultParts.Add(actualParts[wildcardIndex]);
                            // Removing the first entry each time advances to the next source
                            // wildcard. A failed position is never removed, so every later
                            // destination "+" stays as well.
                            wildcardPositions.RemoveAt(0); // Remove used position
                        }
                        else
                        {
                            // If no mapping found, keep the wildcard
                            resultParts.Add("+");
                        }
                    }
                    else
                    {
                        resultParts.Add(destinationParts[i]);
                    }
                }

                return string.Join("/", resultParts);
            }
            catch (Exception ex)
            {
                // The result of the log call is waited on, so the caller is held until it
                // finishes.
                TalroTix.Station.Logger.LogEventAsync(TalroTix.Station.Logger.Level.Error, TalroTix.Station.Logger.Outcome.Fail, "TopicMapper", "MapTopic", 
                    $"Error mapping topic: {ex.Message}. Source: '{sourceTopic}', Destination: '{destinationTopic}', Actual: '{actualSourceTopic}'").Wait();
                return destinationTopic; // Return original on error
            }
        }

        /// <summary>
        /// Maps wildcard values from source topic to destination topic with multiple wildcard support
        /// </summary>
        /// <param name="sourceTopic">Source topic with wildcards (+)</param>
        /// <param name="destinationTopic">Destination topic with wildcards (+)</param>
        /// <param name="actualSourceTopic">Actual source topic with real values</param>
        /// <returns>Mapped destination topic with wildcards replaced by actual values</returns>
        public static string MapTopicWithMultipleWildcards(string sourceTopic, string destinationTopic, string actualSourceTopic)
        {
            if (string.IsNullOrEmpty(sourceTopic) || string.IsNullOrEmpty(destinationTopic))
                return destinationTopic;

            try
            {
                // If destination topic doesn't contain wildcards, return as is
                if (!destinationTopic.Contains("+"))
                    return destinationTopic;

                // Split topics by '/' delimiter
                var sourceParts = sourceTopic.Split('/');
                var destinationParts = destinationTopic.Split('/');
                var actualParts = actualSourceTopic.Split('/');

                // Find wildcard positions in source topic (in order of appearance)
                var wildcardPositions = new List<int>();
                for (int i = 0; i < sourceParts.Length; i++)
                {
                    if (sourceParts[i] == "+")
                        wildcardPositions.Add(i);
                }

                // Create result parts by mapping wildcards in order
                var resultParts = new List<string>(destinationParts);
                int wildcardIndex = 0;
                
                // The loop stops once the source wildcards are used up. Later "+" segments in the
                // destination remain as they are.
                for (int i = 0; i < resultParts.Count && wildcardIndex < wildcardPositions.Count; i++)
                {
                    if (resultParts[i] == "+")
                    {
                        // Map this destination wildcard to the corresponding source wildcard position
                        var sourceWildcardPos = wildcardPositions[wildcardIndex];
                        // If the actual topic is too short for this position, the "+" is kept and
                        // the same source wildcard is tried on the next destination "+".
                        if (sourceWildcardPos < actualParts.Length)
                        {
                            resultParts[i] = actualParts[sourceWildcardPos];
                            wildcardIndex++;
                        }
                    }
                }

                return string.Join("/", resultParts);
            }
            catch (Exception ex)
            {
                TalroTix.Station.Logger.LogEventAsync(TalroTix.Station.Logger.Level.Error, TalroTix.Station.Logger.Outcome.Fail, "TopicMapper", "MapTopicWithMultipleWildcards", 
                    $"Error mapping topic with multiple wildcards: {ex.Message}").Wait();
                return destinationTopic; // Return original on error
            }
        }

        /// <summary>
        /// Examples of correct topic mapping usage
        /// </summary>
        /// <returns>Dictionary with examples and expected results</returns>
        public static Dictionary<string, string> GetMappingExamples()
        {
            // The keys are text descriptions, not inputs that are parsed. The last entry shows
            // that a destination with no "+" is returned unchanged.
            return new Dictionary<string, string>
            {
                // Basic example
                ["Source: Query/+/RestartEvent, Dest: Query/+/RestartEvent/Result, Actual: Query/Docker/RestartEvent"] 
                    = "Query/Docker/RestartEvent/Result",

                // Multiple wildcards example
                ["Source: Query/+/+/HealthEvent, Dest: Query/+/+/HealthEvent/Result, Actual: Query/Docker/Production/HealthEvent"] 
                    = "Query/Docker/Production/HealthEvent/Result",

                // IoT example
                ["Source: Sensors/+/+/data, Dest: Sensors/+/+/data/processed, Actual: Sensors/BuildingA/Floor1/data"] 
                    = "Sensors/BuildingA/Floor1/data/processed",

                // Mixed wildcards in different positions
                ["Source: Query/+/RestartEvent, Dest: Query/RestartEvent/Result, Actual: Query/Docker/RestartEvent"] 
                    = "Query/RestartEvent/Result"
            };
        }

        /// <summary>
        /// Validates that the actual source topic matches the source topic pattern
        /// </summary>
        /// <param name="sourceTopic">Source topic with wildcards</param>
        /// <param name="destinationTopic">Destination topic with wildcards</param>
        /// <param name="actualSourceTopic">Actual source topic</param>
        /// <returns>True if mapping is valid</returns>
        public static bool IsValidMapping(string sourceTopic, string destinationTopic, string actualSourceTopic)
        {
            // Only the source and actual topics are compared; destinationTopic is not used. Null
            // input ends up in the catch and returns false.
            try
            {
                var sourceParts = sourceTopic.Split('/');
                var actualParts = actualSourceTopic.Split('/');

                // Both topics must have the same number of levels
                if (sourceParts.Length != actualParts.Length)
                    return false;

                // Every level that is not a wildcard must match exactly
                for (int i = 0; i < sourceParts.Length; i++)
                {
                    // "+" stands for exactly one level and may match an empty one, so "a/+"
                    // matches "a/".
                    if (sourceParts[i] != "+" && sourceParts[i] != actualParts[i])
                        return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
