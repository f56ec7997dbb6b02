/*
 * Maps DateTime to and from UTC strings with millisecond precision and a trailing "Z".
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Catalog.Api;

public class CatalogDateTimeConverter : JsonConverter<DateTime>
{
    /// <summary>
    /// T and Z are copied literally; reading requires exactly three fractional digits, and any
    /// other shape makes ParseExact throw.
    /// </summary>
    private const string Format = "yyyy-MM-ddTHH:mm:ss.fffZ";

    /// <summary>
    /// AssumeUniversal reads the text as UTC and AdjustToUniversal keeps it there, so the result
    /// has Kind Utc.
    /// </summary>
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        DateTime.ParseExact(reader.GetString()!, Format, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        // Local and Unspecified values both go through ToUniversalTime, which treats Unspecified
        // as local time.
        var utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
        writer.WriteStringValue(utc.ToString(Format, CultureInfo.InvariantCulture));
    }
}
