/*
 * Issues and checks HMAC-SHA256 JSON Web Tokens, signed with a key made from the UTF-8 bytes of
 * AppSettings.TokenSecret. CreateToken puts the user's id in the name claim and the email in an
 * "email" claim, and UserId later reads the id back from a validated principal. GetPrincipal
 * checks lifetime and signature with zero clock skew and returns null on any failure.
 * ValidateToken decodes with the separate JWT library instead. AuthorizeClient forwards the
 * incoming Authorization header to an outgoing HttpClient.
 */
using System;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Net.Http;

using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;

using Renvarel.Config;
using Renvarel.Context;
using System.IdentityModel.Tokens.Jwt;

namespace Renvarel.Identity
{
    public class AuthHandler
    {
        public static int UserId(ClaimsPrincipal principal)
        {
            int result = 0;

            // When several name claims exist the last one wins, and a non-numeric value makes
            // TryParse reset result to 0.
            foreach (var claim in principal.Claims)
            {
                if (claim.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")
                {
                    int.TryParse(claim.Value, out result);
                }
            }

            return result;
        }

        public static byte[] SymmetricKey() { return Encoding.UTF8.GetBytes(AppSettings.TokenSecret); }

        public static TokenValidationParameters ValidationOptions()
        {
            return new TokenValidationParameters
            {
                ValidateIssuer = false,
                ValidateAudience = false,
                ValidateLifetime = true,
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = new SymmetricSecurityKey(SymmetricKey()),
                ClockSkew = TimeSpan.Zero
            };
        }

        public static string CreateToken(User user, out object dbUser, bool shortTime = false)
        {
            SigningCredentials creds = new SigningCredentials(
                new SymmetricSecurityKey(SymmetricKey()),
                "http://www.w3.org/2001/04/xmldsig-more#hmac-sha256");

            // GenericIdentity stores the id under the default name claim type, which is the claim
            // type UserId scans for.
            ClaimsIdentity claimIdentity = new ClaimsIdentity(new GenericIdentity(user.Id.ToString()), new Claim[] {
                new Claim("email", user.Email)
            });

            JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();

            // The token lasts 5 minutes when shortTime is set and seven months otherwise, both
            // counted from UTC now. ValidateLifetime with zero skew enforces that end exactly.
            var token = tokenHandler.CreateJwtSecurityToken(
                subject: claimIdentity,
                signingCredentials: creds,
                expires: shortTime ? DateTime.UtcNow.AddMinutes(5) : DateTime.UtcNow.AddMonths(7)
            );

            // Gives callers an anonymous email and id pair alongside the token string.
            dbUser = new
            {
                email = user.Email,
                id = user.Id
            };

            return tokenHandler.WriteToken(token);
        }

        public static ClaimsPrincipal GetPrincipal(string token)
        {
            try
            {
                JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();

                return tokenHandler.ValidateToken(token, AuthHandler.ValidationOptions(), out _);
            }
            catch
            {
                return null;
            }
        }

        public static bool ValidateToken(string token)
        {
            if (IsEmptyToken(token))
            {
                return false;
            }

            // Decode throws when the signature does not verify, so a false result comes only from
            // empty input.
            return new JWT.Builder.JwtBuilder()
                .WithAlgorithm(new JWT.Algorithms.HMACSHA256Algorithm())
                .WithSecret(AppSettings.TokenSecret)
                .MustVerifySignature()
                .Decode(token) != null;
        }

        private static bool IsEmptyToken(string token)
        {
            // Treats the literal text "null" the same as a missing token.
            return String.IsNullOrEmpty(token) || token == "null";
        }

        /******** Static members ********/
        public static void AuthorizeClient(HttpContext context, HttpClient client)
        {
            // Copies the header value as it is, including any scheme prefix; nothing is added when
            // the request has no such header.
            if (context.Request.Headers.TryGetValue("Authorization", out var authorization))
            {
                client.DefaultRequestHeaders.Add("Authorization", authorization.ToString());
            }
        }
    }
}
