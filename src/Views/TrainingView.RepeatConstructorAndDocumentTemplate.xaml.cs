/*
 * Builds the training page and a per-item data template for documents, which shows the file name,
 * size and upload text, plus Open and Remove buttons. The buttons' commands come from the nearest
 * ancestor TrainingViewModel, and each command receives the document item itself.
 */
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class TrainingView : ContentPage
{
	public TrainingView()
	{
		InitializeComponent();
	}

	private static DataTemplate CreateDocumentTemplate()
	{
		return new DataTemplate(() =>
		{
			// Inside the template the binding context is the document item, so commands are found
			// by walking up to the first ancestor whose BindingContext is a TrainingViewModel.
			var viewModelSource = new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(TrainingViewModel));

			var fileNameLabel = new Label();
			fileNameLabel.SetBinding(Label.TextProperty, new Binding(nameof(TrainingDocumentItem.FileName)));

			var sizeLabel = new Label();
			sizeLabel.SetBinding(Label.TextProperty, new Binding(nameof(TrainingDocumentItem.SizeText)));

			var uploadedLabel = new Label();
			uploadedLabel.SetBinding(Label.TextProperty, new Binding(nameof(TrainingDocumentItem.UploadedText)));

			var openButton = new Button { Text = "Open" };
			openButton.SetBinding(Button.CommandProperty, new Binding(nameof(TrainingViewModel.OpenDocumentCommand), source: viewModelSource));
			// The "." path binds the whole item, not one of its properties.
			openButton.SetBinding(Button.CommandParameterProperty, new Binding("."));

			var removeButton = new Button { Text = "Remove" };
			removeButton.SetBinding(Button.CommandProperty, new Binding(nameof(TrainingViewModel.RemoveDocumentCommand), source: viewModelSource));
			removeButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
			// Remove hides whenever the view model's Access.CanEdit is false.
			removeButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("Access.CanEdit", source: viewModelSource));

			return new VerticalStackLayout
			{
				Children =
				{
					fileNameLabel,
					sizeLabel,
					uploadedLabel,
					new HorizontalStackLayout
					{
						Children = { openButton, removeButton }
					}
				}
			};
		});
	}
}
