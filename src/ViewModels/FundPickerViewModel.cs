/*
 * Bindable items that wrap a fund for income entry and fund selection. The toolkit's source
 * generator turns each [ObservableProperty] field into a public property that raises change
 * notifications.
 */
using CharitySync.Data.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CharitySync.ViewModels;

public sealed partial class IncomeFundEntry : ObservableObject
{
	public required FundEntity Fund { get; init; }

	[ObservableProperty]
	private IncomeTypeEntity? incomeType;

	[ObservableProperty]
	private decimal amount;

	public IEnumerable<IncomeTypeEntity> IncomeTypes { get; init; } = Array.Empty<IncomeTypeEntity>();
}

public sealed partial class IncomeFundChoice : ObservableObject
{
	public required FundEntity Fund { get; init; }

	[ObservableProperty]
	private bool isSelected;

	/// <summary>
	/// Generates ToggleSelectionCommand, which flips IsSelected.
	/// </summary>
	[RelayCommand]
	private void ToggleSelection() => IsSelected = !IsSelected;
}
