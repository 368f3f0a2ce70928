namespace CharitySync.Services;

/// <summary>
/// Gets the active authenticated user from the supported platform preference store.
/// </summary>
public sealed class PreferencesCurrentMemberContext : ICurrentMemberContext
{
    private const string MemberIdKey = "AuthMemberId";

    /// <inheritdoc />
    public string? MemberId
    {
        get
        {
            // Missing, empty or whitespace-only values all count as no signed-in member.
            var value = Microsoft.Maui.Storage.Preferences.Default.Get<string?>(MemberIdKey, string.Empty);
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }
}
