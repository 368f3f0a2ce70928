/*
 * Page that takes a training id from a navigation query, has the view model load that training,
 * and offers commands to toggle or clear an attendee's signature.
 */
using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.ViewModels;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Graphics;
using System.Threading.Channels;
using System.Windows.Input;

namespace CharitySync.Views;

[QueryProperty(nameof(TrainingId), "TrainingId")]
public partial class TrainingView : ContentPage
{
	private readonly TrainingViewModel _viewModel;

    private int _trainingId;
    public int TrainingId
    {
        get => _trainingId;
        set
        {
            _trainingId = value;
            // The load is started without awaiting, so the setter returns before the training is
            // loaded.
            _ = _viewModel.LoadTrainingAsync(value);
        }
    }

    public TrainingView(TrainingViewModel viewModel)
	{
		InitializeComponent();
		// The same view model serves as the binding source and as the field used by TrainingId.
		BindingContext = _viewModel = viewModel;
        _viewModel = viewModel;
        this.Title = "Organization Accounts";
	}

    /// <summary>
    /// Each read of this property builds a new Command instance.
    /// </summary>
    public ICommand ToggleLockSignatureCommand => new Command<TrainingAttendanceEntity>(att =>
    {
        if (att == null) return;

        att.IsAppDrawing = !att.IsAppDrawing;
    });

    public ICommand ClearSignatureCommand => new Command<TrainingAttendanceEntity>(att =>
    {
        if (att == null) return;
        // Clearing both the stream and the bytes removes every stored form of the signature.
        att.SignatureImageStream = null;
        att.SignatureImageBytes = null;
    });
}
