// Stand-in for the licensing server that the panel's LicenseClient posts to (Licensing:ServerUrl).
// The real server can't be had here; this one refuses every activation and every refresh with a
// message, and activates nothing.
namespace PelmeFen.Stubs.LicenseServer;

public static class LicenseServerStandIn
{
    public const string ActivationRefusal = "Licence server stand-in: this installation cannot be activated here.";
    public const string RefreshRefusal = "Licence server stand-in: this activation cannot be renewed here.";

    /// <summary>
    /// The stand-in's app, not yet started; pass --urls to choose where it listens.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        app.MapGet("/", () => "Licence server stand-in: refuses every activation and refresh.");
        app.MapPost("/activate", () => Refusal(ActivationRefusal));
        app.MapPost("/refresh", () => Refusal(RefreshRefusal));
        return app;
    }

    public static void Main(string[] args) => Build(args).Run();

    private static IResult Refusal(string message) => Results.Json(new { accepted = false, plan = "", message, expires = (DateTimeOffset?)null });
}
