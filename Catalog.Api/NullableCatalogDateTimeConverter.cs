/*
 * Maps nullable DateTime to and from UTC strings with millisecond precision and a trailing "Z". A
 * null token or empty string reads as null.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Catalog.Api;

public class NullableCatalogDateTimeConverter : JsonConverter<DateTime?>
{
    private const string Format = "yyyy-MM-ddTHH:mm:ss.fffZ";

    public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;
        var s = reader.GetString();
        if (string.IsNullOrEmpty(s))
            return null;
        // The text must match the format exactly, with exactly three fraction digits.
        // AssumeUniversal together with AdjustToUniversal returns a value of Kind Utc with no
        // local offset applied.
        return DateTime.ParseExact(s, Format, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }

    public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        // Local and Unspecified values both go through ToUniversalTime, which treats Unspecified
        // as local time. The format keeps milliseconds, so finer ticks are lost.
        var utc = value.Value.Kind == DateTimeKind.Utc ? value.Value : value.Value.ToUniversalTime();
        var s = utc.ToString(Format, CultureInfo.InvariantCulture);
        writer.WriteStringValue(s);
    }
}
