/*
 * Code-behind for an admin data-explorer page that hands each user gesture to the page's view
 * model. The constructor binds the view model and routes the back-navigation event to the
 * navigation service. Each event handler first checks that BindingContext is an
 * AdminDataExplorerViewModel and that the relevant command is an IAsyncRelayCommand, and returns
 * silently if either check fails. Otherwise it awaits that command. Selection handlers pass the
 * first selected item, the role-update handler passes the clicked button's user, and the other
 * handlers pass null. A code-built DataTemplate lays out one user-directory row across five
 * columns.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CharitySync.ViewModels;
using CharitySync.Services;
using VendorModel = CharitySync.Models.Vendor;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
	/// <summary>
	/// InitializeComponent runs first so the XAML-created controls exist before BindingContext is
	/// set and their bindings resolve against the view model. The back-request subscription
	/// discards the sender and args and simply starts the navigation call.
	/// </summary>
	public AdminDataExplorerView(AdminDataExplorerViewModel viewModel, AppNavigationService navigationService)
	{
		InitializeComponent();
		BindingContext = viewModel;
		this.BackToSystemAdminToolsRequested += (_, _) => navigationService.NavigateToSystemAdministratorToolsAsync();
	}

	/// <summary>
	/// Each time the template is applied, its factory builds a fresh Grid of labels, so rows share
	/// no controls. The four Star columns split the width left after the Auto column takes what the
	/// access-status text needs. For example, 1000 units of width with a 100-unit status label
	/// gives each Star column 225. The typed static lambdas require the row item to be an
	/// AdminUserDirectoryItem.
	/// </summary>
	private static DataTemplate CreateUserDirectoryItemTemplate()
	{
		return new DataTemplate(() =>
		{
			var grid = new Grid
			{
				ColumnDefinitions =
				{
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Auto)
				}
			};

			var displayNameLabel = new Label();
			displayNameLabel.SetBinding(Label.TextProperty, static (AdminUserDirectoryItem item) => item.DisplayName);
			// Grid.Add(view, column, row) places the label in column 0 of the only row; the other
			// labels follow in columns 1 to 4.
			grid.Add(displayNameLabel, 0, 0);

			var primaryEmailLabel = new Label();
			primaryEmailLabel.SetBinding(Label.TextProperty, static (AdminUserDirectoryItem item) => item.PrimaryEmailText);
			grid.Add(primaryEmailLabel, 1, 0);

			var organizationsLabel = new Label();
			organizationsLabel.SetBinding(Label.TextProperty, static (AdminUserDirectoryItem item) => item.OrganizationsText);
			grid.Add(organizationsLabel, 2, 0);

			var organizationRolesLabel = new Label();
			organizationRolesLabel.SetBinding(Label.TextProperty, static (AdminUserDirectoryItem item) => item.OrganizationRolesText);
			grid.Add(organizationRolesLabel, 3, 0);

			var accessStatusLabel = new Label();
			// This label fills the Auto column, so its text length sets that column's width.
			accessStatusLabel.SetBinding(Label.TextProperty, static (AdminUserDirectoryItem item) => item.AccessStatus);
			grid.Add(accessStatusLabel, 4, 0);

			return grid;
		});
	}

	/// <summary>
	/// Disables the clicked button while the refresh command runs and re-enables it afterwards.
	/// </summary>
	private async void RefreshSubscriptionMetadataButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.RefreshSubscriptionMetadataCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		// When CanExecute returns false, the handler returns before the button is touched, so the
		// button is never left disabled by a skipped run.
		if (!command.CanExecute(null))
		{
			return;
		}

		if (sender is Button button)
		{
			// Only a Button sender is disabled; any other sender still runs the command without
			// this guard against repeated clicks.
			button.IsEnabled = false;
		}

		try
		{
			await command.ExecuteAsync(null);
		}
		finally
		{
			if (sender is Button refreshedButton)
			{
				refreshedButton.IsEnabled = true;
			}
		}
	}

	/// <summary>
	/// Pressing return in the search entry runs the view model's RefreshCommand, but only when its
	/// CanExecute allows it.
	/// </summary>
	private async void SearchEntry_OnCompleted(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.RefreshCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		if (!command.CanExecute(null))
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	/// <summary>
	/// The selection handlers all funnel into the same SelectCommand, passing only the item. Which
	/// list raised the event is not forwarded.
	/// </summary>
	private async void UsersView_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.SelectCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		// The type pattern also rejects a null selection. An empty selection, such as after the
		// list is cleared, does nothing. When several items are selected, only index 0 is sent.
		if (e.CurrentSelection is not IReadOnlyList<object> selectedItems || selectedItems.Count == 0)
		{
			return;
		}

		await command.ExecuteAsync(selectedItems[0]);
	}

	/// <summary>
	/// Same flow as the user list: the first selected organization goes to SelectCommand.
	/// </summary>
	private async void OrganizationsView_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.SelectCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		if (e.CurrentSelection is not IReadOnlyList<object> selectedItems || selectedItems.Count == 0)
		{
			return;
		}

		await command.ExecuteAsync(selectedItems[0]);
	}

	/// <summary>
	/// The first selected vendor goes to SelectCommand by the same rule.
	/// </summary>
	private async void VendorsView_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.SelectCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		if (e.CurrentSelection is not IReadOnlyList<object> selectedItems || selectedItems.Count == 0)
		{
			return;
		}

		await command.ExecuteAsync(selectedItems[0]);
	}

	/// <summary>
	/// The first selected PayPal transaction goes to SelectCommand by the same rule.
	/// </summary>
	private async void PayPalTransactionsView_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.SelectCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		if (e.CurrentSelection is not IReadOnlyList<object> selectedItems || selectedItems.Count == 0)
		{
			return;
		}

		await command.ExecuteAsync(selectedItems[0]);
	}

	/// <summary>
	/// The first selected generic row goes to SelectCommand by the same rule.
	/// </summary>
	private async void RowsView_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.SelectCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		if (e.CurrentSelection is not IReadOnlyList<object> selectedItems || selectedItems.Count == 0)
		{
			return;
		}

		await command.ExecuteAsync(selectedItems[0]);
	}

	/// <summary>
	/// From here on, the button handlers call ExecuteAsync directly with a null parameter, with no
	/// CanExecute check and no button disabling. Any gating is left to the command itself.
	/// </summary>
	private async void OpenUserEditorButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.OpenUserEditorCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	/// <summary>
	/// Runs ApplyRoleSelectionCommand with no argument, so whatever it applies must already be held
	/// on the view model.
	/// </summary>
	private async void ApplyRoleSelectionButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.ApplyRoleSelectionCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	/// <summary>
	/// ApplyUserSaveCommand also takes no argument; the data it saves comes from view-model state.
	/// </summary>
	private async void ApplyUserSaveButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.ApplyUserSaveCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	private async void ApplyUserOrganizationActionButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.ApplyUserOrganizationActionCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	private async void ApplyUserManagementActionButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.ApplyUserManagementActionCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	/// <summary>
	/// The organization handlers mirror the user ones: open editor, save, member save, verification
	/// save and action each map to one command.
	/// </summary>
	private async void OpenOrganizationEditorButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.OpenOrganizationEditorCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	private async void ApplyOrganizationSaveButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.ApplyOrganizationSaveCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	private async void ApplyOrganizationMemberSaveButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.ApplyOrganizationMemberSaveCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	private async void ApplyOrganizationVerificationSaveButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.ApplyOrganizationVerificationSaveCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	private async void ApplyOrganizationActionButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.ApplyOrganizationActionCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	/// <summary>
	/// The vendor handlers follow the same open, save and action pattern.
	/// </summary>
	private async void OpenVendorEditorButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.OpenVendorEditorCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	private async void ApplyVendorSaveButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.ApplyVendorSaveCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	private async void ApplyVendorActionButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.ApplyVendorActionCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	/// <summary>
	/// Runs ApplyPayPalTransactionActionCommand with null, so the transaction acted on must already
	/// be held by the view model.
	/// </summary>
	private async void ApplyPayPalTransactionActionButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.ApplyPayPalTransactionActionCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	/// <summary>
	/// The row-editor open and save buttons use the same parameterless pattern.
	/// </summary>
	private async void OpenRowEditorButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.OpenRowEditorCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	private async void ApplyRowSaveButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.ApplyRowSaveCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	/// <summary>
	/// The close buttons for the editors run the matching Cancel*EditCommand, not a separate close
	/// command.
	/// </summary>
	private async void CloseUserEditorButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.CancelUserEditCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	private async void CloseOrganizationEditorButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.CancelOrganizationEditCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	private async void CloseVendorEditorButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.CancelVendorEditCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	private async void CloseRowEditorButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.CancelRowEditCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	/// <summary>
	/// The pending-changes dialog close buttons run the Dismiss*PendingChangesDialog commands, one
	/// per entity type.
	/// </summary>
	private async void CloseUserPendingChangesDialogButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.DismissUserPendingChangesDialogCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	private async void CloseOrganizationPendingChangesDialogButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.DismissOrganizationPendingChangesDialogCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	private async void CloseVendorPendingChangesDialogButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.DismissVendorPendingChangesDialogCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	/// <summary>
	/// Closing the PayPal transaction detail dialog runs its Dismiss command with no argument.
	/// </summary>
	private async void ClosePayPalTransactionDetailDialogButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.DismissPayPalTransactionDetailDialogCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	/// <summary>
	/// Fires on the row-details view's Loaded event rather than on a click.
	/// RecordDetailsOpenedCommand therefore runs each time that view is loaded.
	/// </summary>
	private async void RowDetailsView_OnLoaded(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.RecordDetailsOpenedCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		await command.ExecuteAsync(null);
	}

	/// <summary>
	/// The user to update travels on the clicked button's CommandParameter, not through the list
	/// selection.
	/// </summary>
	private async void SelectUserForRoleUpdateButton_OnClicked(object? sender, EventArgs e)
	{
		if (BindingContext is not AdminDataExplorerViewModel viewModel || viewModel.SelectUserForRoleUpdateCommand is not IAsyncRelayCommand command)
		{
			return;
		}

		// The property pattern needs both a Button sender and a CommandParameter of type
		// AdminUserDirectoryItem. A missing or differently typed parameter makes the click do
		// nothing.
		if (sender is not Button { CommandParameter: AdminUserDirectoryItem user })
		{
			return;
		}

		// The matched user object is passed as-is as the command argument.
		await command.ExecuteAsync(user);
	}
}
