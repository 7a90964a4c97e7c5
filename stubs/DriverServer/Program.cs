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
        // Stand-in for the product's website, opened by Visit Website, Upgrade Now, Buy Now and the
        // licence window's Buy Full License: one plain page, no prices and no purchase.
        app.MapGet("/home/", () => Results.Content(
            "<!DOCTYPE html><html><head><title>DriverManager</title></head><body><h1>DriverManager</h1>" +
            "<p>Stand-in for the product's website.</p><h2 id=\"pricing\">Pricing</h2>" +
            "<p>No prices and no purchase on this stand-in.</p></body></html>", "text/html"));
        return app;
    }
}
