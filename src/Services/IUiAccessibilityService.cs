/*
 * Applies accessibility settings to a .NET MAUI page.
 */
using Microsoft.Maui.Controls;

namespace CharitySync.Services;

public interface IUiAccessibilityService
{
    void Apply(Page page);
}
