// Stand-in for the sign-in service: POST /v1/auth/token hands the signed-in user's gateway bearer
// token, an unsigned JWT good for an hour, with its expiry. Not the real sign-in service: anyone who
// asks is signed in (the other stand-ins check only the token's expiry).
using System.Text;
using System.Text.Json.Nodes;

namespace Torsavan.StandInServers;

public static class SignIn
{
    public static WebApplication MapSignIn(this WebApplication app)
    {
        app.MapPost("/v1/auth/token", () =>
        {
            var expires = DateTimeOffset.UtcNow.AddHours(1);
            static string Part(string json) =>
                Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var token = $"{Part("{\"alg\":\"none\"}")}.{Part($"{{\"sub\":\"stand-in-user\",\"exp\":{expires.ToUnixTimeSeconds()}}}")}.";
            return Results.Json(new JsonObject { ["token"] = token + "unsigned", ["expiresAt"] = expires });
        });
        return app;
    }
}
