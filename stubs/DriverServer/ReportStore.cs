// Stand-in for the company's driver server (not the real one): keeps the reports that clients
// post, as they were sent, one JSON array per kind: {root}/reports/{kind}.json.
using System.Text.Json.Nodes;

namespace DriverServer;

public sealed class ReportStore(string root)
{
    private readonly Lock _lock = new();

    public string Folder { get; } = Path.Combine(root, "reports");

    /// <summary>Runs <paramref name="read"/> on the stored reports of a kind.</summary>
    public T Read<T>(string kind, Func<JsonArray, T> read)
    {
        lock (_lock) return read(Load(kind));
    }

    /// <summary>Lets <paramref name="change"/> edit the stored reports of a kind and saves them,
    /// both under one lock, so concurrent posts do not lose each other's changes.</summary>
    public T Update<T>(string kind, Func<JsonArray, T> change)
    {
        lock (_lock)
        {
            var reports = Load(kind);
            var result = change(reports);
            Directory.CreateDirectory(Folder);
            var path = PathOf(kind);
            File.WriteAllText(path + ".tmp", reports.ToJsonString(DriverStore.Json));
            File.Move(path + ".tmp", path, overwrite: true);
            return result;
        }
    }

    public void Update(string kind, Action<JsonArray> change) => Update(kind, reports => { change(reports); return 0; });

    private JsonArray Load(string kind)
    {
        var path = PathOf(kind);
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsArray() ?? [] : [];
    }

    private string PathOf(string kind) => Path.Combine(Folder, kind + ".json");
}
