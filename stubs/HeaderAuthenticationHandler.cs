// Stand-in for the host application's sign-in. It is not a real authentication service: it signs a
// request in from the X-User-Id header (the "Id" claim) and the optional X-User-Role header (a role
// claim). A request without X-User-Id has no user.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Stingray.Analytics.Stubs;

public sealed class HeaderAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string Scheme = "Header";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var userId = Request.Headers["X-User-Id"].ToString();
        if (string.IsNullOrWhiteSpace(userId)) return Task.FromResult(AuthenticateResult.NoResult());
        var claims = new List<Claim> { new("Id", userId) };
        var role = Request.Headers["X-User-Role"].ToString();
        if (!string.IsNullOrWhiteSpace(role)) claims.Add(new(ClaimTypes.Role, role));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme)), Scheme)));
    }
}
