/*
 * Stand-in for the carriers' token servers (UPS, FedEx, USPS and PSV), which can't be reached from
 * here. It knows its clients and PSV users from its settings, issues random tokens, remembers what
 * it issued and when each expires, and refuses what it doesn't know. Start it on this machine:
 * dotnet run --project stubs/CarrierTokenServer -- --urls http://127.0.0.1:5080
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;

namespace CarrierTokenServer;

/// <summary>
/// Build returns the app without starting it, so a test host can start and stop it itself, and
/// every issued code, refresh token and PSV token lives in dictionaries local to that call: each
/// app built starts empty and forgets them all when it stops, and the access and refresh lifetimes
/// come from the Lifetimes settings.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        Build(args).Run();
    }

    public static WebApplication Build(string[] args)
    {
        WebApplication app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
        IConfiguration settings = app.Configuration;
        int accessSeconds = settings.GetValue<int>("Lifetimes:AccessTokenSeconds");
        int refreshSeconds = settings.GetValue<int>("Lifetimes:RefreshTokenSeconds");
        ConcurrentDictionary<string, (string ClientId, string RedirectUri)> codes = new();
        ConcurrentDictionary<string, (string ClientId, long IssuedAt)> refreshTokens = new();
        ConcurrentDictionary<string, (string Token, DateTime ExpiresAt)> psvTokens = new();

        bool KnownClient(string? clientId, string? secret) => secret != null && settings["Clients:" + clientId] == secret;
        bool KnownUser(PsvUser user) => user.ApiUserPassword != null && settings["PsvUsers:" + user.ApiUserName] == user.ApiUserPassword;
        string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20));

        // Answers an OAuth2 token response for a grant, or null when the code or refresh token is
        // unknown, expired or another client's. Code and refresh grants also carry a refresh token.
        Dictionary<string, object>? Grant(string clientId, string? grantType, string? code, string? redirectUri, string? refreshToken)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            bool granted = grantType switch
            {
                "client_credentials" => true,
                "authorization_code" => code != null && codes.TryRemove(code, out var bound) && bound == (clientId, redirectUri),
                "refresh_token" => refreshToken != null && refreshTokens.TryGetValue(refreshToken, out var issued)
                    && issued.ClientId == clientId && now < issued.IssuedAt + refreshSeconds * 1000L,
                _ => false
            };
            if (!granted)
            {
                return null;
            }
            if (grantType == "authorization_code")
            {
                refreshToken = NewToken();
                refreshTokens[refreshToken] = (clientId, now);
            }
            Dictionary<string, object> answer = new()
            {
                ["token_type"] = "Bearer", ["client_id"] = clientId, ["status"] = "approved",
                ["access_token"] = NewToken(), ["issued_at"] = now, ["expires_in"] = accessSeconds
            };
            if (grantType != "client_credentials")
            {
                answer["refresh_token"] = refreshToken!;
                answer["refresh_token_issued_at"] = refreshTokens[refreshToken!].IssuedAt;
                answer["refresh_token_expires_in"] = refreshSeconds;
            }
            return answer;
        }

        app.MapGet("/{carrier:regex(^(ups|usps)$)}/authorize", (string client_id, string redirect_uri) =>
        {
            if (settings["Clients:" + client_id] == null)
            {
                return Results.BadRequest();
            }
            string code = NewToken();
            codes[code] = (client_id, redirect_uri);
            return Results.Redirect(QueryHelpers.AddQueryString(redirect_uri, "code", code));
        });

        // UPS: Basic auth and a form; the refresh grant only at /ups/refresh, the others at /ups/token.
        app.MapPost("/ups/{endpoint:regex(^(token|refresh)$)}", async (string endpoint, HttpRequest request) =>
        {
            string[] credentials = Encoding.UTF8.GetString(Convert.FromBase64String(
                request.Headers.Authorization.ToString().Replace("Basic ", ""))).Split(':', 2);
            IFormCollection form = await request.ReadFormAsync();
            string? grantType = form["grant_type"];
            Dictionary<string, object>? answer = !KnownClient(credentials[0], credentials.ElementAtOrDefault(1)) ? null
                : (endpoint == "refresh") != (grantType == "refresh_token") ? null
                : Grant(credentials[0], grantType, form["code"], form["redirect_uri"], form["refresh_token"]);
            return answer != null ? Results.Json(answer) : Results.BadRequest(new
            {
                response = new { errors = new[] { new { code = "250003", message = "Invalid Authentication Information." } } }
            });
        });

        app.MapPost("/fedex/token", async (HttpRequest request) =>
        {
            IFormCollection form = await request.ReadFormAsync();
            return form["grant_type"] == "client_credentials" && KnownClient(form["client_id"], form["client_secret"])
                ? Results.Json(new { access_token = NewToken(), token_type = "bearer", expires_in = accessSeconds, scope = "CXS" })
                : Results.Json(new { errors = new[] { new { code = "NOT.AUTHORIZED.ERROR", message = "The given client credentials were not valid." } } },
                    statusCode: StatusCodes.Status401Unauthorized);
        });

        app.MapPost("/usps/token", (OAuth2Body body) =>
        {
            if (!KnownClient(body.client_id, body.client_secret))
            {
                return Results.Json(new { error = "invalid_client" }, statusCode: StatusCodes.Status401Unauthorized);
            }
            Dictionary<string, object>? answer = Grant(body.client_id!, body.grant_type, body.code, body.redirect_uri, body.refresh_token);
            return answer != null ? Results.Json(answer) : Results.BadRequest(new { error = "invalid_grant" });
        });

        // PSV: one live token a user; a second create while it lives answers "User name exist".
        app.MapPost("/psv/token", (PsvUser user) =>
        {
            if (!KnownUser(user))
            {
                return Results.Json(new { responseCode = 401, responseMessage = "UNAUTHORIZED" }, statusCode: StatusCodes.Status401Unauthorized);
            }
            if (psvTokens.TryGetValue(user.ApiUserName!, out var held) && DateTime.UtcNow < held.ExpiresAt)
            {
                return Results.Json(new { responseCode = 400, errorCode = 201, responseMessage = "BAD_REQUEST - User name exist" });
            }
            DateTime now = DateTime.UtcNow;
            (string Token, DateTime ExpiresAt) issued = (NewToken(), now.AddSeconds(accessSeconds));
            psvTokens[user.ApiUserName!] = issued;
            return Results.Json(new
            {
                responseCode = 200, responseMessage = "OK",
                response = new { apiUserName = user.ApiUserName, createdTime = now.ToString("o"), expirationTime = issued.ExpiresAt.ToString("o"), token = issued.Token }
            });
        });

        app.MapPost("/psv/token/delete", (PsvUser user) => KnownUser(user) && psvTokens.TryRemove(user.ApiUserName!, out _)
            ? Results.Json(new { responseCode = 200, response = "Token deleted" })
            : Results.Json(new { responseCode = 404, response = "No token" }));

        app.MapPost("/psv/token/validate", (PsvUser user) => psvTokens.Values.Any(held => held.Token == user.Token && DateTime.UtcNow < held.ExpiresAt)
            ? Results.Json(new { responseCode = 200, responseMessage = "Valid token" })
            : Results.Json(new { responseCode = 401, responseMessage = "Invalid token" }));

        return app;
    }
}

public record OAuth2Body(string? client_id, string? client_secret, string? grant_type, string? code, string? redirect_uri, string? refresh_token);

public record PsvUser(string? ApiUserName, string? ApiUserPassword, string? Token);
