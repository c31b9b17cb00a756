/*
 * Stores typed objects as encrypted JSON: WriteToJsonFile serializes with Newtonsoft.Json,
 * encrypts through AesOperation.EncryptString and hands the result to
 * SecureConfigFile.WriteAtomic, while ReadFromJsonFile deserializes the text returned by
 * SecureConfigFile.ReadDecrypted. AssetRuntimeConfiguration wraps any config object with a
 * creation timestamp.
 */
using System;
using TalroTix.Station;
using Newtonsoft.Json;

namespace TalroTix.Helpers;

public class AssetRuntimeConfiguration
{
    public string timestamp;
    public object config;

    public AssetRuntimeConfiguration()
    {
        // Unix seconds as a decimal string, the form AssetHelpers.CheckTime parses.
        timestamp = AssetHelpers.GetTime();
    }
}

public static class AssetArgumentsOperations
{
    public static void WriteToJsonFile<T>(string filePath, T objectToWrite, bool append = false) where T : new()
    {
        // Each write replaces the whole sealed file, so appending is refused outright.
        if (append)
            throw new NotSupportedException("Encrypted configuration files cannot be appended to.");

        var serialized = JsonConvert.SerializeObject(objectToWrite);
        SecureConfigFile.WriteAtomic(filePath, AesOperation.EncryptString(serialized));
    }
    
    public static T ReadFromJsonFile<T>(string filePath) where T : new()
    {
        return JsonConvert.DeserializeObject<T>(SecureConfigFile.ReadDecrypted(filePath));
    }
}
