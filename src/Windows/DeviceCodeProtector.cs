namespace ZalnoNo.Windows;

/// <summary>The codes that lock a share link or a computer: 4 or 8 digits.</summary>
public static class DeviceCodeProtector
{
    public static bool IsValid(string? code) =>
        code is { Length: 4 or 8 } && code.All(char.IsAsciiDigit);
}
