using Windows.Security.Credentials.UI;

namespace ZalnoNo.Windows;

/// Windows Hello checks; anything that fails (no hardware, mid-session error) gives false.
public static class VaultHello
{
    public static async Task<bool> IsAvailableAsync()
    {
        try
        {
            // Any status but Available, such as disabled by policy, means unavailable.
            return await UserConsentVerifier.CheckAvailabilityAsync()
                == UserConsentVerifierAvailability.Available;
        }
        catch { return false; }
    }

    /// True when the owner passes Windows Hello.
    public static async Task<bool> VerifyAsync(string message)
    {
        try
        {
            // Cancellation or any result other than Verified counts as failure.
            return await UserConsentVerifier.RequestVerificationAsync(message)
                == UserConsentVerificationResult.Verified;
        }
        catch { return false; }
    }
}
