namespace TalroTix.Routes.Auth {
    /// <summary>AWS credentials for <see cref="AwsSigV4Signer"/>; SessionToken is set only for temporary credentials.</summary>
    public sealed record AwsSigV4Credentials(string AccessKeyId, string SecretAccessKey, string SessionToken = null);

    /// <summary>The intermediate strings of one signing and the Authorization header value built from them.</summary>
    public sealed record AwsSigV4Signature(
        string CanonicalRequest,
        string StringToSign,
        string SignedHeaders,
        string Signature,
        string Authorization);
}
