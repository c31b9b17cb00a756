namespace TalroTix.Routes.Base;

/// <summary>
/// A running connector that can take a changed credential (ENV or SECRET setting) without
/// dropping its connection: the new value is read again on its next request.
/// </summary>
public interface ICredentialRefreshable
{
    void RefreshCredentials();
}
