using System.Collections.Generic;

namespace WelvaLin
{
    /// <summary>
    /// A dictionary that keeps its keys in insertion order, also after Remove; the order of the
    /// keys fixes the order of the members in blobs and JSON.
    /// </summary>
    class IndexDictionary<TKey, TValue> : OrderedDictionary<TKey, TValue>
    {
    }
}
