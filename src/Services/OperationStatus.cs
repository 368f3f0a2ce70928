/*
 * Holds a single observable status for a busy, error, warning, empty or success message shown in
 * the UI. Each public method sets all five flags together with the message, so the last call fully
 * determines the state.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CharitySync.Services;

public partial class OperationStatus : ObservableObject
{
    /// <summary>
    /// Each flag and the message raise a change notification for IsVisible as well, so bindings to
    /// the computed property refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVisible))]
    public partial bool IsBusy { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVisible))]
    public partial bool IsError { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVisible))]
    public partial bool IsWarning { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVisible))]
    public partial bool IsEmpty { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVisible))]
    public partial bool IsSuccess { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVisible))]
    public partial string Message { get; private set; } = string.Empty;

    /// <summary>
    /// IsSuccess is not listed, but success is only set when the message is non-blank, so a success
    /// status is still visible through Message.
    /// </summary>
    public bool IsVisible =>
        IsBusy || IsError || IsWarning || IsEmpty || !string.IsNullOrWhiteSpace(Message);

    /// <summary>
    /// Every transition resets all five flags, so at most one of them is true after any call.
    /// </summary>
    public void Begin(string message)
    {
        IsBusy = true;
        IsError = false;
        IsWarning = false;
        IsEmpty = false;
        IsSuccess = false;
        Message = message;
    }

    public void Complete(string message = "")
    {
        IsBusy = false;
        IsError = false;
        IsWarning = false;
        IsEmpty = false;
        // Complete with a blank message clears everything, leaving IsVisible false. With text, it
        // shows that text as a success.
        IsSuccess = !string.IsNullOrWhiteSpace(message);
        Message = message;
    }

    public void ShowEmpty(string message)
    {
        IsBusy = false;
        IsError = false;
        IsWarning = false;
        IsEmpty = true;
        IsSuccess = false;
        Message = message;
    }

    public void ShowWarning(string message)
    {
        IsBusy = false;
        IsError = false;
        IsWarning = true;
        IsEmpty = false;
        IsSuccess = false;
        Message = message;
    }

    public void Fail(string message)
    {
        IsBusy = false;
        IsError = true;
        IsWarning = false;
        IsEmpty = false;
        IsSuccess = false;
        Message = message;
    }

    public void Clear()
    {
        // This equals Complete(""): all flags become false, Message becomes empty, and IsVisible
        // drops to false.
        Complete();
    }
}
