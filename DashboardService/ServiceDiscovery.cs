/*
 * Reads service manifest JSON files from one directory and reports them to callers.
 * GetServicesJson joins the raw text of each parseable manifest other than desktop.json into one
 * JSON array string without re-serializing it. GetVersionInfo reads desktop.json into a
 * ServiceManifest and returns its version and code, falling back to fixed values. Both go through
 * ReadManifestFile.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Catalog.Desktop.Discovery;

namespace DashboardService;

public class ServiceDiscovery
{
    private readonly string _servicesPath;

    public ServiceDiscovery(string servicesPath)
    {
        _servicesPath = servicesPath;
    }

    public string GetServicesJson()
    {
        var services = new List<string>();

        // A missing directory produces the empty array "[]".
        if (Directory.Exists(_servicesPath))
        {
            // Grab all .json files but skip the "desktop" manifest (that's the app itself)
            foreach (var file in Directory.GetFiles(_servicesPath, "*.json"))
            {
                if (Path.GetFileName(file).Equals("desktop.json", StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    // An empty, half-written or malformed manifest is skipped with the warning below.
                    var json = ReadManifestFile(file);
                    // Parsing only checks that the text is valid JSON; the document is discarded
                    // and the original text is kept, so every field passes through unchanged.
                    using (JsonDocument.Parse(json)) { }
                    services.Add(json);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Warning: Failed to read manifest {Path.GetFileName(file)}: {ex.Message}");
                }
            }
        }

        // Example: manifests {"code":"a"} and {"code":"b"} yield [{"code":"a"},{"code":"b"}].
        return "[" + string.Join(",", services) + "]";
    }

    public object GetVersionInfo()
    {
        var desktopManifest = Path.Combine(_servicesPath, "desktop.json");
        if (File.Exists(desktopManifest))
        {
            // A read error, a parse error or a null result all fall through to the fixed fallback
            // below.
            try
            {
                var json = ReadManifestFile(desktopManifest);
                var manifest = JsonSerializer.Deserialize<ServiceManifest>(json);
                if (manifest != null)
                {
                    // The anonymous object uses lowercase member names for the caller to
                    // serialize.
                    return new { version = manifest.Version, code = manifest.Code };
                }
            }
            catch { }
        }

        return new { version = "unknown", code = "desktop" };
    }

    private static string ReadManifestFile(string path)
    {
        // The share flags let other processes keep writing, replacing or deleting the manifest
        // while it is read.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var reader = new StreamReader(fs);
        return reader.ReadToEnd();
    }
}

/// <summary>
/// Maps camelCase manifest keys; strings default to empty, and the optional lists and endpoints
/// stay null when absent.
/// </summary>
public class ServiceManifest
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("fullName")] public string FullName { get; set; } = "";
    [JsonPropertyName("tab")] public string Tab { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("port")] public int Port { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("executable")] public string? Executable { get; set; }
    [JsonPropertyName("requires")] public List<string>? Requires { get; set; }
    [JsonPropertyName("integrates")] public List<string>? Integrates { get; set; }
    [JsonPropertyName("brandException")] public bool BrandException { get; set; }
    [JsonPropertyName("requiresLogin")] public bool RequiresLogin { get; set; }
    [JsonPropertyName("endpoints")] public ModuleEndpoints? Endpoints { get; set; }
}

/// <summary>
/// A new notification defaults to type "status" and status "online", with Message omitted unless
/// set.
/// </summary>
public class ServiceStatusNotification
{
    [JsonPropertyName("type")] public string Type { get; set; } = "status";
    [JsonPropertyName("serviceId")] public string ServiceId { get; set; } = "";
    [JsonPropertyName("status")] public string Status { get; set; } = "online";
    [JsonPropertyName("message")] public string? Message { get; set; }
}
