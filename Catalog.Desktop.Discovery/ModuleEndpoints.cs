namespace Catalog.Desktop.Discovery;

using System.Text.Json.Serialization;

/// <summary>Endpoints del modulo dal manifest.</summary>
public sealed class ModuleEndpoints
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }
}
