/*
 * Shows income types from a bindable collection in a MAUI Picker and keeps a two-way bindable
 * selected type in step with it. Replacing IncomeTypes moves the CollectionChanged subscription to
 * the new collection. A change to the collection, the list or the selected type rebuilds the items
 * through IncomeTypeChoices.Build and selects again by IncomeTypeId. The _refreshing flag blocks
 * re-entry, since setting ItemsSource and SelectedItem raises SelectedIndexChanged, which would
 * otherwise write back and refresh again.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CharitySync.Data.Entities;
using CharitySync.Services;
using Microsoft.Maui.Controls;

namespace CharitySync.Views.Controls;

public sealed class IncomeTypePicker : Picker
{
    private bool _refreshing;

    public IncomeTypePicker()
    {
        SelectedIndexChanged += (_, _) =>
        {
            // A user pick is pushed to SelectedIncomeType, but a pick made during a rebuild is
            // ignored.
            if (!_refreshing)
                SelectedIncomeType = SelectedItem as IncomeTypeEntity;
        };
    }

    public static readonly BindableProperty IncomeTypesProperty = BindableProperty.Create(
        nameof(IncomeTypes), typeof(IEnumerable<IncomeTypeEntity>), typeof(IncomeTypePicker), null,
        propertyChanged: (bindable, oldValue, newValue) =>
            ((IncomeTypePicker)bindable).OnIncomeTypesChanged(oldValue, newValue));

    public IEnumerable<IncomeTypeEntity>? IncomeTypes
    {
        get => (IEnumerable<IncomeTypeEntity>?)GetValue(IncomeTypesProperty);
        set => SetValue(IncomeTypesProperty, value);
    }

    /// <summary>
    /// TwoWay by default, so bindings receive the user's choice.
    /// </summary>
    public static readonly BindableProperty SelectedIncomeTypeProperty = BindableProperty.Create(
        nameof(SelectedIncomeType), typeof(IncomeTypeEntity), typeof(IncomeTypePicker), null,
        BindingMode.TwoWay,
        propertyChanged: (bindable, _, _) => ((IncomeTypePicker)bindable).RefreshChoices());

    public IncomeTypeEntity? SelectedIncomeType
    {
        get => (IncomeTypeEntity?)GetValue(SelectedIncomeTypeProperty);
        set => SetValue(SelectedIncomeTypeProperty, value);
    }

    private void OnIncomeTypesChanged(object? oldValue, object? newValue)
    {
        // Unhooking the old collection stops its later changes from rebuilding this picker.
        if (oldValue is System.Collections.Specialized.INotifyCollectionChanged oldCollection)
            oldCollection.CollectionChanged -= OnCollectionChanged;

        if (newValue is System.Collections.Specialized.INotifyCollectionChanged newCollection)
            newCollection.CollectionChanged += OnCollectionChanged;

        RefreshChoices();
    }

    private void OnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => RefreshChoices();

    private void RefreshChoices()
    {
        if (_refreshing)
            return;

        _refreshing = true;
        try
        {
            // The bound value is read before ItemsSource is replaced, so the match below uses it.
            var selected = SelectedIncomeType;
            var choices = IncomeTypeChoices.Build(IncomeTypes, selected);
            ItemsSource = choices;
            // Matched by id, not by reference: a different object with id 3 still selects the item
            // with id 3, and a null selection compares null with each id and selects nothing.
            SelectedItem = choices.FirstOrDefault(type => type.IncomeTypeId == selected?.IncomeTypeId);
        }
        finally
        {
            // Resetting the flag in finally keeps a throwing Build from blocking all later
            // refreshes.
            _refreshing = false;
        }
    }
}
