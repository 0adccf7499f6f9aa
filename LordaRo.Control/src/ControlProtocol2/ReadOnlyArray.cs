using System.Collections.ObjectModel;

namespace ControlProtocol2;

/// <summary>
/// A read-only list over the array it is given; the wire-name tables are built from it.
/// </summary>
internal sealed class ReadOnlyArray<T> : ReadOnlyCollection<T>
{
    internal ReadOnlyArray(T[] items) : base(items)
    {
    }
}
