/*
 * Talks to a driver server over HTTP. It checks whether a category/company/type/model/version
 * entry exists, and it uploads a zip with metadata as multipart form data. Both methods build the
 * same escaped path, share one static HttpClient, and report every exception as a failure result
 * instead of throwing.
 */
using System.Net.Http.Headers;

namespace DriverCore;

public static class ServerUploadClient
{
    // one shared instance with a long upload timeout
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>POST {serverUrl}/api/drivers/{cat}/{company}/{type}/{model}/{version}/upload-auto
    /// with a multipart form. Authenticated with the machine API key.</summary>
    public static async Task<(bool Success, string Message)> UploadAutoAsync(
        string serverUrl, string machineApiKey,
        string zipFilePath, string category, string company, string driverType,
        string model, string version,
        string displayName = "", string date = "", string manufacturer = "",
        string hardwareIds = "", string supportedOS = "",
        IProgress<string>? progress = null)
    {
        try
        {
            // Each segment is escaped so that a model such as "LaserJet 4/5" becomes
            // "LaserJet%204%2F5" and stays one segment. Trimming the trailing slash avoids a
            // double slash.
            string url = $"{serverUrl.TrimEnd('/')}/api/drivers/" +
                         $"{Uri.EscapeDataString(category)}/{Uri.EscapeDataString(company)}/" +
                         $"{Uri.EscapeDataString(driverType)}/{Uri.EscapeDataString(model)}/" +
                         $"{Uri.EscapeDataString(version)}/upload-auto";

            // StreamContent reads the file only while sending, so the stream must stay open until
            // SendAsync completes; await using closes it when the method exits.
            await using var fileStream = File.OpenRead(zipFilePath);
            using var content = new MultipartFormDataContent();
            // The part is owned by content and disposed along with it.
            var fc = new StreamContent(fileStream);
            fc.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            content.Add(fc, "file", Path.GetFileName(zipFilePath));
            content.Add(new StringContent(displayName),  "displayName");
            content.Add(new StringContent(date),         "date");
            content.Add(new StringContent(manufacturer), "manufacturer");
            // The description field is always sent empty.
            content.Add(new StringContent(""),           "description");
            content.Add(new StringContent(supportedOS),  "supportedOS");
            content.Add(new StringContent(hardwareIds),  "hardwareIds");

            using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            // The key is set on each request and not on the shared client, so requests without a
            // key, such as VersionExistsAsync's GET, do not carry it.
            req.Headers.Add("Authorization", "ApiKey " + machineApiKey);
            progress?.Report($"Uploading {Path.GetFileName(zipFilePath)} to server…");

            using var resp = await _http.SendAsync(req);
            // The body is read in every case but used only on failure, giving messages such as
            // "HTTP 401: ..." with the numeric status.
            var body = await resp.Content.ReadAsStringAsync();
            return resp.IsSuccessStatusCode
                ? (true, "Uploaded successfully.")
                : (false, $"HTTP {(int)resp.StatusCode}: {body}");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>GET {serverUrl}/api/drivers/{cat}/{company}/{type}/{model}/{version} and look at
    /// the fileExists field. Any failure gives false; a missing field gives true.</summary>
    public static async Task<bool> VersionExistsAsync(string serverUrl,
        string category, string company, string driverType, string model, string version)
    {
        try
        {
            string url = $"{serverUrl.TrimEnd('/')}/api/drivers/" +
                         $"{Uri.EscapeDataString(category)}/{Uri.EscapeDataString(company)}/" +
                         $"{Uri.EscapeDataString(driverType)}/{Uri.EscapeDataString(model)}/" +
                         $"{Uri.EscapeDataString(version)}";
            using var resp = await _http.GetAsync(url);
            // Any non-success status, 404 included, counts as not existing.
            if (!resp.IsSuccessStatusCode) return false;
            var body = await resp.Content.ReadAsStringAsync();
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            // A missing field gives true. A non-boolean value makes GetBoolean throw, and invalid
            // JSON makes Parse throw; the catch turns both into false.
            return doc.RootElement.TryGetProperty("fileExists", out var fe) ? fe.GetBoolean() : true;
        }
        catch { return false; }
    }
}
