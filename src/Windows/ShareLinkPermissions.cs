using System.Text.Json;

namespace ZalnoNo.Windows;

/// <summary>
/// What the person holding a share link is allowed to do.
/// </summary>
public sealed record ShareLinkPermissions(bool Control, bool DropIn, bool Chat, bool Files)
{
    /// <summary>
    /// Control, drop-in and chat on; file transfer off.
    /// </summary>
    public static ShareLinkPermissions Default { get; } = new(Control: true, DropIn: true, Chat: true, Files: false);

    /// <summary>Reads the permissions an answer or browser share carried.</summary>
    public static ShareLinkPermissions From(JsonElement parent, string property = "permissions")
    {
        // Only a JSON true counts. "true", 1 and null are all false.
        static bool Flag(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

        // A missing or non-object permissions value grants nothing, not Default.
        if (!parent.TryGetProperty(property, out var element) || element.ValueKind != JsonValueKind.Object)
        {
            return new(false, false, false, false);
        }

        return new(Flag(element, "control"), Flag(element, "dropIn"), Flag(element, "chat"), Flag(element, "files"));
    }

    /// <summary>The four booleans a 'Permissions' message carries.</summary>
    public object ToPayload()
    {
        // Same camelCase names From reads, so a payload read back through From gives the same four
        // flags.
        return new { control = Control, dropIn = DropIn, chat = Chat, files = Files };
    }

    /// <summary>Granted permissions as words.</summary>
    public List<string> ToList()
    {
        var list = new List<string>();
        if (Control)
        {
            list.Add("control");
        }
        if (DropIn)
        {
            list.Add("dropIn");
        }
        if (Chat)
        {
            list.Add("chat");
        }
        if (Files)
        {
            list.Add("files");
        }
        return list;
    }

    /// <summary>'control it with your keyboard and chat' — for the guest.</summary>
    public string DescribeForGuest()
    {
        var parts = new List<string>();
        if (Control)
        {
            parts.Add("control it with your keyboard");
        }
        if (DropIn)
        {
            parts.Add("drop in to listen");
        }
        if (Chat)
        {
            parts.Add("chat");
        }
        if (Files)
        {
            parts.Add("send files");
        }
        // Called out in words, because an empty list would read as an unfinished sentence.
        return parts.Count == 0 ? "nothing yet (the owner turned everything off)" : JoinWords(parts);
    }

    /// <summary>'control, drop in and chat' — for the owner.</summary>
    public string DescribeForOwner()
    {
        var parts = new List<string>();
        if (Control)
        {
            parts.Add("control");
        }
        if (DropIn)
        {
            parts.Add("drop in");
        }
        if (Chat)
        {
            parts.Add("chat");
        }
        if (Files)
        {
            parts.Add("file transfer");
        }
        return parts.Count == 0 ? "nothing" : JoinWords(parts);
    }

    public static string Capitalize(string text)
    {
        // Only the first character changes, using invariant casing. An empty string comes back as
        // is.
        return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
    }

    public static string JoinWords(IReadOnlyList<string> parts)
    {
        // No comma before "and": three parts give "control, drop in and chat", two give "control
        // and chat".
        return parts.Count switch
        {
            0 => "",
            1 => parts[0],
            _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1]
        };
    }
}
