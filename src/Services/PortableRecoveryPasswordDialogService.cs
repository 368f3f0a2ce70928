/*
 * Asks the user for a recovery password in a modal page and returns the text as a task result, or
 * null when the user cancels, presses back or the token is cancelled. Both public requests call
 * ShowAsync, and they differ only in whether a confirmation entry is shown. ShowAsync builds a
 * RecoveryPasswordPage on the main thread, pushes it inside a NavigationPage and awaits the page's
 * Result task. Every exit from the page goes through CompleteAsync, which sets the result once,
 * clears the entries and then pops the modal.
 */
#nullable enable
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CharitySync.Services;

public sealed class PortableRecoveryPasswordDialogService : IPortableRecoveryPasswordDialogService
{
    /// <summary>
    /// The confirmation entry is shown, so a password is returned only when both entries match.
    /// </summary>
    public Task<string?> RequestNewPasswordAsync(
        CancellationToken cancellationToken = default) =>
        ShowAsync(confirmPassword: true, cancellationToken);

    public Task<string?> RequestExistingPasswordAsync(
        CancellationToken cancellationToken = default) =>
        ShowAsync(confirmPassword: false, cancellationToken);

    private static Task<string?> ShowAsync(
        bool confirmPassword,
        CancellationToken cancellationToken) =>
        MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // When there is no current page to push onto, the returned task fails with
            // InvalidOperationException.
            Page? owner = AppPage.Current
                ?? throw new InvalidOperationException("The application window is unavailable.");
            var modal = new RecoveryPasswordPage(confirmPassword, cancellationToken);
            // The push finishing does not mean the user has answered; the await on Result below
            // waits for that. CompleteAsync looks for the NavigationPage wrapper when deciding
            // what to pop.
            await owner.Navigation.PushModalAsync(new NavigationPage(modal))
                .ConfigureAwait(false);
            return await modal.Result.ConfigureAwait(false);
        });

    private sealed class RecoveryPasswordPage : ContentPage
    {
        /// <summary>
        /// RunContinuationsAsynchronously stops the caller's continuation from running inline
        /// inside CompleteAsync, so the caller's code does not run before the modal is popped.
        /// </summary>
        private readonly TaskCompletionSource<string?> _completion = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly Entry _password;
        private readonly Entry? _confirmation;
        private readonly Label _validation;
        /// <summary>
        /// 0 until the first completion, then 1. CompleteAsync swaps it atomically, so only the
        /// first of Cancel, back, token cancellation or Continue decides the result.
        /// </summary>
        private int _completed;

        public RecoveryPasswordPage(
            bool confirmPassword,
            CancellationToken cancellationToken)
        {
            Title = confirmPassword
                ? "Protect recovery package"
                : "Open recovery package";
            _password = new Entry
            {
                Placeholder = "Recovery password",
                IsPassword = true,
                MaxLength = 256,
                AutomationId = "PortableRecoveryPassword"
            };
            _confirmation = confirmPassword
                ? new Entry
                {
                    Placeholder = "Confirm recovery password",
                    IsPassword = true,
                    MaxLength = 256,
                    AutomationId = "PortableRecoveryPasswordConfirmation"
                }
                : null;
            _validation = new Label
            {
                TextColor = Colors.Red,
                IsVisible = false
            };
            var create = new Button
            {
                Text = confirmPassword
                    ? "Create protected package"
                    : "Open protected package",
                AutomationId = "ConfirmPortableRecoveryPassword"
            };
            var cancel = new Button
            {
                Text = "Cancel",
                AutomationId = "CancelPortableRecoveryPassword"
            };
            create.Clicked += ContinueClicked;
            cancel.Clicked += (_, _) => CompleteAsync(null);

            var content = new VerticalStackLayout
            {
                Padding = 24,
                Spacing = 14,
                Children =
                {
                    new Label
                    {
                        Text = confirmPassword
                            ? "Create a recovery password that is different from your CharitySync sign-in password. Store it in a password manager; CharitySync cannot recover it."
                            : "Enter the recovery password that was created with this package.",
                        FontAttributes = FontAttributes.Bold
                    },
                    new Label
                    {
                        Text = "Use 12 to 256 characters."
                    },
                    _password
                }
            };
            if (_confirmation is not null)
                content.Children.Add(_confirmation);
            content.Children.Add(_validation);
            content.Children.Add(new HorizontalStackLayout
            {
                Spacing = 12,
                Children = { cancel, create }
            });
            Content = new ScrollView { Content = content };

            // Token callbacks can run on any thread, so completion is posted to the main thread,
            // where the entries and navigation are used.
            if (cancellationToken.CanBeCanceled)
            {
                cancellationToken.Register(() =>
                    MainThread.BeginInvokeOnMainThread(() => CompleteAsync(null)));
            }
        }

        public Task<string?> Result => _completion.Task;

        protected override bool OnBackButtonPressed()
        {
            CompleteAsync(null);
            // Returning true stops the default back navigation; CompleteAsync sets a null result
            // and pops the modal itself.
            return true;
        }

        private void ContinueClicked(object? sender, EventArgs args)
        {
            string value = _password.Text ?? string.Empty;
            // An empty entry counts as length 0. For example, an 11-character password is rejected
            // and the page stays open.
            if (value.Length is < 12 or > 256)
            {
                ShowValidation("Use 12 to 256 characters.");
                return;
            }
            // The ordinal comparison is exact in case and culture. A null confirmation never
            // equals the value, which is at least 12 characters long.
            if (_confirmation is not null && !string.Equals(
                    value,
                    _confirmation.Text,
                    StringComparison.Ordinal))
            {
                ShowValidation("The recovery passwords do not match.");
                return;
            }
            CompleteAsync(value);
        }

        private void ShowValidation(string message)
        {
            _validation.Text = message;
            _validation.IsVisible = true;
        }

        private async void CompleteAsync(string? result)
        {
            if (Interlocked.Exchange(ref _completed, 1) != 0)
                return;
            // The entries are cleared before the result is published, so the password text does
            // not stay in the controls.
            _password.Text = string.Empty;
            if (_confirmation is not null)
                _confirmation.Text = string.Empty;
            // The result is set before popping, so the caller is unblocked even if navigation
            // throws below.
            _completion.TrySetResult(result);

            try
            {
                // The page is popped only when it sits directly on the modal stack, or when it is
                // the current page of the NavigationPage at the top, as ShowAsync pushes it.
                if (Navigation.ModalStack.Contains(this))
                {
                    await Navigation.PopModalAsync().ConfigureAwait(false);
                }
                else if (Navigation.ModalStack.LastOrDefault()
                    is NavigationPage { CurrentPage: var currentPage }
                    && ReferenceEquals(currentPage, this))
                {
                    await Navigation.PopModalAsync().ConfigureAwait(false);
                }
            }
            catch
            {
                // Completion has already unblocked the caller.
            }
        }
    }
}
