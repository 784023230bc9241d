using System.Collections.Generic;
using System.Linq;
using Sentry;

namespace Torsavan.Product.Core.Observability;

/// <summary>
/// Redacts email addresses from the values Sentry ships and strips user data down to the id.
/// Wired as the Sentry client's BeforeSend / BeforeBreadcrumb / BeforeSendTransaction callbacks.
/// </summary>
public static class SentryEventScrubber
{
    /// <summary>
    /// User data is stripped to the id only; email addresses are redacted from the message,
    /// the exception values and string extras.
    /// </summary>
    public static SentryEvent BeforeSend(SentryEvent sentryEvent, SentryHint? hint)
    {
        // Every user field but the id is dropped, so IP, email and username never leave the
        // process.
        if (sentryEvent.User is { } user)
        {
            sentryEvent.User = StripUserToIdOnly(user);
        }

        if (sentryEvent.Message is { } message)
        {
            if (!string.IsNullOrEmpty(message.Message))
            {
                message.Message = ObservabilityScrubber.RedactEmails(message.Message);
            }

            if (!string.IsNullOrEmpty(message.Formatted))
            {
                message.Formatted = ObservabilityScrubber.RedactEmails(message.Formatted);
            }
        }

        if (sentryEvent.SentryExceptions is { } exceptions)
        {
            foreach (var exception in exceptions)
            {
                if (!string.IsNullOrEmpty(exception.Value))
                {
                    exception.Value = ObservabilityScrubber.RedactEmails(exception.Value);
                }
            }
        }

        // Keys are copied to a list first because SetExtra writes into the dictionary being
        // enumerated.
        foreach (var key in sentryEvent.Extra.Keys.ToList())
        {
            if (sentryEvent.Extra[key] is string value)
            {
                // Non-string extras are left as they are and are not scanned for emails.
                sentryEvent.SetExtra(key, ObservabilityScrubber.RedactEmails(value));
            }
        }

        return sentryEvent;
    }

    public static Breadcrumb BeforeBreadcrumb(Breadcrumb breadcrumb, SentryHint? hint)
    {
        // A breadcrumb is rebuilt instead of edited in place; null message and type become empty
        // strings in the copy.
        var message = breadcrumb.Message is null ? null : ObservabilityScrubber.RedactEmails(breadcrumb.Message);

        Dictionary<string, string>? data = null;
        if (breadcrumb.Data is { Count: > 0 })
        {
            data = new Dictionary<string, string>(breadcrumb.Data.Count);
            foreach (var (key, value) in breadcrumb.Data)
            {
                // Null data values become empty strings so the rebuilt dictionary holds no nulls.
                data[key] = value is null ? string.Empty : ObservabilityScrubber.RedactEmails(value);
            }
        }

        return new Breadcrumb(
            message ?? string.Empty,
            breadcrumb.Type ?? string.Empty,
            data,
            breadcrumb.Category,
            breadcrumb.Level);
    }

    // Strips a transaction's user to the same id-only shape BeforeSend uses for events, and
    // redacts email addresses from string data, tag values and span descriptions.
    public static SentryTransaction BeforeSendTransaction(SentryTransaction transaction, SentryHint? hint)
    {
        if (transaction.User is { } user)
        {
            transaction.User = StripUserToIdOnly(user);
        }

        // Keys are copied to lists before writing for the same reason as event extras.
        foreach (var key in transaction.Data.Keys.ToList())
        {
            if (transaction.Data[key] is string value)
            {
                transaction.SetData(key, ObservabilityScrubber.RedactEmails(value));
            }
        }

        foreach (var key in transaction.Tags.Keys.ToList())
        {
            var value = transaction.Tags[key];
            if (!string.IsNullOrEmpty(value))
            {
                transaction.SetTag(key, ObservabilityScrubber.RedactEmails(value));
            }
        }

        // Only the description of each span is scrubbed.
        foreach (var span in transaction.Spans)
        {
            if (!string.IsNullOrEmpty(span.Description))
            {
                span.Description = ObservabilityScrubber.RedactEmails(span.Description);
            }
        }

        return transaction;
    }

    /// <summary>
    /// An empty id yields an empty user rather than one whose Id is an empty string.
    /// </summary>
    private static SentryUser StripUserToIdOnly(SentryUser user)
    {
        if (string.IsNullOrEmpty(user.Id))
        {
            return new SentryUser();
        }

        return new SentryUser { Id = user.Id };
    }
}
