/*
 * Lets a KeyValuePair be deconstructed into key and value, as in foreach (var (key, value) in
 * map).
 */
using System.Collections.Generic;

namespace JetBrains.Collections
{
  public static class KeyValuePairEx
  {
    public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
    {
      key = pair.Key;
      value = pair.Value;
    }
  }
}
