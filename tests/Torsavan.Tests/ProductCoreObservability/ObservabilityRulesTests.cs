/*
 * Checks two pure rules: how a transaction's sample rate is chosen from its name, and how email
 * addresses are masked in text.
 */
using Torsavan.Product.Core.Observability;
using Xunit;

namespace Torsavan.Tests.ProductCoreObservability;

public class ObservabilityRulesTests
{
    /// <summary>
    /// "continued-trace" is raised to 1.0 from a positive rate but stays 0.0 at zero and null at
    /// null. Other names such as "layout" keep the given rate.
    /// </summary>
    [Theory]
    [InlineData("continued-trace", 0.1, 1.0)]
    [InlineData("layout", 0.1, 0.1)]
    [InlineData("continued-trace", 0.0, 0.0)]
    [InlineData("continued-trace", null, null)]
    public void SampleRateResolvesPerTransactionName(string name, double? rate, double? expected)
    {
        Assert.Equal(expected, ObservabilitySampling.ResolveTransactionSampleRate(name, rate));
    }

    /// <summary>
    /// Every address in the text becomes "[email]". A spaced "@" and a domain without a dot are
    /// left as they are.
    /// </summary>
    [Theory]
    [InlineData("mail ann.lee+x@mail.example.co.uk now", "mail [email] now")]
    [InlineData("a@b.io and c@d.org", "[email] and [email]")]
    [InlineData("user @ host, x@y", "user @ host, x@y")]
    public void RedactEmailsReplacesEveryAddress(string text, string expected)
    {
        Assert.Equal(expected, ObservabilityScrubber.RedactEmails(text));
    }
}
