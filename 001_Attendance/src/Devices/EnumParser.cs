/*
 * Turns text into enum values and reads JSON leniently. TryParseEnum tries the names registered
 * with RegisterNames first, then a decimal number that must be a defined value, then the declared
 * names without case. The converter factory routes every enum through TryParseEnum, so JSON enums
 * may be strings or numbers, and an unreadable one surfaces as a JsonException that Parse can
 * recover from. NameCache is static and shared by every caller and thread.
 */
namespace Devices;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Resources;

public static class EnumParser
{
    /// <summary>
    /// Per enum type, a case-insensitive map from registered name to boxed value; a type has no
    /// entry until RegisterNames runs for it.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, IReadOnlyDictionary<string, object>> NameCache = new ConcurrentDictionary<Type, IReadOnlyDictionary<string, object>>();

    private static readonly JsonConverterFactory ConverterInstance = new EnumConverterFactory();

    public static bool TryParseEnum<TEnum>(string? text, out TEnum value) where TEnum : struct, Enum
    {
        value = default(TEnum);
        if (string.IsNullOrWhiteSpace(text)) {
            return false;
        }
        text = text.Trim();
        // Registered names are checked before declared ones, so a registered name equal to another
        // value's declared name yields the registered value.
        if (NameCache.TryGetValue(typeof(TEnum), out IReadOnlyDictionary<string, object>? names) && names.TryGetValue(text, out object? boxed)) {
            value = (TEnum)boxed;
            return true;
        }
        // Enum names cannot begin with a digit or '-', so such text is handled only as a number
        // and never reaches the name search.
        if (char.IsDigit(text[0]) || text[0] == '-') {
            int number;
            // The round trip rejects numbers whose converted value does not print back as the same
            // number, and IsDefined rejects undeclared values; for an enum declaring 0 to 2, "5"
            // converts but fails IsDefined.
            if (!int.TryParse(text, out number) || !TryFromInt(number, out TEnum parsed) || parsed.ToString("D") != number.ToString(CultureInfo.InvariantCulture) || !Enum.IsDefined(parsed)) {
                return false;
            }
            value = parsed;
            return true;
        }
        foreach (TEnum candidate in Enum.GetValues<TEnum>()) {
            if (string.Equals(Enum.GetName(candidate), text, StringComparison.OrdinalIgnoreCase)) {
                value = candidate;
                return true;
            }
        }
        return false;
    }

    public static JsonConverterFactory Converter => ConverterInstance;

    /// <summary>
    /// Further names TryParseEnum accepts for TEnum: names[i] stands for the i-th value in
    /// Enum.GetValues order, matched without case. A later call replaces the names of the type.
    /// </summary>
    public static void RegisterNames<TEnum>(IReadOnlyList<string> names) where TEnum : struct, Enum
    {
        TEnum[] values = Enum.GetValues<TEnum>();
        var map = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // Names beyond the number of values are ignored, and among names equal without case the
        // first keeps its value.
        for (int i = 0; i < names.Count && i < values.Length; i++) {
            map.TryAdd(names[i], values[i]);
        }
        NameCache[typeof(TEnum)] = map;
    }

    /// <summary>
    /// Reads text as T. When a value fails to read, its top-level property (named by the error's
    /// path, found as FindPropertyName finds it) is dropped, its name added to dropped, and the
    /// rest is read again, so one bad value costs only itself. Text that is no JSON object, or an
    /// error at no top-level property, throws the JsonException.
    /// </summary>
    public static T? Parse<T>(string text, JsonSerializerOptions options, ICollection<string>? dropped)
    {
        // Built from text only on the first failure and then edited in place, so each retry reads
        // the object minus every property dropped so far.
        JsonObject? obj = null;
        // Each pass returns, rethrows or removes one property, so the loop ends.
        while (true) {
            try {
                return obj is null ? JsonSerializer.Deserialize<T>(text, options) : obj.Deserialize<T>(options);
            }
            catch (JsonException ex) {
                // Text that is not a JSON object leaves obj null, so the error is rethrown below.
                obj ??= JsonNode.Parse(text) as JsonObject;
                string? segment = GetPathSegment(ex.Path);
                string? name = obj is null || segment is null ? null : FindPropertyName(obj, segment);
                if (name is null) {
                    throw;
                }
                obj.Remove(name);
                dropped?.Add(name);
            }
        }
    }

    /// <summary>
    /// Takes the first property name from a JsonException path after a required prefix: in the
    /// dotted form it runs from index 2 to the next '.' or '[', in the other accepted form from
    /// index 3 to a closing marker, and anything else gives null.
    /// </summary>
    private static string? GetPathSegment(string? path)
    {
        if (path == null || !path.StartsWith(Resources.Messages.aNJ(), StringComparison.Ordinal) || path.Length < 2) {
            return null;
        }
        if (path[1] == '.') {
            int end = path.IndexOfAny(new char[] { '.', '[' }, 2);
            if (end >= 0) {
                return path.Substring(2, end - 2);
            }
            return path.Substring(2);
        }
        if (path.StartsWith(Resources.Messages.aNj(), StringComparison.Ordinal)) {
            int end = path.IndexOf(Resources.Messages.aNK(), 3, StringComparison.Ordinal);
            if (end >= 0) {
                return path.Substring(3, end - 3);
            }
            return null;
        }
        return null;
    }

    private static string? FindPropertyName(JsonObject obj, string name)
    {
        if (!obj.ContainsKey(name)) {
            // With no exact key, the first key in object order that matches without case is used;
            // null if none matches.
            return obj.Select(pair => pair.Key).FirstOrDefault(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase));
        }
        return name;
    }

    internal static bool TryFromInt<TEnum>(int number, out TEnum value) where TEnum : struct, Enum
    {
        value = (TEnum)Enum.ToObject(typeof(TEnum), number);
        return true;
    }

    private sealed class EnumConverterFactory : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert)
        {
            return typeToConvert.IsEnum;
        }

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        {
            // Builds an EnumConverter for the concrete enum type by reflection.
            return (JsonConverter)Activator.CreateInstance(typeof(EnumConverter<>).MakeGenericType(typeToConvert))!;
        }
    }

    private sealed class EnumConverter<TEnum> : JsonConverter<TEnum> where TEnum : struct, Enum
    {
        public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Strings pass as they are, numbers that fit an Int32 become invariant digits, and any
            // other token becomes null, which TryParseEnum rejects.
            string? text = reader.TokenType switch {
                JsonTokenType.String => reader.GetString(),
                JsonTokenType.Number when reader.TryGetInt32(out int number) => number.ToString(CultureInfo.InvariantCulture),
                _ => null
            };
            if (!TryParseEnum(text, out TEnum value)) {
                // A JsonException here lets Parse drop only this property.
                throw new JsonException(typeof(TEnum).Name + Resources.Messages.avq() + text + Resources.Messages.avR());
            }
            return value;
        }

        public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
        {
            // Values with no declared name, such as combined flags, are written as numbers, which
            // Read accepts only if they are defined.
            string? name = Enum.GetName(value);
            if (name == null) {
                writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                return;
            }
            writer.WriteStringValue(name);
        }
    }
}
