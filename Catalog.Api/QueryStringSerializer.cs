/*
 * Turns a request object's public instance properties into an ampersand-joined string of key=value
 * pairs. Serialize starts the walk. AppendProperties reads each non-null property, and AppendValue
 * picks a format by type. AppendValue recurses into nested objects with dotted keys and repeats
 * the key for each collection item. Every pair goes through Append, which writes a leading '&'
 * that Serialize then strips from the front.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Catalog.Api;

/// <summary>
/// Reflection-based serializer that converts a request object into application/x-www-form-urlencoded query string.
/// </summary>
internal static class QueryStringSerializer
{
    /// <summary>
    /// Returns an empty string for a null request or for one whose properties are all null.
    /// </summary>
    public static string Serialize<T>(T request)
    {
        if (request is null)
            return string.Empty;

        var sb = new StringBuilder();
        AppendProperties(sb, request, prefix: null);
        // Every pair starts with '&', so only the first one needs removing; for example "&a=1&b=2"
        // becomes "a=1&b=2".
        if (sb.Length > 0 && sb[0] == '&')
            sb.Remove(0, 1);
        return sb.ToString();
    }

    private static void AppendProperties(StringBuilder sb, object obj, string? prefix)
    {
        var props = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

        foreach (var prop in props)
        {
            var value = prop.GetValue(obj);
            // Null properties produce no key at all rather than an empty value.
            if (value is null)
                continue;

            // Nested keys are dotted: a property City inside a property Address gives the key
            // "Address.City".
            var key = prefix is null ? prop.Name : $"{prefix}.{prop.Name}";
            AppendValue(sb, key, value, prop.PropertyType);
        }
    }

    /// <summary>
    /// type is the declared property type, or the runtime type of the item when called for a
    /// collection element.
    /// </summary>
    private static void AppendValue(StringBuilder sb, string key, object value, Type type)
    {
        // Unwrap Nullable<T>
        var underlying = Nullable.GetUnderlyingType(type);
        if (underlying is not null)
            type = underlying;

        if (type == typeof(string))
        {
            Append(sb, key, (string)value);
        }
        else if (type == typeof(int) || type == typeof(short) || type == typeof(byte))
        {
            // Invariant culture keeps numbers free of local group separators and decimal marks, so
            // 1.5 never becomes "1,5".
            Append(sb, key, ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
        }
        else if (type == typeof(long))
        {
            Append(sb, key, ((long)value).ToString(CultureInfo.InvariantCulture));
        }
        else if (type == typeof(decimal))
        {
            Append(sb, key, ((decimal)value).ToString(CultureInfo.InvariantCulture));
        }
        else if (type == typeof(double) || type == typeof(float))
        {
            Append(sb, key, ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
        }
        else if (type == typeof(bool))
        {
            Append(sb, key, (bool)value ? "true" : "false");
        }
        else if (type == typeof(DateTime))
        {
            // ISO 8601 round-trip format, normalized to UTC so the server
            // never has to guess whether Kind=Unspecified should be read as
            // UTC or local time.
            var dt = (DateTime)value;
            var utc = dt.Kind == DateTimeKind.Utc ? dt : dt.ToUniversalTime();
            Append(sb, key, utc.ToString("o", CultureInfo.InvariantCulture));
        }
        else if (type == typeof(DateTimeOffset))
        {
            // The same ISO 8601 round-trip format, with the offset kept.
            Append(sb, key, ((DateTimeOffset)value).ToString("o", CultureInfo.InvariantCulture));
        }
        else if (type == typeof(DateOnly))
        {
            Append(sb, key, ((DateOnly)value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        else if (type.IsEnum)
        {
            // Enums are sent by numeric value, not by name, whatever their underlying type.
            Append(sb, key, ((IFormattable)value).ToString("D", CultureInfo.InvariantCulture));
        }
        else if (value is IEnumerable enumerable)
        {
            // List<string> etc., repeated key
            foreach (var item in enumerable)
            {
                if (item is not null)
                    AppendValue(sb, key, item, item.GetType());
            }
        }
        // A formattable struct such as Guid or TimeSpan is one value, written by the branch below.
        else if (type.IsClass || (type.IsValueType && !type.IsPrimitive && value is not IFormattable))
        {
            AppendProperties(sb, value, key);
        }
        else
        {
            Append(sb, key, value.ToString() ?? string.Empty);
        }
    }

    private static void Append(StringBuilder sb, string key, string value)
    {
        sb.Append('&');
        // Both key and value are percent-escaped, so '&', '=' or spaces in the data cannot break
        // the pairing.
        sb.Append(Uri.EscapeDataString(key));
        sb.Append('=');
        sb.Append(Uri.EscapeDataString(value));
    }
}
