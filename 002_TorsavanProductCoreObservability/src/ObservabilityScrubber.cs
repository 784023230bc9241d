using System.Text.RegularExpressions;

namespace Torsavan.Product.Core.Observability;

/// <summary>Removes personal data from text before it leaves the process.</summary>
public static partial class ObservabilityScrubber
{
    /// <summary>What every e-mail address becomes, so texts differing only in addresses read the same.</summary>
    internal const string EmailPlaceholder = "[email]";

    /// <summary>Replaces every e-mail address in <paramref name="text"/> with <see cref="EmailPlaceholder"/>.</summary>
    public static string RedactEmails(string text) => EmailPattern().Replace(text, EmailPlaceholder);

    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}")]
    private static partial Regex EmailPattern();
}
