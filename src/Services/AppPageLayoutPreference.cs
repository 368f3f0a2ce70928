/*
 * Page layout choice: Modern, the zero default, or Classic.
 */
namespace CharitySync.Services;

public enum AppPageLayoutPreference
{
    Modern = 0,
    Classic = 1,
}
