// Stand-in for the maker's cloud: the sign-in and data server that torvebex.Cloud.CloudService talks to.
// It serves one account (given with --email and --password when it starts) and the calibrations, devices,
// settings, corrections, device configuration and latest app version from the JSON files in Data/.
// Logins, tokens, registrations, uploaded sessions and corrections live in memory only.
// Start: dotnet run --project stubs/CloudStandIn -- --urls http://127.0.0.1:5080 --email user@example.com --password secret
using System.Text.Json.Nodes;

namespace CloudStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            {
                builder.WebHost.UseUrls("http://127.0.0.1:5080");
            }
            var cloud = new Cloud(Path.Combine(AppContext.BaseDirectory, "Data"),
                builder.Configuration["email"] ?? "user@example.com", builder.Configuration["password"] ?? "secret");

            var app = builder.Build();
            var api = app.MapGroup("/api");

            api.MapPost("/auth/login", (JsonObject body) => cloud.Login((string?)body["email"], (string?)body["password"]));
            api.MapPost("/auth/refresh", (HttpRequest request) => cloud.Refresh(Cloud.TokenOf(request)));
            api.MapGet("/benchtop/latest", (HttpRequest request) => cloud.LatestVersion(request));

            // Every route below needs a valid token.
            var account = api.MapGroup("").AddEndpointFilter(async (context, next) =>
                cloud.IsTokenValid(Cloud.TokenOf(context.HttpContext.Request))
                    ? await next(context)
                    : Results.Json(new JsonObject { ["detail"] = "Invalid token." }, statusCode: 401));

            account.MapGet("/calibrations", () => cloud.Calibrations());
            account.MapGet("/calibrations/{uuid}/settings", (string uuid) => cloud.CalibrationSettings(uuid));
            account.MapGet("/devices", () => cloud.Devices());
            account.MapPost("/devices", (JsonObject body) => cloud.RegisterDevice((long?)body["serial_number"]));
            account.MapGet("/devices/{serial}/settings", (long serial) => cloud.DeviceSettings(serial));
            account.MapGet("/devices/{serial}/combined-corrections", (long serial) => cloud.CombinedCorrections(serial));
            account.MapGet("/devices/{serial}/configuration", (long serial) => cloud.DeviceConfiguration(serial));
            account.MapGet("/devices/{serial}/corrections", (long serial, string? calibration) => cloud.DeviceCorrection(serial, calibration));
            account.MapPost("/devices/{serial}/corrections", (long serial, JsonObject body) => cloud.AddDeviceCorrection(serial, body));
            account.MapGet("/updates", (long? serial_number) => cloud.LatestEdit(serial_number));
            account.MapPost("/sessions", (JsonObject body) => cloud.AddSession(body));
            account.MapPatch("/sessions/{uuid}", (string uuid, JsonObject body) => cloud.PatchSession(uuid, body));
            account.MapDelete("/sessions/{uuid}", (string uuid) => cloud.DeleteSession(uuid));

            app.Run();
        }
    }
}
