using System.Globalization;
using System.Text.Json;
using Couchbase.Lite;
using CYLAREX.VALRINEX.Hub.Models;
using Range = CYLAREX.VALRINEX.Hub.Models.Range;

namespace CYLAREX.VALRINEX.Hub.CBL.Search
{
    /// <summary>
    /// Writing searchable values into view documents. A value is stored under its key; a
    /// searchable or sortable form of it goes under key.GetNotExactKey() (key + "|nf"): for a
    /// string its lower-case form, which the searches compare with the lower-cased condition value.
    /// </summary>
    public static class CBLSearchExtensions
    {
        /// <summary>Suffix of the not-exact companion key (GetNotExactKey); a search schema's keyPrefix.</summary>
        public const string NotExactSuffix = "|nf";

        #region MutableDocument

        /// <summary>Stores the enum value's name.</summary>
        public static MutableDocument SetEnum<T>(this MutableDocument doc, string key, T value) where T : struct, Enum
        {
            return doc.SetString(key, value.ToString());
        }

        /// <summary>Stores the enum value's name, or removes the key for null.</summary>
        public static MutableDocument SetOrNoneEnum<T>(this MutableDocument doc, string key, T? value) where T : struct, Enum
        {
            return value.HasValue ? doc.SetEnum(key, value.Value) : doc.Remove(key);
        }

        public static MutableDocument SetOrNone(this MutableDocument doc, string key, string? value)
        {
            return value != null ? doc.SetString(key, value) : doc.Remove(key);
        }

        /// <summary>Stores the date (UTC; an unspecified kind counts as UTC), or removes the key for null.</summary>
        public static MutableDocument SetOrNone(this MutableDocument doc, string key, DateTime? value)
        {
            return value.HasValue ? doc.SetDate(key, _ToDateTimeOffset(value.Value)) : doc.Remove(key);
        }

        public static MutableDocument SetOrNone(this MutableDocument doc, string key, bool? value)
        {
            return value.HasValue ? doc.SetBoolean(key, value.Value) : doc.Remove(key);
        }

        public static MutableDocument SetOrNone(this MutableDocument doc, string key, long? value)
        {
            return value.HasValue ? doc.SetLong(key, value.Value) : doc.Remove(key);
        }

        /// <summary>The string under key and its lower-case form under key|nf; null removes both.</summary>
        public static MutableDocument StoreAndIndex(this MutableDocument doc, string key, string? value)
        {
            if (value == null)
            {
                return doc.Remove(key).Remove(key.GetNotExactKey());
            }
            return doc.SetString(key, value).SetString(key.GetNotExactKey(), value.ToLowerInvariant());
        }

        public static MutableDocument StoreAndIndex(this MutableDocument doc, string key, uint value)
        {
            return doc.SetLong(key, value);
        }

        /// <summary>The number under key; key|nf holds it as 20 digits, which sort as the number does.</summary>
        public static MutableDocument StoreAndIndex(this MutableDocument doc, string key, ulong value)
        {
            return doc.SetValue(key, value).SetString(key.GetNotExactKey(), value.ToString("D20", CultureInfo.InvariantCulture));
        }

        /// <summary>The position under key; key|nf holds it in seconds (by its own rate, else by the given rate), or in frames when no rate is known.</summary>
        public static MutableDocument StoreAndIndex(this MutableDocument doc, string key, Position value, Fraction? rate)
        {
            return _SetWithForm(doc, key, value, _Seconds(value, rate));
        }

        /// <summary>The range under key; key|nf holds its in point in seconds (see the Position overload).</summary>
        public static MutableDocument StoreAndIndex(this MutableDocument doc, string key, Range value, Fraction? rate)
        {
            return _SetWithForm(doc, key, value, value.inPoint != null ? _Seconds(value.inPoint, rate) : null);
        }

        /// <summary>The time code string under key; key|nf holds it with ';' as ':'.</summary>
        public static MutableDocument StoreAndIndex(this MutableDocument doc, string key, TimeCode value)
        {
            doc.SetOrNone(key, value.value);
            return value.value != null ? doc.SetString(key.GetNotExactKey(), value.value.Replace(';', ':')) : doc.Remove(key.GetNotExactKey());
        }

        /// <summary>The fraction under key; key|nf holds its value (rounded to decimalPlaces when given).</summary>
        public static MutableDocument StoreAndIndex(this MutableDocument doc, string key, LongFraction value, int? decimalPlaces = null)
        {
            return _SetWithForm(doc, key, value, _Ratio(value, decimalPlaces));
        }

        /// <summary>The size under key; key|nf holds width × height.</summary>
        public static MutableDocument StoreAndIndex(this MutableDocument doc, string key, FrameSize value)
        {
            return _SetWithForm(doc, key, value, value.width * value.height);
        }

        /// <summary>The string array under key and its lower-case forms (keywords) under key|nf.</summary>
        public static MutableDocument StoreAndIndex(this MutableDocument doc, string key, MutableArrayObject children, MutableArrayObject keywords)
        {
            return doc.SetArray(key, children).SetArray(key.GetNotExactKey(), keywords);
        }

        /// <summary>
        /// The uri under key and key|nf (as StoreAndIndex), and split in two under
        /// key.GetUriPropertyKeys() (see StoreAndIndexUriForEq); null removes them all.
        /// </summary>
        public static MutableDocument StoreAndIndexUri(this MutableDocument doc, string key, string? uri)
        {
            return _StoreUriParts(doc.StoreAndIndex(key, uri), key, uri);
        }

        /// <summary>
        /// The uri under key, and under key.GetUriPropertyKeys() its two parts: caseIdx the scheme
        /// and authority in lower case (e.g. "file://disk"), caseOrIdx the rest as given (e.g.
        /// "/Dir/A.mov"); their concatenation is the uri with a lower-case head. A uri without a
        /// scheme has an empty caseIdx. Null removes them all.
        /// </summary>
        public static MutableDocument StoreAndIndexUriForEq(this MutableDocument doc, string key, string? uri)
        {
            return _StoreUriParts(doc.SetOrNone(key, uri), key, uri);
        }

        /// <summary>The tag value under tagKey and its lower-case form under tagKey|nf.</summary>
        public static MutableDocument StoreAndIndexTag(this MutableDocument doc, string tagKey, string value)
        {
            return doc.StoreAndIndex(tagKey, value);
        }

        #endregion

        #region MutableArrayObject

        /// <summary>Adds the string to the array and its lower-case form to keywords.</summary>
        public static MutableArrayObject StoreAndIndex(this MutableArrayObject array, MutableArrayObject keywords, string? value)
        {
            keywords.AddString(value?.ToLowerInvariant());
            return array.AddString(value);
        }

        public static MutableArrayObject StoreAndIndex(this MutableArrayObject array, uint value)
        {
            return array.AddLong(value);
        }

        public static MutableArrayObject StoreAndIndex(this MutableArrayObject array, ulong value)
        {
            return array.AddValue(value);
        }

        public static MutableArrayObject StoreAndIndex(this MutableArrayObject array, Position value, Fraction? rate)
        {
            return array.AddDictionary(_ToDictionaryObject(value));
        }

        public static MutableArrayObject StoreAndIndex(this MutableArrayObject array, Range value, Fraction? rate)
        {
            return array.AddDictionary(_ToDictionaryObject(value));
        }

        public static MutableArrayObject StoreAndIndex(this MutableArrayObject array, TimeCode value)
        {
            return array.AddString(value.value);
        }

        public static MutableArrayObject StoreAndIndex(this MutableArrayObject array, LongFraction value, int? decimalPlaces)
        {
            return array.AddDictionary(_ToDictionaryObject(value));
        }

        public static MutableArrayObject StoreAndIndex(this MutableArrayObject array, FrameSize value)
        {
            return array.AddDictionary(_ToDictionaryObject(value));
        }

        #endregion

        #region string

        /// <summary>The companion key holding the not-exact (searchable) form: key + "|nf".</summary>
        public static string GetNotExactKey(this string key)
        {
            return key + NotExactSuffix;
        }

        /// <summary>
        /// The two keys holding a uri split for equality and grouping (see StoreAndIndexUriForEq):
        /// caseIdx = key + "|ci" (lower-case head), caseOrIdx = key + "|co" (rest as given).
        /// </summary>
        public static (string caseIdx, string caseOrIdx) GetUriPropertyKeys(this string key)
        {
            return (key + "|ci", key + "|co");
        }

        /// <summary>
        /// The scheme (lower case) and what follows its ':': "file://h/p" gives ("file", "//h/p").
        /// Without a scheme: (null, uri).
        /// </summary>
        public static (string? scheme, string? rest) SplitUriToScheme(this string? uri)
        {
            if (uri == null)
            {
                return (null, null);
            }
            var colon = uri.IndexOf(':');
            if (colon < 1 || !char.IsAsciiLetter(uri[0]) || !uri[..colon].All(x => char.IsAsciiLetterOrDigit(x) || x is '+' or '-' or '.'))
            {
                return (null, uri);
            }
            return (uri[..colon].ToLowerInvariant(), uri[(colon + 1)..]);
        }

        /// <summary>
        /// The uri as stored under GetUriPropertyKeys(): (scheme ":" ["//" authority] in lower case,
        /// the rest as given); ("", uri) when it has no scheme.
        /// </summary>
        internal static (string head, string tail) SplitUriForIndex(string uri)
        {
            var (scheme, rest) = uri.SplitUriToScheme();
            if (scheme == null)
            {
                return (string.Empty, uri);
            }
            var end = 0;
            if (rest!.StartsWith("//", StringComparison.Ordinal))
            {
                end = rest.IndexOfAny(['/', '?', '#'], 2);
                if (end < 0)
                {
                    end = rest.Length;
                }
            }
            return ((scheme + ":" + rest[..end]).ToLowerInvariant(), rest[end..]);
        }

        #endregion

        #region helpers

        private static MutableDocument _StoreUriParts(MutableDocument doc, string key, string? uri)
        {
            var (caseIdx, caseOrIdx) = key.GetUriPropertyKeys();
            if (uri == null)
            {
                return doc.Remove(caseIdx).Remove(caseOrIdx);
            }
            var (head, tail) = SplitUriForIndex(uri);
            return doc.SetString(caseIdx, head).SetString(caseOrIdx, tail);
        }

        private static MutableDocument _SetWithForm(MutableDocument doc, string key, object value, object? form)
        {
            doc.SetDictionary(key, _ToDictionaryObject(value));
            return form != null ? doc.SetValue(key.GetNotExactKey(), form) : doc.Remove(key.GetNotExactKey());
        }

        private static object _Seconds(Position value, Fraction? rate)
        {
            var r = value.rate ?? rate;
            if (r == null || r.numerator == 0 || r.denominator == 0)
            {
                return value.pos;
            }
            return (double)value.pos * r.denominator / r.numerator;
        }

        private static double? _Ratio(Fraction value, int? decimalPlaces)
        {
            if (value.denominator == 0)
            {
                return null;
            }
            var ratio = (double)value.numerator / value.denominator;
            return decimalPlaces.HasValue ? Math.Round(ratio, decimalPlaces.Value) : ratio;
        }

        private static DateTimeOffset _ToDateTimeOffset(DateTime value)
        {
            return value.Kind == DateTimeKind.Unspecified ? new DateTimeOffset(value, TimeSpan.Zero) : new DateTimeOffset(value.ToUniversalTime());
        }

        /// <summary>A model as the dictionary of its JSON (the models' own property names).</summary>
        private static MutableDictionaryObject _ToDictionaryObject(object value)
        {
            return new MutableDictionaryObject((Dictionary<string, object?>)_FromJson(JsonSerializer.SerializeToElement(value, value.GetType()))!);
        }

        private static object? _FromJson(JsonElement e)
        {
            return e.ValueKind switch
            {
                JsonValueKind.Object => e.EnumerateObject().ToDictionary(x => x.Name, x => _FromJson(x.Value)),
                JsonValueKind.Array => e.EnumerateArray().Select(_FromJson).ToList(),
                JsonValueKind.String => e.GetString(),
                JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null,
            };
        }

        #endregion
    }
}
