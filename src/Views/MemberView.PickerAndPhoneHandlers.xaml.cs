/*
 * Sends picker choices on the member page to view-model commands, and reformats the phone entry as
 * the user types into a "(XXX) XXX-XXXX" display while storing only the digits on the view model's
 * member. The phone handler uses the shared _formattingPhone flag to ignore the TextChanged event
 * raised by its own Text assignment.
 */
using CharitySync.ViewModels;
using System.Linq;
using System;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace CharitySync.Views;

public partial class MemberView : ContentPage
{
    private void OnCarrierSelected(object sender, EventArgs e)
    {
        var picker = (Picker)sender;
        // A cleared selection (null) sends no command, so clearing the picker never pushes null to
        // the view model.
        if (picker.SelectedItem != null)
        {
            _viewModel?.UpdateMemberCarrierCommand.Execute(picker.SelectedItem);
        }
    }

    private void OnTypeOfPhoneSelected(object sender, EventArgs e)
    {
        var picker = (Picker)sender;
        if (picker.SelectedItem != null)
        {
            _viewModel?.UpdateTypeOfPhoneCommand.Execute(picker.SelectedItem);
        }
    }

    private void OnMembershipDefinitionSelected(object sender, EventArgs e)
    {
        var picker = (Picker)sender;
        if (picker.SelectedItem != null)
        {
            _viewModel?.UpdateMembershipDefinitionCommand.Execute(picker.SelectedItem);
        }
    }

    private void OnPhoneTextChanged(object sender, TextChangedEventArgs e)
    {
        // Setting entry.Text below raises this event again, and this guard stops that nested call
        // from reformatting.
        if (_formattingPhone) return;

        try
        {
            _formattingPhone = true;
            var entry = (Entry)sender;
            var text = entry.Text ?? string.Empty;

            // Keep digits only, limit to 10
            var digits = new string(text.Where(char.IsDigit).ToArray());
            // A leading "+" marks a country code, so only the last ten digits are the local number.
            if (text.TrimStart().StartsWith('+') && digits.Length > 10) digits = digits.Substring(digits.Length - 10);
            // Without a leading "+", the first ten digits are kept instead, so extra typed digits
            // are dropped.
            if (digits.Length > 10) digits = digits.Substring(0, 10);

            // Example: "55512" gives "(555) 12", and "5551234567" gives "(555) 123-4567".
            var formatted = digits.Length == 0
                ? string.Empty
                : digits.Length <= 3
                    ? $"({digits}"
                    : digits.Length <= 6
                        ? $"({digits.Substring(0, 3)}) {digits.Substring(3)}"
                        : $"({digits.Substring(0, 3)}) {digits.Substring(3, 3)}-{digits.Substring(6)}";

            if (entry.Text != formatted)
            {
                var caret = entry.CursorPosition;
                entry.Text = formatted;

                // The caret moves by the change in length and is clamped to the text. Example:
                // typing "5551" with the caret at 4 gives "(555) 1", which is three characters
                // longer, so the caret lands at 7.
                entry.CursorPosition = Math.Max(0, Math.Min(formatted.Length, caret + (formatted.Length - text.Length)));
            }

            // Keep ViewModel/Domain User property numeric digits only
            if (_viewModel?.MemberView != null &&
                _viewModel.MemberView.PhoneNumber != digits)
            {
                _viewModel.MemberView.PhoneNumber = digits;
            }
        }
        finally
        {
            // The flag is reset even if formatting throws, so later edits are still formatted.
            _formattingPhone = false;
        }
    }
}
