// Stand-in: one loopback web app that serves every outside API the library calls. It is not the
// real service; each answer is computed from the request.
namespace StandIns;

public static class StandInApp
{
    /// <summary>Builds the app with all stand-in endpoints mapped; --urls picks the address.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        AiApis.Map(app);
        ImageApis.Map(app);
        LicenseServer.Map(app);
        return app;
    }
}
