namespace TalroTix.Sparkplug
{
    /// <summary>One decoded publish: topic, JSON body and retain flag.</summary>
    public readonly record struct SparkplugPublish(string Topic, string Json, bool Retain);
}
