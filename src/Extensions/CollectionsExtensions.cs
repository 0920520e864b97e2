/*
 * Lookup and test helpers for dictionaries of lists or arrays, and for string collections.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Extensions;

internal static class CollectionsExtensions
{
    public static IReadOnlyCollection<TValue> GetValuesOrEmpty<TKey, TValue>(this Dictionary<TKey, List<TValue>> dictionary, TKey key)
    {
        // Returns the stored list itself rather than a copy. A missing key gives a shared empty
        // array instead of null.
        return dictionary.TryGetValue(key, out var list)
            ? list
            : Array.Empty<TValue>();
    }
    
    public static IReadOnlyCollection<TValue> GetValuesOrEmpty<TKey, TValue>(this Dictionary<TKey, TValue[]> dictionary, TKey key)
    {
        return dictionary.TryGetValue(key, out var list)
            ? list
            : Array.Empty<TValue>();
    }

    public static bool ContainsIgnoringCase(this IEnumerable<string> collection, string value)
    {
        // Uses an ordinal, case-insensitive match and stops at the first hit. Equals is called on
        // each element, so elements must not be null.
        return collection.Any(element => element.Equals(value, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsNullOrEmpty<TValue>(this IReadOnlyCollection<TValue>? collection)
    {
        // Null and zero-count collections count the same.
        return collection == null || collection.Count == 0;
    }
}
