/*
 * Reads and writes byte arrays as base64 strings; a null token reads as null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Catalog.Api;

public class ByteArrayBase64Converter : JsonConverter<byte[]>
{
    public override byte[]? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.Null ? null : Convert.FromBase64String(reader.GetString()!);

    public override void Write(Utf8JsonWriter writer, byte[] value, JsonSerializerOptions options) =>
        writer.WriteStringValue(Convert.ToBase64String(value));
}
