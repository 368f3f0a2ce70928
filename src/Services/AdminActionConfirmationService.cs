/*
 * Shows a modal page on the main thread that asks for an exact typed phrase and the current
 * password before a destructive admin action. RequestAsync pushes the page onto the current page's
 * navigation and awaits its Result task. The page completes that task once, through CompleteAsync,
 * from the confirm or cancel button, the back button or token cancellation. The result holds the
 * entered password, or is null when the action is abandoned.
 */
namespace CharitySync.Services;

public sealed class AdminActionConfirmationService : IAdminActionConfirmationService
{
    public Task<AdminActionConfirmation?> RequestAsync(
        string title,
        string warning,
        string requiredPhrase,
        string confirmButtonText = "Confirm destructive action",
        CancellationToken cancellationToken = default) =>
        MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // Thrown inside the main-thread lambda, so the returned task faults instead of the
            // caller throwing synchronously.
            var host = AppPage.Current ?? throw new InvalidOperationException("The application window is unavailable.");
            var modal = new AdminActionConfirmationPage(title, warning, requiredPhrase, confirmButtonText, cancellationToken);
            await host.Navigation.PushModalAsync(new NavigationPage(modal)).ConfigureAwait(false);
            // Waits until the page completes; popping the modal is left to CompleteAsync.
            return await modal.Result.ConfigureAwait(false);
        });

    private sealed class AdminActionConfirmationPage : ContentPage
    {
        private readonly Entry _phraseEntry;
        private readonly Entry _passwordEntry;
        private readonly Label _validation;
        private readonly string _requiredPhrase;
        /// <summary>
        /// Continuations run asynchronously, so the caller's code does not run inline inside
        /// TrySetResult before the page pops itself.
        /// </summary>
        private readonly TaskCompletionSource<AdminActionConfirmation?> _completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// 0 until the first completion; Interlocked.Exchange lets only the first caller of
        /// CompleteAsync proceed.
        /// </summary>
        private int _completed;

        public AdminActionConfirmationPage(string title, string warning, string requiredPhrase, string confirmButtonText, CancellationToken cancellationToken)
        {
            Title = title;
            _requiredPhrase = requiredPhrase;

            _phraseEntry = new Entry { Placeholder = requiredPhrase, AutomationId = "AdminConfirmationPhrase" };
            _passwordEntry = new Entry { Placeholder = "Current password", IsPassword = true, AutomationId = "AdminConfirmationPassword" };
            _validation = new Label { TextColor = Colors.Red, IsVisible = false };

            var confirm = new Button
            {
                Text = confirmButtonText,
                BackgroundColor = Colors.DarkRed,
                TextColor = Colors.White,
                AutomationId = "ConfirmDestructiveAdminAction"
            };
            var cancel = new Button { Text = "Cancel", AutomationId = "CancelDestructiveAdminAction" };
            confirm.Clicked += ConfirmClicked;
            cancel.Clicked += CancelClicked;

            Content = new ScrollView
            {
                Content = new VerticalStackLayout
                {
                    Padding = 24,
                    Spacing = 14,
                    Children =
                    {
                        new Label { Text = warning, FontAttributes = FontAttributes.Bold },
                        new Label { Text = "Type exactly: " + requiredPhrase },
                        _phraseEntry,
                        new Label { Text = "Re-enter your current CharitySync password:" },
                        _passwordEntry,
                        _validation,
                        new HorizontalStackLayout { Spacing = 12, Children = { cancel, confirm } }
                    }
                }
            };

            // Cancellation completes with null on the main thread; an already cancelled token runs
            // the callback at once, during construction.
            if (cancellationToken.CanBeCanceled)
                cancellationToken.Register(() => MainThread.BeginInvokeOnMainThread(() => CompleteAsync(null)));
        }

        public Task<AdminActionConfirmation?> Result => _completion.Task;

        protected override bool OnBackButtonPressed()
        {
            CompleteAsync(null);
            // Returning true consumes the back press, so the modal cannot close without completing
            // the result.
            return true;
        }

        private void ConfirmClicked(object? sender, EventArgs args)
        {
            // Input is trimmed, then compared ordinally, so case matters: " delete " fails when
            // the phrase is "DELETE".
            if (!string.Equals(_phraseEntry.Text?.Trim(), _requiredPhrase, StringComparison.Ordinal))
            {
                ShowValidation("The confirmation phrase does not match.");
                return;
            }

            // The password is only checked for being non-blank here; it is returned to the caller
            // unverified.
            if (string.IsNullOrWhiteSpace(_passwordEntry.Text))
            {
                ShowValidation("Your current password is required.");
                return;
            }

            CompleteAsync(new AdminActionConfirmation(_passwordEntry.Text!));
        }

        private void CancelClicked(object? sender, EventArgs args) => CompleteAsync(null);

        private void ShowValidation(string message)
        {
            _validation.Text = message;
            _validation.IsVisible = true;
        }

        private async void CompleteAsync(AdminActionConfirmation? result)
        {
            // Later calls return at once, so confirm, cancel, back and token cancellation can race
            // without completing twice or popping twice.
            if (Interlocked.Exchange(ref _completed, 1) != 0) return;
            // The field is cleared before the result is published; the password lives on only in
            // the returned confirmation.
            _passwordEntry.Text = string.Empty;
            _completion.TrySetResult(result);
            if (Navigation.ModalStack.Count > 0)
                await Navigation.PopModalAsync().ConfigureAwait(false);
        }
    }
}
