/*
 * Builds the JsonSerializerOptions that the typed clients use for their bodies. Names are
 * camelCase, reading ignores name case, and null properties are left out when writing. A fixed
 * converter list is registered; the nullable converters here write longs and decimals as prefixed
 * strings and dates in fixed formats.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Catalog.Api;

/// <summary>JSON options shared by all typed clients.</summary>
public static class CatalogJsonOptions
{
    public static JsonSerializerOptions Create() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new BigLongConverter(),
            new NullableBigLongConverter(),
            new DecimalPrefixConverter(),
            new NullableDecimalPrefixConverter(),
            new CatalogDateTimeConverter(),
            new NullableCatalogDateTimeConverter(),
            new DateOnlyConverter(),
            new NullableDateOnlyConverter(),
            new ByteArrayBase64Converter()
        }
    };

    /// <summary>
    /// Built once and shared. Create returns a new instance on each call, so changing one does not
    /// affect Default.
    /// </summary>
    public static JsonSerializerOptions Default { get; } = Create();
}
