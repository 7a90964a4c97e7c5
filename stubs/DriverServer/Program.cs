// Stand-in for the company's driver server (not the real one): builds the web host and maps the
// endpoints. Started with `dotnet run --project stubs/DriverServer -- --urls http://127.0.0.1:5050`.
using Microsoft.AspNetCore.Http.Features;

namespace DriverServer;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds the host without starting it, so tests can start it in-process
    /// (e.g. with "--urls http://127.0.0.1:0 --Storage DIR --Releases DIR --UploadApiKey KEY").</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(Program).Assembly.GetName().Name,
            // appsettings.json is read from beside the program, wherever it is started from.
            ContentRootPath = AppContext.BaseDirectory,
        });
        // Driver packages can be large.
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
        builder.Services.Configure<FormOptions>(f => f.MultipartBodyLengthLimit = long.MaxValue);
        var storage = Path.GetFullPath(builder.Configuration["Storage"] ?? "data");
        builder.Services.AddSingleton(new DriverStore(storage));
        builder.Services.AddSingleton(new ReportStore(storage));

        var app = builder.Build();
        app.MapDriverEndpoints();
        app.MapReportEndpoints();
        app.MapAppEndpoints();
        app.MapLicenseEndpoints();
        return app;
    }
}
