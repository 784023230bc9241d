namespace Torsavan.Layout.Model.Identity;

/// <summary>The ordinal order and equality of one identity type, in one comparer (sorting and keyed maps).</summary>
public interface IOrdinalComparer<T> : IComparer<T>, IEqualityComparer<T>
{
}
