/*
 * Holds one read-write flag: whether to prompt about updates at login.
 */
namespace CharitySync.Services;

public interface IAppUpdatePreferences
{
    bool PromptOnLogin { get; set; }
}
