/*
 * Declares an empty private nested class inside the BankAccountView page, holding no state or
 * behaviour.
 */
using System.Net.Http.Json;
using CharitySync.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage {
    private sealed partial class DisplayClass {
        public DisplayClass() {
        }
    }
}
