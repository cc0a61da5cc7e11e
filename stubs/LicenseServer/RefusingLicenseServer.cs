// Stand-in for the licence server that DalveDex.Licensing's HttpLicenseActivator talks to and
// that can't be had here. It ALWAYS refuses: every activate, refresh and deactivate is answered
// 403 with the body the activator reads, { "error" }. It issues no licence and holds no key.
// It listens on 127.0.0.1 only:
//   dotnet run --project stubs/LicenseServer -- --port 5090      (--port 0 takes a free port)
// and the program is pointed at it with BRIDADEX_LICENSE_SERVER=http://127.0.0.1:5090/ .
using System.Net;

namespace DalveDex.LicenseServer;

public static class RefusingLicenseServer
{
    public const string Refusal = "This licence server is a stand-in and issues no licences.";

    /// <summary>The service, bound to 127.0.0.1 on --port (5090 unless given; 0 takes a free port).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        int port = builder.Configuration.GetValue("port", 5090);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));

        var app = builder.Build();
        foreach (var action in new[] { "activate", "refresh", "deactivate" })
            app.MapPost("licensing/" + action, () => Results.Json(new { error = Refusal }, statusCode: StatusCodes.Status403Forbidden));
        return app;
    }
}
