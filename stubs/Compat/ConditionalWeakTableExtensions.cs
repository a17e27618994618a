// Stand-in for ConditionalWeakTable.TryAdd, which net48 lacks.
namespace System.Runtime.CompilerServices;

/// <summary>
/// Adds only keys that are absent, and the lock guards only against other TryAdd calls.
/// </summary>
public static class ConditionalWeakTableTryAdd
{
    extension<TKey, TValue>(ConditionalWeakTable<TKey, TValue> table) where TKey : class where TValue : class
    {
        public bool TryAdd(TKey key, TValue value)
        {
            lock (table)
            {
                if (table.TryGetValue(key, out _)) return false;
                table.Add(key, value);
                return true;
            }
        }
    }
}
