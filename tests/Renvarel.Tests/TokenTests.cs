/*
 * Checks JWT handling in AuthHandler: tokens it creates give back their user id, both directly and
 * through the bearer check of the test server. A token with a changed signature or a past expiry
 * is refused, and AuthorizeClient copies a request's Authorization header to an HttpClient.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using JWT;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.IdentityModel.Tokens;
using Renvarel.Context;
using Renvarel.Identity;
using Xunit;

namespace Renvarel.Tests;

public class TokenTests : IClassFixture<UpdaterFactory>
{
    private readonly UpdaterFactory factory;

    public TokenTests(UpdaterFactory factory) => this.factory = factory;

    private static string Token(int id) => AuthHandler.CreateToken(new User { Id = id, Email = "user@renvarel.test" }, out _);

    /// <summary>
    /// Signed with the app's own key but valid only from two hours ago to one hour ago, so expiry
    /// is the one thing wrong with it.
    /// </summary>
    private static string Expired() => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityTokenHandler().CreateJwtSecurityToken(
        subject: new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "42") }),
        notBefore: DateTime.UtcNow.AddHours(-2), expires: DateTime.UtcNow.AddHours(-1),
        signingCredentials: new SigningCredentials(new SymmetricSecurityKey(AuthHandler.SymmetricKey()), SecurityAlgorithms.HmacSha256)));

    private static string Tampered(string token)
    {
        var parts = token.Split('.');
        // Swaps the first character of the signature segment between A and B, leaving header and
        // payload intact so only the signature check fails.
        parts[2] = (parts[2][0] == 'A' ? "B" : "A") + parts[2].Substring(1);
        return string.Join('.', parts);
    }

    [Fact]
    public async Task ATokenGivesItsUserToGetPrincipalAndTheBearerCheck()
    {
        var token = Token(42);

        Assert.Equal(42, AuthHandler.UserId(AuthHandler.GetPrincipal(token)));
        Assert.True(AuthHandler.ValidateToken(token));
        var context = await factory.Server.SendAsync(c =>
        {
            c.Request.Path = "/api/patch/test";
            c.Request.Headers.Authorization = "Bearer " + token;
        });
        Assert.Equal(42, AuthHandler.UserId(context.User));
        context = await factory.Server.SendAsync(c =>
        {
            c.Request.Path = "/api/patch/test";
            c.Request.Headers.Authorization = "Bearer " + Tampered(token);
        });
        // A tampered bearer token leaves the request without a user, and UserId then reads 0.
        Assert.Equal(0, AuthHandler.UserId(context.User));
    }

    [Fact]
    public void ABadTokenIsRefused()
    {
        // GetPrincipal returns null for a bad token, while ValidateToken returns false for an
        // empty or "null" string and throws the JWT library's exception for a bad signature or an
        // expiry.
        Assert.Null(AuthHandler.GetPrincipal(Tampered(Token(42))));
        Assert.Null(AuthHandler.GetPrincipal(Expired()));
        Assert.False(AuthHandler.ValidateToken(""));
        Assert.False(AuthHandler.ValidateToken("null"));
        Assert.Throws<SignatureVerificationException>(() => AuthHandler.ValidateToken(Tampered(Token(42))));
        Assert.Throws<TokenExpiredException>(() => AuthHandler.ValidateToken(Expired()));
    }

    [Fact]
    public void AuthorizeClientCopiesTheHeader()
    {
        var context = new DefaultHttpContext();
        context.Request.Headers.Authorization = "Bearer abc";
        using var client = new HttpClient();

        AuthHandler.AuthorizeClient(context, client);

        Assert.Equal("Bearer abc", client.DefaultRequestHeaders.Authorization.ToString());
    }
}
