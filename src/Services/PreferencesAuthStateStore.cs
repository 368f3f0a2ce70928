/*
 * Persists sign-in state in MAUI Preferences under three fixed keys: an authenticated flag, the
 * member id and the remember-me choice. The values stay on the device until Clear removes all
 * three.
 */
using Microsoft.Maui.Storage;

namespace CharitySync.Services;

public sealed class PreferencesAuthStateStore : IAuthStateStore
{
    private const string AuthStateKey = "AuthState";
    private const string MemberIdKey = "AuthMemberId";
    private const string RememberKey = "AuthRememberMe";

    public bool IsAuthenticated
    {
        get => Preferences.Default.Get(AuthStateKey, defaultValue: false);
        set => Preferences.Default.Set(AuthStateKey, value);
    }

    public bool RememberMe
    {
        get => Preferences.Default.Get(RememberKey, defaultValue: false);
        set => Preferences.Default.Set(RememberKey, value);
    }

    public string? MemberId
    {
        get
        {
            var memberId = Preferences.Default.Get(MemberIdKey, string.Empty);
            // A missing key and a blank stored value both read as null.
            return string.IsNullOrWhiteSpace(memberId) ? null : memberId;
        }
        set
        {
            // Blank input removes the key rather than storing it, matching the getter's null.
            if (string.IsNullOrWhiteSpace(value))
            {
                Preferences.Default.Remove(MemberIdKey);
                return;
            }

            Preferences.Default.Set(MemberIdKey, value);
        }
    }

    public void Clear()
    {
        Preferences.Default.Remove(AuthStateKey);
        Preferences.Default.Remove(MemberIdKey);
        Preferences.Default.Remove(RememberKey);
    }
}
