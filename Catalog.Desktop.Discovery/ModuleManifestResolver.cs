using System;
using System.IO;
using System.Text.Json;
using DashboardService;

namespace Catalog.Desktop.Discovery;

/// <summary>
/// Risolve il manifest di un modulo attraverso il suo id `<c>Code</c>` o il nome file.
///
/// I manifest su disco sono denominati "&lt;ModuleKey&gt;.json", mentre il campo
/// `Code` dentro il manifest è l&apos;id breve (&quot;EX&quot;, &quot;PL&quot;, &quot;FX&quot;).
///
/// Il resolver inspeziona ogni manifest e matcha sia su Code sia su nome-file.
/// </summary>
public static class ModuleManifestResolver
{
    private static readonly JsonSerializerOptions s_jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Cerca il manifest del modulo accettando indifferentemente &quot;EX&quot;,
    /// &quot;Exams&quot; o varianti case-insensitive.
    /// </summary>
    /// <param name="servicesPath">Directory dei manifest (es. Config/Services).</param>
    /// <param name="serviceId">
    ///   Id ricercato: può essere il `Code` (es. &quot;EX&quot;) o la `ModuleKey`/nome
    ///   file (es. &quot;Exams&quot;). Comparison case-insensitive.
    /// </param>
    /// <returns>
    ///   Il manifest deserializzato + `ModuleKey` derivato dal nome file. Null
    ///   se non trovato.
    /// </returns>
    public static Resolved? Resolve(string servicesPath, string serviceId)
    {
        if (string.IsNullOrEmpty(serviceId) || !Directory.Exists(servicesPath))
        {
            return null;
        }

        Resolved? fallback = null;
        foreach (var file in Directory.GetFiles(servicesPath, "*.json"))
        {
            ServiceManifest? m;
            try
            {
                var json = ReadShared(file);
                m = JsonSerializer.Deserialize<ServiceManifest>(json, s_jsonOpts);
            }
            catch
            {
                continue;
            }

            if (m == null)
            {
                continue;
            }

            var moduleKey = Path.GetFileNameWithoutExtension(file);

            // Match diretto su Code (path canonico — caso "EX" → "Exams").
            if (string.Equals(m.Code, serviceId, StringComparison.OrdinalIgnoreCase))
            {
                return new Resolved(m, moduleKey, file);
            }

            // Match su ModuleKey/nome-file: caso "Exams". Si usa solo se nessun
            // Code esattamente uguale viene trovato — evita falsi positivi
            // tra Code e ModuleKey collidenti nello stesso pool.
            if (fallback == null &&
                string.Equals(moduleKey, serviceId, StringComparison.OrdinalIgnoreCase))
            {
                fallback = new Resolved(m, moduleKey, file);
            }
        }

        return fallback;
    }

    /// <summary>
    /// Nome directory canonico per il modulo installato: la `ModuleKey`
    /// con la prima lettera maiuscola.
    /// </summary>
    public static string InstallDirName(string? moduleKey)
    {
        if (string.IsNullOrEmpty(moduleKey))
        {
            return moduleKey!;
        }

        return char.ToUpperInvariant(moduleKey[0]) + moduleKey[1..];
    }

    private static string ReadShared(string path)
    {
        using var fs = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var sr = new StreamReader(fs);
        return sr.ReadToEnd();
    }

    /// <summary>
    /// Risultato della risoluzione del manifest.
    /// </summary>
    public sealed record Resolved(ServiceManifest Manifest, string ModuleKey, string ManifestPath);
}
