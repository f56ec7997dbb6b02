/*
 * Converts longs to and from JSON. Values are always written as strings with a "Big::" prefix. On
 * read it accepts that form, a bare numeric string, or a plain JSON number.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Catalog.Api;

public class BigLongConverter : JsonConverter<long>
{
    public override long Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
            return long.Parse(reader.GetString()!.Replace("Big::", ""), CultureInfo.InvariantCulture);
        return reader.GetInt64();
    }

    public override void Write(Utf8JsonWriter writer, long value, JsonSerializerOptions options) =>
        writer.WriteStringValue("Big::" + value.ToString(CultureInfo.InvariantCulture));
}
