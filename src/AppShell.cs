using System.Collections.Generic;
using CharitySync.Data.Entities;

namespace CharitySync;

public partial class AppShell : Shell
{
    /// <summary>
    /// An empty string is the default, so bindings always get text and never null. There is no
    /// callback, so changing the title only updates bound views.
    /// </summary>
    public static readonly BindableProperty CurrentPageTitleProperty = BindableProperty.Create(nameof(CurrentPageTitle), typeof(string), typeof(AppShell), string.Empty, BindingMode.OneWay);

        // Using a DependencyProperty as the backing store for IsLogged.  This enables animation, styling, binding, etc...
        public static readonly BindableProperty IsLoggedProperty = BindableProperty.Create(nameof(IsLogged), typeof(bool), typeof(AppShell), false, BindingMode.OneWay, propertyChanged: IsLogged_PropertyChanged);

        

        #region Access Properties

        /// <summary>
        /// Unlike the group flags, this one has a change callback. Setting it to the value it
        /// already holds does nothing, so any side effect in the callback runs only on a real
        /// change.
        /// </summary>
        public static readonly BindableProperty HasLandingAccessProperty = BindableProperty.Create(nameof(HasLandingAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay, propertyChanged: HasLandingAccess_PropertyChanged);

        /// <summary>
        /// The grouped HasAny flags have no change callback and are not computed here from the
        /// single flags below. They only change when something sets them, and their only effect is
        /// on bindings. Whoever sets a single flag must also set the matching group flag, or a
        /// section header can disagree with its items.
        /// </summary>
        public static readonly BindableProperty HasAnyFinanceAccessProperty = BindableProperty.Create(nameof(HasAnyFinanceAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay);
        /// <summary>
        /// Same rule as the finance group: this is set separately from the member and message flags
        /// and runs no callback.
        /// </summary>
        public static readonly BindableProperty HasAnyPeopleMessagingAccessProperty = BindableProperty.Create(nameof(HasAnyPeopleMessagingAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay);
        /// <summary>
        /// Set separately from the minutes, attendance and events calendar flags, with no callback.
        /// </summary>
        public static readonly BindableProperty HasAnyMeetingsAccessProperty = BindableProperty.Create(nameof(HasAnyMeetingsAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay);
        /// <summary>
        /// Set separately from the bylaws, training and maintenance flags, with no callback.
        /// </summary>
        public static readonly BindableProperty HasAnyOtherAccessProperty = BindableProperty.Create(nameof(HasAnyOtherAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay);
        /// <summary>
        /// Set separately from the organization and data explorer flags, with no callback.
        /// </summary>
        public static readonly BindableProperty HasAnyAdminAccessProperty = BindableProperty.Create(nameof(HasAnyAdminAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay);

        // Using a DependencyProperty as the backing store for HasExpensesAccess.  This enables animation, styling, binding, etc...
        public static readonly BindableProperty HasExpensesAccessProperty = BindableProperty.Create(nameof(HasExpensesAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay, propertyChanged: HasExpensesAccess_PropertyChanged);

        // Using a DependencyProperty as the backing store for HasBylawsAccess.  This enables animation, styling, binding, etc...
        public static readonly BindableProperty HasBylawsAccessProperty = BindableProperty.Create(nameof(HasBylawsAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay, propertyChanged: HasBylawsAccess_PropertyChanged);

        // Using a DependencyProperty as the backing store for HasMinutesAccess.  This enables animation, styling, binding, etc...
        public static readonly BindableProperty HasMinutesAccessProperty = BindableProperty.Create(nameof(HasMinutesAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay, propertyChanged: HasMinutesAccess_PropertyChanged);

        // Using a DependencyProperty as the backing store for HasBudgetAccess.  This enables animation, styling, binding, etc...
        public static readonly BindableProperty HasBudgetAccessProperty = BindableProperty.Create(nameof(HasBudgetAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay, propertyChanged: HasBudgetAccess_PropertyChanged);

        // Using a DependencyProperty as the backing store for HasMemberAccess.  This enables animation, styling, binding, etc...
        public static readonly BindableProperty HasMemberAccessProperty = BindableProperty.Create(nameof(HasMemberAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay, propertyChanged: HasMemberAccess_PropertyChanged);

        // Using a DependencyProperty as the backing store for HasMessageAccess.  This enables animation, styling, binding, etc...
        public static readonly BindableProperty HasMessageAccessProperty = BindableProperty.Create(nameof(HasMessageAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay, propertyChanged: HasMessageAccess_PropertyChanged);

        // Using a DependencyProperty as the backing store for HasIncomeAccess.  This enables animation, styling, binding, etc...
        public static readonly BindableProperty HasIncomeAccessProperty = BindableProperty.Create(nameof(HasIncomeAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay, propertyChanged: HasIncomeAccess_PropertyChanged);

        // Using a DependencyProperty as the backing store for HasAttendanceAccess.  This enables animation, styling, binding, etc...
        public static readonly BindableProperty HasAttendanceAccessProperty = BindableProperty.Create(nameof(HasAttendanceAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay, propertyChanged: HasAttendanceAccess_PropertyChanged);

        // Using a DependencyProperty as the backing store for HasEventsCalendarAccess.  This enables animation, styling, binding, etc...
        public static readonly BindableProperty HasEventsCalendarAccessProperty = BindableProperty.Create(nameof(HasEventsCalendarAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay, propertyChanged: HasEventsCalendarAccess_PropertyChanged);

        // Using a DependencyProperty as the backing store for HasAdminDataExplorerAccess.  This enables animation, styling, binding, etc...
        public static readonly BindableProperty HasAdminDataExplorerAccessProperty = BindableProperty.Create(nameof(HasAdminDataExplorerAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay, propertyChanged: HasAdminDataExplorerAccess_PropertyChanged);

        // Using a DependencyProperty as the backing store for HasOrganizationAccess.  This enables animation, styling, binding, etc...
        public static readonly BindableProperty HasOrganizationAccessProperty = BindableProperty.Create(nameof(HasOrganizationAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay, propertyChanged: HasOrganizationAccess_PropertyChanged);

        // Using a DependencyProperty as the backing store for HasFinancialReportsAccess.  This enables animation, styling, binding, etc...
        public static readonly BindableProperty HasFinancialReportsAccessProperty = BindableProperty.Create(nameof(HasFinancialReportsAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay, propertyChanged: HasFinancialReportsAccess_PropertyChanged);

        // Using a DependencyProperty as the backing store for HasTrainingAccess.  This enables animation, styling, binding, etc...
        public static readonly BindableProperty HasTrainingAccessProperty = BindableProperty.Create(nameof(HasTrainingAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay, propertyChanged: HasTrainingAccess_PropertyChanged);

        // Using a DependencyProperty as the backing store for HasMaintenanceAccess.  This enables animation, styling, binding, etc...
        public static readonly BindableProperty HasMaintenanceAccessProperty = BindableProperty.Create(nameof(HasMaintenanceAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay, propertyChanged: HasMaintenanceAccess_PropertyChanged);

        // Using a DependencyProperty as the backing store for HasBankAccountAccess.  This enables animation, styling, binding, etc...
        public static readonly BindableProperty HasBankAccountAccessProperty = BindableProperty.Create(nameof(HasBankAccountAccess), typeof(bool), typeof(AppShell), false, BindingMode.OneWay, propertyChanged: HasBankAccountAccess_PropertyChanged);

        #endregion

        /// <summary>
        /// The default list is created once and shared by every AppShell that never assigns its
        /// own. Adding to it in place changes that shared list for all of them, and List raises no
        /// change notice, so bindings will not refresh. Assigning a new list is what notifies bound
        /// views.
        /// </summary>
        public static readonly BindableProperty OrganizationsProperty = BindableProperty.Create(nameof(Organizations), typeof(List<OrganizationEntity>), typeof(AppShell), new List<OrganizationEntity>(), BindingMode.OneWay);

        /// <summary>
        /// Starts as null, so the shell must handle having no organization selected before the
        /// organizations are loaded. The callback runs only when the value actually changes.
        /// Setting the same instance again runs nothing.
        /// </summary>
        public static readonly BindableProperty SelectedOrganizationProperty = BindableProperty.Create(nameof(SelectedOrganization), typeof(OrganizationEntity), typeof(AppShell), null, BindingMode.OneWay, propertyChanged: SelectedOrganization_PropertyChanged);
}
