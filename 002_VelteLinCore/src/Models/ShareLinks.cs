/*
 * Share-link bodies: extend a link's expiry (24 hours by default) and exchange a password for an
 * access token.
 */
namespace VelteLin.Core.Models;

public sealed class ExtendShareLinkRequest
{
    public int ExpiresHours { get; set; } = 24;
}

public sealed class ShareVerifyRequest
{
    public string Password { get; set; } = string.Empty;
}

public sealed class ShareVerifyResponse
{
    public string AccessToken { get; set; } = string.Empty;
}
