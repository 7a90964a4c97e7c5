// Packs a driver folder and uploads it to the driver server with DriverCore.
// Usage: UploadDriver <serverUrl> <apiKey> <category> <company> <driverType> <model> <version> <folder>
using DriverCore;

if (args.Length != 8)
{
    Console.Error.WriteLine("usage: UploadDriver <serverUrl> <apiKey> <category> <company> <driverType> <model> <version> <folder>");
    return 2;
}
var (url, key, category, company, type, model, version, folder) =
    (args[0], args[1], args[2], args[3], args[4], args[5], args[6], args[7]);

var zip = DriverZipper.Pack(folder);
Console.WriteLine($"Packed: {zip}");
var exists = await ServerUploadClient.VersionExistsAsync(url, category, company, type, model, version);
Console.WriteLine($"Already on the server: {exists}");
var (ok, message) = await ServerUploadClient.UploadAutoAsync(url, key, zip, category, company, type, model, version);
Console.WriteLine($"Upload: {(ok ? "ok" : "failed")}: {message}");
Console.WriteLine($"On the server now: {await ServerUploadClient.VersionExistsAsync(url, category, company, type, model, version)}");
return ok ? 0 : 1;
