// Stand-in for the licence server (POST /api/license/activate | heartbeat | deactivate). It knows no
// licences and always refuses, in the JSON shape ActivationApiClient parses: no key is ever accepted.
namespace StandIns;

public static class LicenseServer
{
    public static void Map(WebApplication app)
    {
        foreach (var action in new[] { "activate", "heartbeat", "deactivate" })
            app.MapPost("/api/license/" + action, Refuse);
    }

    private static IResult Refuse() => Results.Json(
        new { ok = false, code = "license_not_found", message = "This licence server stand-in knows no licences." },
        statusCode: 404);
}
