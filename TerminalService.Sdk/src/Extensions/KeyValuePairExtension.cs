/*
 * Appends a pair to the list only when both key and value are non-null; otherwise it does nothing.
 * Duplicate keys are still appended.
 */
using System.Collections.Generic;

namespace TerminalService.Sdk.Extensions;

public static class KeyValuePairExtension
{
    public static void TryAdd<TKey, TValue>(this List<KeyValuePair<TKey, TValue>> keyValuePairs, TKey key, TValue value)
    {
        if (key is null)
            return;
        
        if (value is null)
            return;

        keyValuePairs.Add(new KeyValuePair<TKey, TValue>(key, value));
    }
}
