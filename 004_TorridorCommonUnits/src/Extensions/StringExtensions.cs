using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torridor.Common.Extensions
{
    /// <summary>
    /// JSON and text helpers. JSON reads property names without regard to case and takes enums
    /// either as names or as numbers; enums are written as names.
    /// </summary>
    public static class StringExtensions
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            Converters = { new JsonStringEnumConverter() }
        };

        public static string SerializeFromObject<T>(this T value)
            => JsonSerializer.Serialize(value, Options);

        public static T DeserializeToObject<T>(this string json)
            => JsonSerializer.Deserialize<T>(json, Options)!;

        /// <param name="options">Null takes the defaults above.</param>
        public static string SerializeObject(this object value, JsonSerializerOptions? options, bool indented)
            => JsonSerializer.Serialize(value, value.GetType(), options ?? Options);

        public static T? DeserializeObject<T>(this string json, JsonSerializerOptions? options, bool indented)
            => JsonSerializer.Deserialize<T>(json, options ?? Options);

        /// <summary>
        /// string.Format with the invariant culture.
        /// </summary>
        public static string Substitute(this string format, params object?[] args)
            => string.Format(CultureInfo.InvariantCulture, format, args);

        public static string ToBase64(this string value)
            => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

        public static byte[] EncodeUtf8(this string value)
            => Encoding.UTF8.GetBytes(value);

        public static bool IsEmpty(this Guid value) => value == Guid.Empty;

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }
}
