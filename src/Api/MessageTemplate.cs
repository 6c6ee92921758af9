/*
 * Turns a template string into an ordered list of literal text and placeholder parts once, then
 * renders that list with a user name, gateway and address. TryParse checks the whole text and
 * returns either a template or a reason, and Of throws that reason instead. Format walks the parts
 * in order. It passes user and address through Clean, which strips invisible or unassigned
 * characters, caps the length with an ellipsis and falls back to a default word.
 */
using System.Globalization;
using System.Text;

namespace Ixrivex.AuthProxy.Api;

/// <summary>
/// The login message template: plain text with three placeholders.
/// </summary>
public sealed class MessageTemplate
{
    /// <summary>
    /// Checked against the raw text, before doubled braces collapse to one.
    /// </summary>
    public const int MaxTemplateLength = 500;
    /// <summary>
    /// This limit and the address limit apply in Clean, counted in UTF-16 units with the ellipsis
    /// included.
    /// </summary>
    public const int MaxUserLength = 128;
    public const int MaxAddressLength = 64;

    private enum Kind { Text, User, Gateway, Address }

    /// <summary>
    /// Text is read only for Kind.Text parts; placeholder parts carry an empty string.
    /// </summary>
    private readonly record struct Part(Kind Kind, string Text);

    private readonly Part[] _parts;

    private MessageTemplate(Part[] parts) => _parts = parts;

    /// <summary>
    /// Parse a template. False and a reason when the text cannot be
    /// used.
    /// </summary>
    public static bool TryParse(string? text, out MessageTemplate? template, out string? error)
    {
        template = null;
        error = null;

        // Templates made only of whitespace are rejected as well.
        if (string.IsNullOrWhiteSpace(text))
        {
            error = "must not be empty";
            return false;
        }

        if (text.Length > MaxTemplateLength)
        {
            error = $"must not be longer than {MaxTemplateLength} characters";
            return false;
        }

        var parts = new List<Part>();
        var buffer = new StringBuilder();

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];

            // Line breaks are allowed, but a tab or any other control character is not.
            if (char.IsControl(c) && c != '\n' && c != '\r')
            {
                error = "must not contain control characters";
                return false;
            }

            // A doubled brace is an escape: it emits one brace and skips the second, so "{{user}}"
            // renders literally as "{user}".
            if (c is '{' or '}' && i + 1 < text.Length && text[i + 1] == c)
            {
                buffer.Append(c);
                i++;
                continue;
            }

            // Reached only for a lone closing brace, since pairs were consumed above; positions in
            // messages are 1-based.
            if (c == '}')
            {
                error = $"has a closing brace without an opening one at position {i + 1}; write }}}} for a brace";
                return false;
            }

            if (c != '{')
            {
                buffer.Append(c);
                continue;
            }

            // The name runs to the next closing brace, whatever lies between, so "{us{er}" yields
            // the unknown name "us{er". A brace with no closing brace also counts as unknown.
            var end = text.IndexOf('}', i + 1);
            var token = end < 0
                ? null
                : text[(i + 1)..end] switch
                  {
                      "user" or "0" => (Kind?)Kind.User,
                      "gateway" => Kind.Gateway,
                      "address" => Kind.Address,
                      _ => (Kind?)null
                  };

            if (token is null)
            {
                error = $"has an unknown placeholder at position {i + 1}; known are {{user}}, {{gateway}} and {{address}}, and {{{{ for a brace";
                return false;
            }

            // Flushing the buffer only here keeps runs of literal characters merged into one Text
            // part.
            if (buffer.Length > 0)
            {
                parts.Add(new Part(Kind.Text, buffer.ToString()));
                buffer.Clear();
            }

            parts.Add(new Part(token.Value, string.Empty));
            // Jumping to the closing brace lets the loop's increment resume just after it.
            i = end;
        }

        if (buffer.Length > 0)
            parts.Add(new Part(Kind.Text, buffer.ToString()));

        template = new MessageTemplate(parts.ToArray());
        return true;
    }

    /// <summary>Parse a template that is known to be valid.</summary>
    public static MessageTemplate Of(string text) =>
        TryParse(text, out var template, out var error)
            ? template!
            : throw new ArgumentException(error, nameof(text));

    /// <summary>
    /// Fill the placeholders in. User and address are cleaned up on
    /// the way - control, format, separator, surrogate, private-use and
    /// unassigned characters are removed and an overlong value is cut
    /// short - while the gateway is taken as given. Empty inputs get
    /// the word "unknown" instead.
    /// </summary>
    public string Format(string user, string gateway, string address)
    {
        // Address is not checked here; Clean turns a null address into the fallback word.
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(gateway);

        var output = new StringBuilder();

        foreach (var part in _parts)
        {
            output.Append(part.Kind switch
            {
                Kind.User => Clean(user, MaxUserLength, "unknown"),
                Kind.Gateway => gateway,
                Kind.Address => Clean(address, MaxAddressLength, "unknown"),
                _ => part.Text
            });
        }

        return output.ToString();
    }

    internal static string Clean(string? value, int maxLength, string whenEmpty)
    {
        if (string.IsNullOrEmpty(value))
            return whenEmpty;

        var output = new StringBuilder(Math.Min(value.Length, maxLength));

        foreach (var c in value)
        {
            var category = char.GetUnicodeCategory(c);

            // Surrogate halves are dropped one by one, so characters outside the Basic
            // Multilingual Plane, such as most emoji, vanish entirely.
            if (category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
                or UnicodeCategory.Control or UnicodeCategory.Format
                or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse
                or UnicodeCategory.OtherNotAssigned)
                continue;

            // Cutting happens only when another kept character arrives after the buffer is full:
            // with maxLength 3, "abcd" becomes "ab…" while "abc" stays whole.
            if (output.Length == maxLength)
            {
                output.Length = maxLength - 1;
                output.Append('…');
                break;
            }

            output.Append(c);
        }

        // Trimming comes after cutting, so the result can be shorter than maxLength. A value made
        // only of removed characters or spaces falls back to whenEmpty.
        var clean = output.ToString().Trim();
        return clean.Length == 0 ? whenEmpty : clean;
    }
}
