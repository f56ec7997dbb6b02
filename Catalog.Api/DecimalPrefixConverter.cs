/*
 * Converts decimals to and from JSON. Values are always written as strings with a "Dec::" prefix.
 * On read it accepts that form, a bare numeric string, or a JSON number.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Catalog.Api;

public class DecimalPrefixConverter : JsonConverter<decimal>
{
    public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
            return decimal.Parse(reader.GetString()!.Replace("Dec::", ""), CultureInfo.InvariantCulture);
        return reader.GetDecimal();
    }

    public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options) =>
        writer.WriteStringValue("Dec::" + value.ToString(CultureInfo.InvariantCulture));
}
