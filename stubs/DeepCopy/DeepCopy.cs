// Stand-in for the Baksteen.Extensions.DeepCopy package (not served by the registry here):
// DeepCopy<T>(this T), a real deep copy of an object graph by reflection, keeping shared references and cycles.
using System.Reflection;

namespace Baksteen.Extensions.DeepCopy;

public static class ObjectExtensions
{
    private static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance)!;

    public static T? DeepCopy<T>(this T? original) => (T?)Copy(original, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));

    private static object? Copy(object? original, Dictionary<object, object> visited)
    {
        if (original is null) return null;
        var type = original.GetType();
        if (IsImmutable(type)) return original;
        if (visited.TryGetValue(original, out var done)) return done;
        if (typeof(Delegate).IsAssignableFrom(type)) return null;

        var clone = CloneMethod.Invoke(original, null)!;
        visited[original] = clone;
        if (type.IsArray)
        {
            if (!IsImmutable(type.GetElementType()!))
            {
                var array = (Array)clone;
                foreach (var index in Indices(array))
                {
                    array.SetValue(Copy(array.GetValue(index), visited), index);
                }
            }
            return clone;
        }

        for (var t = type; t != null; t = t.BaseType)
        {
            foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (IsImmutable(field.FieldType)) continue;
                field.SetValue(clone, Copy(field.GetValue(original), visited));
            }
        }
        return clone;
    }

    private static bool IsImmutable(Type type) =>
        type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsPointer || (type.IsValueType && IsPlainStruct(type));

    private static bool IsPlainStruct(Type type) =>
        type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => f.FieldType.IsPrimitive || f.FieldType.IsEnum);

    private static IEnumerable<int[]> Indices(Array array)
    {
        if (array.Length == 0) yield break;
        var index = new int[array.Rank];
        for (var d = 0; d < array.Rank; d++) index[d] = array.GetLowerBound(d);
        while (true)
        {
            yield return (int[])index.Clone();
            var d = array.Rank - 1;
            while (d >= 0 && ++index[d] > array.GetUpperBound(d)) { index[d] = array.GetLowerBound(d); d--; }
            if (d < 0) yield break;
        }
    }
}
