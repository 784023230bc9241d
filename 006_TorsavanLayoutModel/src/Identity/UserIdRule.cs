/*
 * Checks user-supplied id text and returns the first failure in the order null, empty,
 * whitespace-only, or null when the text passes.
 */
namespace Torsavan.Layout.Model.Identity;

internal static class UserIdRule
{
    public static ModelRejection? Check(string? value)
    {
        if (value == null)
            return ModelRejection.NullValue;

        if (value.Length == 0)
            return ModelRejection.EmptyId;

        if (string.IsNullOrWhiteSpace(value))
            return ModelRejection.WhitespaceOnlyId;

        return null;
    }
}
