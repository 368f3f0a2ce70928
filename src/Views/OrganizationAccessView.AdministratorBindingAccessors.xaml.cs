/*
 * Nested static helpers return an administrator's summary paired with a flag that says whether an
 * administrator was given, or return the administrator object itself.
 */
namespace CharitySync.Views;

using CharitySync.Services;
using CharitySync.ViewModels;

public partial class OrganizationAccessView : ContentPage
{
    private sealed class AdministratorBindingAccessors
    {
        private static (string Summary, bool HasValue) GetSummary(OrganizationLifecycleAdministrator administrator) {
            OrganizationLifecycleAdministrator organizationLifecycleAdministrator = administrator;
            if (organizationLifecycleAdministrator != null) {
                return (organizationLifecycleAdministrator.Summary, true);
            }
            // A null administrator yields the default tuple: a null summary with HasValue false.
            return default;
        }

        private static object GetSelf(OrganizationLifecycleAdministrator administrator) {
            return administrator;
        }
    }
}
