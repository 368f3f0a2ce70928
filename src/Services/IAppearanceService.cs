/*
 * Holds appearance settings and offers initialize, save and reset operations.
 */
namespace CharitySync.Services;

public interface IAppearanceService
{
    AppearanceSettings Settings { get; }
    void Initialize();
    void Save(AppearanceSettings settings);
    void Reset();
}
