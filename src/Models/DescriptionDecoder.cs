using System.Text;
using System.Text.Json;

namespace ConsoleMenu.Models;

/// <summary>
/// Reads the description of a console menu item. Items authored in the standard format hold metadata about
/// themselves as base64-encoded JSON, which is not readable at a glance. Anything that is not that format
/// yields null.
/// </summary>
public static class DescriptionDecoder
{
    /// <summary>
    /// Returns the decoded form of <paramref name="description"/> when it is a menu item description,
    /// otherwise null.
    /// </summary>
    public static DecodedDescription? TryDecode(string? description)
    {
        // Null, empty and whitespace-only input all yield null rather than throwing.
        if (string.IsNullOrWhiteSpace(description))
        {
            return null;
        }

        // Leading and trailing whitespace is dropped so a description pasted with a trailing
        // newline still decodes.
        var trimmed = description.Trim();

        // Base64 is not a meaningful check on its own - any long single word of letters decodes to
        // something. The decoded payload has to look like a JSON object to be accepted.
        if (trimmed.Length < 8 || trimmed.Length % 4 != 0 || !IsBase64Alphabet(trimmed))
        {
            return null;
        }

        // Under eight characters decodes to at most six bytes, too short for a useful object, and
        // base64 text must come in groups of four.
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(trimmed);
        }
        catch (FormatException)
        {
            return null;
        }

        string json;
        try
        {
            // Invalid UTF-8 throws here instead of being replaced with U+FFFD, so binary that
            // happens to be valid base64 is rejected.
            json = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (ArgumentException)
        {
            return null;
        }

        // A cheap check before parsing: a payload that is a JSON array, string or number is
        // rejected without building a document.
        if (!json.TrimStart().StartsWith('{'))
        {
            return null;
        }

        try
        {
            // The document owns pooled buffers, so every read of root, including the prettified
            // copy, must finish before disposal at the end of this block.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // Kept even after the brace check, because the parser is the final judge of the root's
            // kind.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            return new DecodedDescription
            {
                MenuType = TryGetMenuType(root, "MenuType"),
                ToolId = TryGetString(root, "ToolId"),
                ToolMetadata = TryGetString(root, "ToolMetadata"),
                RawJson = json,
                PrettyJson = Prettify(document),
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static bool IsBase64Alphabet(string value)
    {
        // Once '=' has been seen, any later non-padding character fails; for example "QQ==QQ==" is
        // rejected although its length is a multiple of four.
        var sawPadding = false;

        foreach (var c in value)
        {
            // Padding is only valid at the end and may not resume afterwards.
            if (c == '=')
            {
                sawPadding = true;
                continue;
            }

            if (sawPadding)
            {
                return false;
            }

            // Only the standard alphabet is accepted; the URL-safe '-' and '_' fail here.
            var isLetterOrDigit = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9');

            if (!isLetterOrDigit && c != '+' && c != '/')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Falls back to the compact source text so a serialisation failure never discards an otherwise
    /// decoded description.
    /// </summary>
    private static string Prettify(JsonDocument document)
    {
        try
        {
            return JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions
            {
                WriteIndented = true,
            });
        }
        catch (Exception)
        {
            return document.RootElement.GetRawText();
        }
    }

    /// <summary>
    /// A missing property or one of a different kind, such as a number, gives an empty string,
    /// never null.
    /// </summary>
    private static string TryGetString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }

        return value.GetString() ?? string.Empty;
    }

    /// <summary>
    /// A number outside Int32, or one with a fraction such as 2.5, gives null. The cast does not
    /// check that the value is a defined member of the enum.
    /// </summary>
    private static Recast.Core.ConsoleExtension.Menu.MenuType? TryGetMenuType(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        if (!value.TryGetInt32(out var numeric))
        {
            return null;
        }

        return (Recast.Core.ConsoleExtension.Menu.MenuType)numeric;
    }
}
