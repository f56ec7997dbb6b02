/*
 * Converts nullable longs to and from JSON. Values are always written as strings with a "Big::"
 * prefix. On read it accepts that form, a bare numeric string, or a plain JSON number, and a null
 * token or empty string gives null.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Catalog.Api;

public class NullableBigLongConverter : JsonConverter<long?>
{
    public override long? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;
        if (reader.TokenType == JsonTokenType.String)
        {
            var s = reader.GetString();
            if (string.IsNullOrEmpty(s))
                return null;
            // Replace removes the prefix wherever it appears, so "Big::42" and "42" both parse to
            // 42. Invariant culture keeps the parse independent of machine locale.
            return long.Parse(s.Replace("Big::", ""), CultureInfo.InvariantCulture);
        }
        // Any other token goes to GetInt64, which throws for non-numbers and for values outside
        // the range of a long.
        return reader.GetInt64();
    }

    public override void Write(Utf8JsonWriter writer, long? value, JsonSerializerOptions options)
    {
        // For example, 42 is written as the string "Big::42" and never as a bare number.
        if (value == null)
            writer.WriteNullValue();
        else
            writer.WriteStringValue("Big::" + value.Value.ToString(CultureInfo.InvariantCulture));
    }
}
