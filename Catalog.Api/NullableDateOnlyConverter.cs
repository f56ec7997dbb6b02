/*
 * Reads and writes nullable DateOnly values as "yyyy-MM-dd" strings. A null token or empty string
 * reads as null, and a null value is written as JSON null.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Catalog.Api;

public class NullableDateOnlyConverter : JsonConverter<DateOnly?>
{
    private const string Format = "yyyy-MM-dd";

    public override DateOnly? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;
        var s = reader.GetString();
        if (string.IsNullOrEmpty(s))
            return null;
        // Non-empty text must match the format exactly, so "2-3" style shortened values throw.
        return DateOnly.ParseExact(s, Format, CultureInfo.InvariantCulture);
    }

    public override void Write(Utf8JsonWriter writer, DateOnly? value, JsonSerializerOptions options)
    {
        if (value == null)
            writer.WriteNullValue();
        else
            writer.WriteStringValue(value.Value.ToString(Format, CultureInfo.InvariantCulture));
    }
}
