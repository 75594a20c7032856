/*
 * Accepts a JWT-shaped login token as download access after checking its text shape, decoded
 * header and claims against the account, the deployment and the given clock, and keeps the token
 * with its expiry. Any parse or claim failure comes out as one user-facing InvalidDataException.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Crystalbound.Core;

public sealed record DownloadTicket(string Token, DateTimeOffset ExpiresUtc)
{
    /// <summary>
    /// A ticket is fresh only with more than 10 seconds left, so one expiring at now+10s already
    /// counts as stale.
    /// </summary>
    public bool IsFresh => ExpiresUtc > DateTimeOffset.UtcNow.AddSeconds(10);

    /// <summary>
    /// Requires three dot-separated base64url segments; the last is exactly 43 characters, the
    /// unpadded length of a 32-byte value.
    /// </summary>
    public static bool IsFormat(string token) => token.Length <= 2048 && Regex.IsMatch(token, @"\A[A-Za-z0-9_-]{1,256}\.[A-Za-z0-9_-]{1,1400}\.[A-Za-z0-9_-]{43}\z");

    public static DownloadTicket FromLogin(
        string token,
        uint accountId,
        Deployment config,
        DateTimeOffset now)
    {
        static byte[] Decode(string text)
        {
            string normal = text.Replace('-', '+').Replace('_', '/');
            // Restores the padding base64url omits: a 6-character segment gets (4-2)%4 = 2 '='
            // signs, and a multiple of 4 gets none.
            return Convert.FromBase64String(normal + new string('=', (4 - text.Length % 4) % 4));
        }

        try
        {
            if (token is null || !IsFormat(token)) throw new InvalidDataException();
            string[] pieces = token.Split('.');
            using JsonDocument header = JsonDocument.Parse(Decode(pieces[0]));
            using JsonDocument payload = JsonDocument.Parse(Decode(pieces[1]));
            JsonElement claims = payload.RootElement;
            long issuedAt = claims.GetProperty("iat").GetInt64();
            long expires = claims.GetProperty("exp").GetInt64();
            bool invalid = header.RootElement.GetProperty("alg").GetString() != "HS256" ||
                           header.RootElement.GetProperty("typ").GetString() != "JWT" ||
                           claims.GetProperty("iss").GetString() != "crystalbound-login" ||
                           claims.GetProperty("aud").GetString() != new Uri(config.Feed).Host ||
                           claims.GetProperty("sub").GetString() != accountId.ToString(System.Globalization.CultureInfo.InvariantCulture) ||
                           claims.GetProperty("scope").GetString() != "download" ||
                           claims.GetProperty("channel").GetString() != config.Channel ||
                           issuedAt <= 0 || issuedAt > now.ToUnixTimeSeconds() + 30 ||
                           expires <= now.ToUnixTimeSeconds() + 10 || expires <= issuedAt ||
                           expires - issuedAt > 900;
            if (invalid) throw new InvalidDataException();
            return new DownloadTicket(token, DateTimeOffset.FromUnixTimeSeconds(expires));
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException or
                                         KeyNotFoundException or InvalidOperationException or
                                         ArgumentException or InvalidDataException or OverflowException)
        {
            // Missing claims, wrong JSON types, bad base64 or a malformed feed URI all arrive
            // here.
            throw new InvalidDataException("The login server did not provide valid update access. Please sign in again or contact the server owner.");
        }
    }
}
