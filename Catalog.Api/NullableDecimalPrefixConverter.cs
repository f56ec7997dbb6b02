/*
 * Converts nullable decimals to and from JSON. Values are always written as strings with a "Dec::"
 * prefix. On read it accepts that form, a bare numeric string, or a JSON number, and a null token
 * or empty string gives null.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Catalog.Api;

public class NullableDecimalPrefixConverter : JsonConverter<decimal?>
{
    public override decimal? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;
        if (reader.TokenType == JsonTokenType.String)
        {
            var s = reader.GetString();
            if (string.IsNullOrEmpty(s))
                return null;
            // For example, "Dec::12.50" and "12.50" both give 12.50. Invariant culture means a dot
            // is always the decimal separator.
            return decimal.Parse(s.Replace("Dec::", ""), CultureInfo.InvariantCulture);
        }
        // A numeric token is read directly, without the string form.
        return reader.GetDecimal();
    }

    public override void Write(Utf8JsonWriter writer, decimal? value, JsonSerializerOptions options)
    {
        if (value == null)
            writer.WriteNullValue();
        else
            writer.WriteStringValue("Dec::" + value.Value.ToString(CultureInfo.InvariantCulture));
    }
}
