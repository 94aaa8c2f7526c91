// Stand-in for PowerPoint's object model: conversions COM's IDispatch makes for late-bound callers
// (a double set on a float property, a bool or an enum set on a tri-state, an int set on an enum).
using System.Globalization;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.PowerPoint.InMemory;

internal static class Variant
{
    public static float Float(object value) => Convert.ToSingle(value, CultureInfo.InvariantCulture);

    public static int Int(object value) => value is bool b ? (b ? -1 : 0) : Convert.ToInt32(value, CultureInfo.InvariantCulture);

    /// <summary>Tri-states are stored as PowerPoint returns them: -1 (msoTrue) or 0 (msoFalse).</summary>
    public static int Tri(object value) => Int(value) != 0 ? -1 : 0;

    public static COMException Fail(string message) => new COMException(message, unchecked((int)0x80048240));
}

/// <summary>A PowerPoint collection: 1-based <c>c[i]</c> and <c>c.Item(i)</c>, by name where items have one, and enumerable.</summary>
public abstract class ComCollection<T> : System.Collections.IEnumerable where T : class
{
    protected abstract IList<T> Items { get; }

    public int Count => Items.Count;

    [System.Runtime.CompilerServices.IndexerName("_Default")]
    public T this[object index] => Item(index);

    public T Item(object index)
    {
        if (index is string name)
        {
            return Items.FirstOrDefault(item => string.Equals(NameOf(item), name, StringComparison.OrdinalIgnoreCase))
                ?? throw Variant.Fail("The item with the specified name wasn't found: " + name);
        }
        int position = Variant.Int(index);
        if (position < 1 || position > Items.Count)
        {
            throw Variant.Fail("Index out of bounds: " + position);
        }
        return Items[position - 1];
    }

    protected virtual string NameOf(T item) => null;

    public System.Collections.IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
}
