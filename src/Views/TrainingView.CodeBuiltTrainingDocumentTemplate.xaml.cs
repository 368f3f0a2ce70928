using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using CharitySync.ViewModels;
#if WINDOWS
using Microsoft.UI.Xaml.Input;
#endif

namespace CharitySync.Views;

public partial class TrainingView : ContentPage
{
    private DataTemplate CreateTrainingDocumentTemplate()
    {
        return new DataTemplate(() =>
        {
            var fileNameLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            fileNameLabel.SetBinding(Label.TextProperty, "FileName");

            var sizeLabel = new Label { Style = FindStaticStyle("AppSecondaryTextStyle") };
            sizeLabel.SetBinding(Label.TextProperty, "SizeText");

            var separatorLabel = new Label
            {
                Text = "•",
                Style = FindStaticStyle("AppSecondaryTextStyle")
            };

            var uploadedLabel = new Label { Style = FindStaticStyle("AppSecondaryTextStyle") };
            uploadedLabel.SetBinding(Label.TextProperty, "UploadedText");

            var detailsRow = new HorizontalStackLayout { Spacing = 8 };
            detailsRow.Children.Add(sizeLabel);
            detailsRow.Children.Add(separatorLabel);
            detailsRow.Children.Add(uploadedLabel);

            var textColumn = new VerticalStackLayout { Spacing = 2 };
            textColumn.Children.Add(fileNameLabel);
            textColumn.Children.Add(detailsRow);

            var viewButton = new Button
            {
                Text = "View",
                Style = FindStaticStyle("AppCompactActionButtonStyle")
            };
            viewButton.SetBinding(Button.CommandProperty, new Binding(
                "OpenDocumentCommand",
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(TrainingViewModel))));
            viewButton.SetBinding(Button.CommandParameterProperty, ".");

            var removeButton = new Button
            {
                Text = "Remove",
                Style = FindStaticStyle("AppCompactActionButtonStyle")
            };
            removeButton.SetBinding(Button.CommandProperty, new Binding(
                "RemoveDocumentCommand",
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(TrainingViewModel))));
            removeButton.SetBinding(Button.CommandParameterProperty, ".");
            removeButton.SetBinding(VisualElement.IsVisibleProperty, new Binding(
                "Access.CanEdit",
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(TrainingViewModel))));

            var actions = new HorizontalStackLayout
            {
                Spacing = 8,
                VerticalOptions = LayoutOptions.Center
            };
            actions.Children.Add(viewButton);
            actions.Children.Add(removeButton);
            Grid.SetColumn(actions, 1);

            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12
            };
            grid.Children.Add(textColumn);
            grid.Children.Add(actions);

            var root = new Border
            {
                StrokeShape = new RoundRectangle(),
                Padding = new Thickness(10),
                Content = grid
            };
            root.SetDynamicResource(Border.StrokeProperty, "ThemeBorderBrush");
            root.SetDynamicResource(VisualElement.BackgroundProperty, "ThemeSurfaceSubtleBrush");

            return root;
        });
    }

    private Style FindStaticStyle(string key)
    {
        if (Resources.TryGetValue(key, out var pageValue) && pageValue is Style pageStyle)
            return pageStyle;

        if (Application.Current != null
            && Application.Current.Resources.TryGetValue(key, out var appValue)
            && appValue is Style appStyle)
            return appStyle;

        return null;
    }

#if WINDOWS
    private async void OnMainScrollViewerPointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        (ViewModel as CharitySync.ViewModels.TrainingViewModel)?.InvalidateLayoutDiagnostics();
        await Task.Delay(80);
        (ViewModel as CharitySync.ViewModels.TrainingViewModel)?.RefreshLayoutDiagnosticsSnapshot();
    }

    private async void OnMainScrollViewerManipulationCompleted(object sender, ManipulationCompletedRoutedEventArgs e)
    {
        (ViewModel as CharitySync.ViewModels.TrainingViewModel)?.InvalidateLayoutDiagnostics();
        await Task.Delay(80);
        (ViewModel as CharitySync.ViewModels.TrainingViewModel)?.RefreshLayoutDiagnosticsSnapshot();
    }
#endif
}
