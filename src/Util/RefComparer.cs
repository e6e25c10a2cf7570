using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace LethalReplay.Util;

/// <summary>
/// Identity equality for a reference type, whatever equality it defines over itself.
/// </summary>
internal sealed class RefComparer<T> : IEqualityComparer<T> where T : class
{
    public static readonly RefComparer<T> Instance = new();

    public bool Equals(T x, T y) => ReferenceEquals(x, y);
    /// <summary>
    /// Ignores any GetHashCode override, so hashing agrees with ReferenceEquals.
    /// </summary>
    public int GetHashCode(T obj) => RuntimeHelpers.GetHashCode(obj);
}
