/*
 * Guides a verified, signed-in user through buying a paid plan and then creating an organization
 * with an unused paid license. Each operation captures the current Scope before its first await
 * and checks it with Current after every await, so results that arrive after sign-out or
 * deactivation are dropped. Requests are saved locally as commands before they are sent, then kept
 * as pending until the server result is recorded as proof. ReloadAsync re-reads the pending
 * commands, the latest provision result and the server context, and SetContext rebuilds the lists
 * while keeping earlier selections. ActivateAsync must run before any command can execute, and
 * every input change calls NotifyState to re-evaluate the computed state.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CharitySync.Data.Entities;
using CharitySync.Helpers;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CharitySync.ViewModels;

public partial class PaidOrganizationSetupViewModel : ObservableObject
{
    private readonly IPaidOrganizationSetupGateway gateway;
    /// <summary>
    /// Local store of request commands: each is saved before it is sent and later gets an outcome
    /// and the server response recorded as proof.
    /// </summary>
    private readonly ICommerceSetupCommandStore commands;
    private readonly IFirebaseUserSession firebase;
    private readonly IAccountOnboardingService onboarding;
    private readonly IPaidCheckoutLauncher launcher;
    private readonly IConfirmationDialogService dialogs;
    /// <summary>
    /// Identity the current activation is bound to, null while deactivated; operations hold their
    /// own copy and compare it with this field through Current.
    /// </summary>
    private Scope? _scope;
    /// <summary>
    /// Cancelled and disposed on each Deactivate, so awaits still running for the previous
    /// activation are cancelled or have their results discarded.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Incremented on both activation and deactivation, so a Scope whose Generation no longer
    /// matches is stale even if the same user signs back in.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Set around every command; CanRefresh depends on it, so the other commands are disabled while
    /// one runs.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Last server context accepted by SetContext; null until the first successful load.
    /// </summary>
    private PaidSetupContext? _context;
    /// <summary>
    /// Saved commands still awaiting a final server result, rebuilt from the store on each reload;
    /// while it has any entry, new purchases and organizations are blocked.
    /// </summary>
    private readonly List<CommerceSetupCommandEntity> _pending = new();
    /// <summary>
    /// Parsed response of the latest Accepted provision command, one of the sources
    /// ReadyOrganizationId checks.
    /// </summary>
    private LicensedOrganizationResult? _created;

    public PaidOrganizationSetupViewModel(
        IPaidOrganizationSetupGateway gateway,
        ICommerceSetupCommandStore commands,
        IFirebaseUserSession firebase,
        IAccountOnboardingService onboarding,
        IPaidCheckoutLauncher launcher,
        IConfirmationDialogService dialogs)
    {
        this.gateway = gateway;
        this.commands = commands;
        this.firebase = firebase;
        this.onboarding = onboarding;
        this.launcher = launcher;
        this.dialogs = dialogs;
        Status = new OperationStatus();
        Tiers = new ObservableCollection<AccountOnboardingTier>();
        Purchases = new ObservableCollection<PaidPurchaseChoice>();
        AvailableLicenses = new ObservableCollection<PaidLicenseChoice>();
    }

    public OperationStatus Status { get; }
    public ObservableCollection<AccountOnboardingTier> Tiers { get; }
    public ObservableCollection<PaidPurchaseChoice> Purchases { get; }
    public ObservableCollection<PaidLicenseChoice> AvailableLicenses { get; }
    public bool IsBusy => _busy;
    /// <summary>
    /// The state properties check Current, so a stale or signed-out session shows no data even
    /// before Deactivate has cleared the fields.
    /// </summary>
    public bool HasContext => Current(_scope) && _context is not null;
    public bool IsTestMode => HasContext && _context!.Mode == "test";
    public bool CanRefresh => !_busy && Current(_scope);
    public bool HasPendingRequest => Current(_scope) && _pending.Count > 0;
    public bool CanCheckSaved => CanRefresh && HasPendingRequest;
    public bool HasPreviousPurchase => HasContext && (_context!.Orders.Count > 0 || _context.Licenses.Count > 0);
    /// <summary>
    /// Purchase editing needs no pending request, a server context that allows purchases, and a
    /// mode other than disabled.
    /// </summary>
    public bool CanEditPurchase => CanRefresh && !HasPendingRequest && _context?.Capabilities.Purchase == true && _context.Mode != "disabled";

    /// <summary>
    /// An existing order in Created, CheckoutReady or PaymentPending blocks a new one, and after
    /// any earlier order or license the user must also set AdditionalPurchaseAcknowledged. Example:
    /// one Paid order with the acknowledgement unset gives false.
    /// </summary>
    public bool CanStartPurchase => CanEditPurchase && SelectedTier is not null && !_context!.Orders.Any(order => order.Status is "Created" or "CheckoutReady" or "PaymentPending")
        && (!HasPreviousPurchase || AdditionalPurchaseAcknowledged);

    public bool CanVerifyPayment => CanRefresh && SelectedPurchase is not null;

    /// <summary>
    /// Only a CheckoutReady order whose URL passes HostedUrl and whose expiry, in Unix
    /// milliseconds, is still later than now can be reopened; an order with no expiry cannot.
    /// </summary>
    public bool CanOpenCheckout => CanRefresh && SelectedPurchase?.Order.Status == "CheckoutReady"
        && PaidOrganizationSetupGateway.HostedUrl(SelectedPurchase.Order.CheckoutUrl)
        && SelectedPurchase.Order.CheckoutExpiresAtUtc is { } expires
        && expires > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Organization editing also needs a selected license.
    /// </summary>
    public bool CanEditOrganization => CanRefresh && !HasPendingRequest && _context?.Capabilities.CreateOrganization == true
        && _context.Mode != "disabled" && SelectedLicense is not null;

    /// <summary>
    /// ValidOrganization serializes a throwaway request, so the check applies the same rules as the
    /// real request.
    /// </summary>
    public bool CanCreateOrganization => CanEditOrganization && ValidOrganization();

    /// <summary>
    /// Looks for a Ready organization in this order: the selected purchase, then the latest
    /// accepted provision response, then the first Ready order in the context that has an
    /// organization id.
    /// </summary>
    private string? ReadyOrganizationId => SelectedPurchase?.Order.AuthSetupStatus == "Ready" ? SelectedPurchase.Order.OrganizationId
        : _created?.AuthSetupStatus == "Ready" ? _created.OrganizationId
        : _context?.Orders.FirstOrDefault(order => order.AuthSetupStatus == "Ready" && order.OrganizationId is not null)?.OrganizationId;

    public bool HasCreatedOrganization => Current(_scope) && ReadyOrganizationId is not null;

    public string AccountEmail => Current(_scope) ? onboarding.Current?.Identity.Email ?? string.Empty : string.Empty;

    /// <summary>
    /// Message is chosen in order: no context, disabled mode, test mode (with a note when purchases
    /// are off), then live mode with or without purchases.
    /// </summary>
    public string Availability => !HasContext ? "Refresh to check secure checkout availability."
        : _context!.Mode == "disabled" ? "Purchasing and new organization setup are not enabled on this server. Your existing organization sign-in is still available."
        : _context.Mode == "test" ? "Test mode: checkout uses sandbox payments. No real payment should be made in this mode." + (_context.Capabilities.Purchase ? "" : " New purchases are currently unavailable; you can check existing purchases and eligible licenses.")
        : _context.Capabilities.Purchase ? "Secure checkout is available. Only verified payment creates a license; a browser success page does not confirm payment."
        : "New purchases are currently unavailable on this server. You can check existing purchases and eligible licenses.";

    /// <summary>
    /// The price is divided by 100 and formatted with the en-US culture whatever the device locale,
    /// so a value of 2500 shows as $25.00.
    /// </summary>
    public string SelectedPrice => SelectedTier is null ? "Choose your member capacity."
        : (PaidOrganizationSetupGateway.Price(SelectedTier, SelectedModules()) / 100m).ToString("C2", CultureInfo.GetCultureInfo("en-US")) + "/month in USD. Includes one organization and ten named managing users. Taxes, SMS and separately disclosed charges are additional.";

    /// <summary>
    /// One line per pending command: a Checkout, a Provision that already has a stored server
    /// response, or a Provision still waiting for one.
    /// </summary>
    public string PendingSummary => HasPendingRequest ? string.Join(Environment.NewLine, _pending.Select(row =>
        row.Kind == "Checkout" ? "Purchase request " + row.CommandId + " needs its exact server result. Do not start another subscription."
        : row.ServerResponseJson is not null ? "Your organization was created; its original access setup still needs confirmation."
        : "Organization request " + row.CommandId + " needs its exact server result. Its license will not be reused.")) : string.Empty;

    public string CompletedSummary => !HasCreatedOrganization ? string.Empty
        : "Your organization is ready. Return to organization sign-in using " + AccountEmail + ". Organization: " + ReadyOrganizationId + ".";

    public string PurchaseSummary => HasContext && Purchases.Count == 0 ? "No purchase orders were found for this account."
        : "Choose a purchase to resume checkout or explicitly check its payment status. Refreshing never starts another subscription.";

    public string LicenseSummary => HasContext && AvailableLicenses.Count == 0 ? "No current, unused paid license is available. Complete payment, then check purchase status."
        : "Choose an unused paid license. Creating an organization permanently assigns that license to it.";

    /// <summary>
    /// Each observable property below has a matching partial change handler at the end of the class
    /// that calls NotifyState.
    /// </summary>
    [ObservableProperty]
    public partial AccountOnboardingTier? SelectedTier { get; set; }

    [ObservableProperty]
    public partial PaidPurchaseChoice? SelectedPurchase { get; set; }

    [ObservableProperty]
    public partial PaidLicenseChoice? SelectedLicense { get; set; }

    [ObservableProperty]
    public partial bool IncludeMessaging { get; set; }

    [ObservableProperty]
    public partial bool IncludeFinance { get; set; }

    [ObservableProperty]
    public partial bool IncludeOperations { get; set; }

    [ObservableProperty]
    public partial bool AdditionalPurchaseAcknowledged { get; set; }

    /// <summary>
    /// Name, address and owner fields are trimmed only when the provision request is built, and
    /// compared untrimmed in OrganizationSignature.
    /// </summary>
    [ObservableProperty]
    public partial string OrganizationName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string City { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string State { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string FirstName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string LastName { get; set; } = string.Empty;

    public async Task ActivateAsync()
    {
        // Resets first, so a repeated activation never mixes state from two sessions.
        Deactivate();
        var uid = firebase.UserId;
        var revision = firebase.SessionRevision;
        // The uid must pass Key, onboarding must own this uid at this session revision, and the
        // email must be verified; otherwise only a warning is shown and no scope exists, leaving
        // every command disabled.
        if (!PaidOrganizationSetupGateway.Key(uid) || !onboarding.OwnsSession(uid!, revision) || onboarding.Current?.Identity.EmailVerified != true)
        {
            Status.ShowWarning("Sign in to verified account setup before purchasing or creating an organization.");
            return;
        }
        // Incremented after Deactivate's own increment, making this the only scope Current
        // accepts.
        _scope = new Scope(++_generation, uid!, revision);
        _cancellation = new CancellationTokenSource();
        // CanRefresh holds here because Deactivate just cleared _busy and the scope and token are
        // new.
        await RefreshAsync();
    }

    public void Deactivate()
    {
        // Makes any scope held by a running operation stale before its token is cancelled, so its
        // later Current checks fail.
        _generation++;
        _scope = null;
        _cancellation?.Cancel();
        _cancellation?.Dispose();
        _cancellation = null;
        _context = null;
        _pending.Clear();
        _created = null;
        Tiers.Clear();
        Purchases.Clear();
        AvailableLicenses.Clear();
        SelectedTier = null;
        SelectedPurchase = null;
        SelectedLicense = null;
        IncludeMessaging = IncludeFinance = IncludeOperations = AdditionalPurchaseAcknowledged = false;
        OrganizationName = City = State = FirstName = LastName = string.Empty;
        // Cleared here because a stale operation's finally block skips Busy(false).
        _busy = false;
        Status.Clear();
        NotifyState();
    }

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        // Captured before the first await; later checks compare this copy against the live field.
        var scope = _scope;
        if (!CanRefresh || scope is null) return;
        Busy(true, "Loading your purchase and license status…");
        try
        {
            await ReloadAsync(scope, _cancellation!.Token);
            // The wording depends on whether the reload found saved requests still waiting for a
            // result.
            if (Current(scope)) Status.Complete(HasPendingRequest ? "Check your saved request before starting another purchase or organization." : "Purchase status is up to date. No checkout or charge was started by this refresh.");
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // OutOfMemoryException propagates; any other error is shown only while the scope is
            // still current, and Busy is cleared the same way.
            if (Current(scope)) Status.Fail(Failure(error));
        }
        finally { if (Current(scope)) Busy(false); }
    }

    [RelayCommand(CanExecute = nameof(CanVerifyPayment))]
    private async Task VerifyPaymentAsync()
    {
        var scope = _scope;
        // Read before the await so the order checked is the one selected when the command started.
        var orderId = SelectedPurchase?.Order.OrderId;
        if (!CanVerifyPayment || scope is null || orderId is null) return;
        Busy(true, "Checking this purchase with the payment server…");
        try
        {
            // Asks about this one order with the second argument true, where ReloadAsync passes
            // false; the returned context replaces the whole view and keeps this order selected.
            var context = await gateway.GetContextAsync(orderId, true, _cancellation!.Token);
            if (!Current(scope)) return;
            SetContext(context, orderId);
            // Refreshes the Firebase session when this order's access setup is Ready; the scope is
            // checked again after this await before any status is written.
            if (SelectedPurchase?.Order.AuthSetupStatus == "Ready")
                await firebase.ForceRefreshAsync(_cancellation.Token);
            if (!Current(scope)) return;
            // Message precedence: a ready organization, then a Paid order, then a payment not yet
            // confirmed.
            Status.Complete(HasCreatedOrganization ? "Your original organization setup is ready. Return to organization sign-in; any locally saved request can still be checked for its exact receipt."
                : SelectedPurchase?.Order.Status == "Paid" ? "Payment has been verified. Choose its unused license to create your organization."
                : "The server has not confirmed a usable payment yet. Your original purchase remains available; no new subscription was started.");
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            if (Current(scope)) Status.Fail(Failure(error));
        }
        finally { if (Current(scope)) Busy(false); }
    }

    [RelayCommand(CanExecute = nameof(CanOpenCheckout))]
    private async Task OpenCheckoutAsync()
    {
        var scope = _scope;
        var url = SelectedPurchase?.Order.CheckoutUrl;
        if (!CanOpenCheckout || scope is null || url is null) return;
        Busy(true, "Opening your existing secure checkout…");
        try
        {
            // Opens the URL already stored on the order; no new checkout request is made.
            await launcher.OpenAsync(url, _cancellation!.Token);
            if (Current(scope)) Status.Complete("Complete checkout in your browser, then select Check payment status here. The browser page itself does not verify payment.");
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            if (Current(scope)) Status.Fail(Failure(error));
        }
        finally { if (Current(scope)) Busy(false); }
    }

    [RelayCommand(CanExecute = nameof(CanStartPurchase))]
    private async Task StartPurchaseAsync()
    {
        var scope = _scope;
        if (!CanStartPurchase || scope is null) return;
        // A fresh ULID-based command id is made for each attempt, and the intent is Additional
        // when any earlier order or license exists, the same case in which CanStartPurchase
        // required the acknowledgement.
        var request = new PaidCheckoutRequest(1, "checkout-" + UlidGenerator.NewUlid(), "2026-10-24-draft-1", SelectedTier!.TierId, SelectedModules(), HasPreviousPurchase ? "Additional" : "Initial");
        // Snapshot of the plan inputs taken before the dialog, compared afterwards so that a plan
        // edited while the dialog was open is not sent.
        var signature = PurchaseSignature();
        Busy(true, "Reviewing your purchase request…");
        try
        {
            // Cancelling the dialog, or the session changing while it is open, ends the command
            // without saving anything.
            if (!await dialogs.ConfirmAsync("Continue to secure checkout", SelectedPrice + (request.PurchaseIntent == "Additional" ? " This is a deliberate new purchase for another organization and may create a separate monthly subscription." : "") + (IsTestMode ? " This server is in test mode; use sandbox payment details only." : ""), "Continue", "Cancel") || !Current(scope)) return;
            if (signature != PurchaseSignature())
            {
                Status.ShowWarning("The plan changed during confirmation. Review it again before continuing.");
                return;
            }
            // The serialized payload is what gets stored and what any later resend uses unchanged.
            var command = NewCommand(scope, "Checkout", request.CommandId, PaidOrganizationSetupGateway.SerializeCheckout(request));
            await SaveAndSendAsync(command, scope, _cancellation!.Token);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            if (Current(scope)) Status.Fail(Failure(error));
        }
        finally { if (Current(scope)) Busy(false); }
    }

    [RelayCommand(CanExecute = nameof(CanCreateOrganization))]
    private async Task CreateOrganizationAsync()
    {
        var scope = _scope;
        if (!CanCreateOrganization || scope is null) return;
        var request = ProvisionRequest("organization-" + UlidGenerator.NewUlid());
        // Snapshot of license and form fields, compared after the dialog like the purchase
        // signature.
        var signature = OrganizationSignature();
        Busy(true, "Reviewing organization setup…");
        try
        {
            // Cancelling, or a session change during the dialog, ends the command before anything
            // is saved.
            if (!await dialogs.ConfirmAsync("Create your organization", "Create " + request.Organization.Name + " with this paid license? It will be permanently assigned to this organization. Your named owner account uses one of its ten managing-user places.", "Create organization", "Cancel") || !Current(scope)) return;
            if (signature != OrganizationSignature())
            {
                Status.ShowWarning("Organization details changed during confirmation. Review them again before creating it.");
                return;
            }
            var command = NewCommand(scope, "Provision", request.CommandId, PaidOrganizationSetupGateway.SerializeProvision(request));
            await SaveAndSendAsync(command, scope, _cancellation!.Token);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            if (Current(scope)) Status.Fail(Failure(error));
        }
        finally { if (Current(scope)) Busy(false); }
    }

    [RelayCommand(CanExecute = nameof(CanCheckSaved))]
    private async Task CheckSavedAsync()
    {
        var scope = _scope;
        if (!CanCheckSaved || scope is null) return;
        // The first pending command is resent with its original id and payload; no new command is
        // created.
        var command = _pending[0];
        Busy(true, "Checking only the exact saved request…");
        try { await SendSavedAsync(command, scope, _cancellation!.Token); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            if (Current(scope)) Status.Fail(Failure(error));
        }
        finally { if (Current(scope)) Busy(false); }
    }

    /// <summary>
    /// Persists before sending, so an interrupted call still leaves a saved command that CheckSaved
    /// can resend; the command joins _pending, blocking new requests, before the network call.
    /// </summary>
    private async Task SaveAndSendAsync(CommerceSetupCommandEntity command, Scope scope, CancellationToken token)
    {
        await commands.SaveAsync(command, token);
        if (!Current(scope)) return;
        _pending.Add(command);
        NotifyState();
        await SendSavedAsync(command, scope, token);
    }

    private async Task SendSavedAsync(CommerceSetupCommandEntity command, Scope scope, CancellationToken token)
    {
        try
        {
            // Any kind other than Checkout is treated as a provision request.
            if (command.Kind == "Checkout")
            {
                // Uid and revision come from the scope, not the live session, tying the request to
                // the session that created it.
                var response = await gateway.CreateCheckoutAsync(command.PayloadJson, scope.Uid, scope.Revision, token);
                if (!Current(scope)) return;
                // The checkout response is stored as proof with outcome Accepted before the view
                // is reloaded.
                await commands.RecordProofAsync(command, "Accepted", PaidOrganizationSetupGateway.SerializeCheckout(response), token);
                // Passing the new order id makes SetContext select the order just created.
                await ReloadAsync(scope, token, response.OrderId);
                if (Current(scope)) Status.Complete("Secure checkout is ready. Opening the browser does not verify payment or create a license; check the server status after completing payment.");
            }
            else
            {
                var response = await gateway.CreateOrganizationAsync(command.PayloadJson, scope.Uid, scope.Revision, token);
                if (!Current(scope)) return;
                // Access setup still Pending keeps the request pending with its proof; only Ready completes it.
                await commands.RecordProofAsync(command, response.AuthSetupStatus == "Ready" ? "Accepted" : "Pending", PaidOrganizationSetupGateway.SerializeProvision(response), token);
                // The reload re-reads the latest provision, so _created and ReadyOrganizationId
                // reflect this response.
                await ReloadAsync(scope, token);
                if (Current(scope)) Status.Complete("Organization setup was completed exactly once. Its license is now permanently assigned to this organization. Return to organization sign-in to use its owner access.");
            }
        }
        catch (PaidSetupException error) when (error.ProofJson is not null)
        {
            // The stored outcome is the server's own refusal of this exact request, passed
            // through JsonLimit.
            await commands.RecordProofAsync(command, "Rejected", PaidOrganizationSetupGateway.JsonLimit(error.ProofJson), token);
            // Removes the refused command from the in-memory list at once; the reload that follows
            // rebuilds the list from the store.
            if (Current(scope)) _pending.RemoveAll(pending => pending.CommandId == command.CommandId);
            if (Current(scope)) { await ReloadAsync(scope, token); Status.Fail(Failure(error)); }
        }
    }

    /// <summary>
    /// All three reads finish before any state changes, and nothing is applied if the scope went
    /// stale meanwhile, so the view never mixes data from two sessions.
    /// </summary>
    private async Task ReloadAsync(Scope scope, CancellationToken token, string? orderId = null)
    {
        var pending = await commands.GetPendingAsync(scope.Uid, token);
        var latestProvision = await commands.GetLatestAsync(scope.Uid, "Provision", token);
        var context = await gateway.GetContextAsync(orderId, false, token);
        if (!Current(scope)) return;
        _pending.Clear();
        _pending.AddRange(pending);
        // Set only from an Accepted provision with a stored response; a latest provision that is
        // Pending, Rejected or has no response clears it.
        _created = latestProvision?.Outcome == "Accepted" && latestProvision.ServerResponseJson is not null
            ? PaidOrganizationSetupGateway.Deserialize<LicensedOrganizationResult>(latestProvision.ServerResponseJson, true) : null;
        SetContext(context, orderId);
    }

    private void SetContext(PaidSetupContext context, string? orderId = null)
    {
        // Runs before any state is touched, so if it throws the previous context stays shown.
        PaidOrganizationSetupGateway.ValidateContext(context);
        // Previous selections are remembered by id because the lists are rebuilt with new choice
        // objects.
        var selectedTier = SelectedTier?.TierId;
        // An explicit order id takes precedence over the current selection.
        var selectedOrder = orderId ?? SelectedPurchase?.Order.OrderId;
        var selectedLicense = SelectedLicense?.License.LicenseId;
        _context = context;
        Tiers.Clear();
        foreach (var tier in context.Catalog) Tiers.Add(tier);
        Purchases.Clear();
        // Newest orders come first, so the fallback selection is the most recent order.
        foreach (var order in context.Orders.OrderByDescending(order => order.CreatedAtUtc)) Purchases.Add(new PaidPurchaseChoice(order));
        AvailableLicenses.Clear();
        // Only licenses that are Paid, current, Active and not assigned to an organization can be
        // chosen.
        foreach (var license in context.Licenses.Where(license => license.Source == "Paid" && license.IsCurrent && license.Status == "Active" && license.AssignedOrganizationId is null))
            AvailableLicenses.Add(new PaidLicenseChoice(license));
        // Falls back to the first entry, or to null when the list is empty.
        SelectedTier = Tiers.FirstOrDefault(tier => tier.TierId == selectedTier) ?? Tiers.FirstOrDefault();
        SelectedPurchase = Purchases.FirstOrDefault(order => order.Order.OrderId == selectedOrder) ?? Purchases.FirstOrDefault();
        SelectedLicense = AvailableLicenses.FirstOrDefault(license => license.License.LicenseId == selectedLicense) ?? AvailableLicenses.FirstOrDefault();
        NotifyState();
    }

    /// <summary>
    /// Null-safe trim of each field, so a null field becomes an empty string; any further rules are
    /// left to the serializer.
    /// </summary>
    private LicensedOrganizationRequest ProvisionRequest(string commandId) => new(1, commandId, SelectedLicense!.License.LicenseId,
        new LicensedOrganizationDetails(OrganizationName?.Trim() ?? string.Empty, City?.Trim() ?? string.Empty, State?.Trim() ?? string.Empty),
        new LicensedOrganizationOwner(FirstName?.Trim() ?? string.Empty, LastName?.Trim() ?? string.Empty));

    private bool ValidOrganization()
    {
        if (SelectedLicense is null) return false;
        // Builds a request with the placeholder id "validation" and tries to serialize it; only
        // InvalidOperationException counts as invalid, and other exceptions propagate.
        try { PaidOrganizationSetupGateway.SerializeProvision(ProvisionRequest("validation")); return true; } catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// The people module is always included, while unticked modules become null and are dropped by
    /// OfType. Example: only finance ticked gives people,finance.
    /// </summary>
    private IReadOnlyList<string> SelectedModules() => new[] { "people", IncludeMessaging ? "messaging" : null, IncludeFinance ? "finance" : null, IncludeOperations ? "operations" : null }.OfType<string>().ToArray();
    /// <summary>
    /// Includes HasPreviousPurchase and Mode, so a change in purchase intent or server mode also
    /// invalidates a confirmation.
    /// </summary>
    private string PurchaseSignature() => $"{SelectedTier?.TierId}|{string.Join(',', SelectedModules())}|{HasPreviousPurchase}|{AdditionalPurchaseAcknowledged}|{_context?.Mode}";
    private string OrganizationSignature() => $"{SelectedLicense?.License.LicenseId}|{OrganizationName}|{City}|{State}|{FirstName}|{LastName}";
    /// <summary>
    /// CreatedUtc is stored in Unix milliseconds, the same unit used for checkout expiry.
    /// </summary>
    private static CommerceSetupCommandEntity NewCommand(Scope scope, string kind, string id, string json) => new() { CommandId = id, ActorUid = scope.Uid, Kind = kind, PayloadJson = json, CreatedUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
    /// <summary>
    /// A scope is live only if it is the same object as _scope with the current generation,
    /// Firebase still reports the same user and revision, onboarding still owns that session, and
    /// the token exists and is not cancelled.
    /// </summary>
    private bool Current(Scope? scope) => scope is not null && ReferenceEquals(scope, _scope) && scope.Generation == _generation && firebase.UserId == scope.Uid && firebase.SessionRevision == scope.Revision && onboarding.OwnsSession(scope.Uid, scope.Revision) && _cancellation?.IsCancellationRequested == false;
    /// <summary>
    /// Passing a message starts a new status; Busy(false) leaves the last status text in place.
    /// </summary>
    private void Busy(bool value, string? message = null) { _busy = value; if (message is not null) Status.Begin(message); NotifyState(); }
    /// <summary>
    /// The computed properties raise no notifications of their own, so this raises all of them and
    /// re-queries every command's CanExecute.
    /// </summary>
    private void NotifyState()
    {
        foreach (var property in new[] { nameof(IsBusy), nameof(HasContext), nameof(IsTestMode), nameof(CanRefresh), nameof(HasPendingRequest), nameof(CanCheckSaved), nameof(HasPreviousPurchase), nameof(CanEditPurchase), nameof(CanStartPurchase), nameof(CanVerifyPayment), nameof(CanOpenCheckout), nameof(CanEditOrganization), nameof(CanCreateOrganization), nameof(HasCreatedOrganization), nameof(AccountEmail), nameof(Availability), nameof(SelectedPrice), nameof(PendingSummary), nameof(CompletedSummary), nameof(PurchaseSummary), nameof(LicenseSummary) }) OnPropertyChanged(property);
        RefreshCommand.NotifyCanExecuteChanged(); VerifyPaymentCommand.NotifyCanExecuteChanged(); OpenCheckoutCommand.NotifyCanExecuteChanged(); StartPurchaseCommand.NotifyCanExecuteChanged(); CreateOrganizationCommand.NotifyCanExecuteChanged(); CheckSavedCommand.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// Only PaidSetupException and InvalidOperationException messages are shown, after
    /// DiagnosticPrivacy.Sanitize; cancellation and every other error get fixed wording.
    /// </summary>
    private static string Failure(Exception error) => error is PaidSetupException or InvalidOperationException ? DiagnosticPrivacy.Sanitize(error.Message) : error is OperationCanceledException ? "The request was interrupted. Check its saved details before starting another purchase or organization." : "The server could not confirm this operation. Check the exact saved request when online; do not start a duplicate purchase or organization.";
    /// <summary>
    /// Each input change re-evaluates every gate, so for example editing a name field can enable
    /// Create organization.
    /// </summary>
    partial void OnSelectedTierChanged(AccountOnboardingTier? value) => NotifyState();
    partial void OnSelectedPurchaseChanged(PaidPurchaseChoice? value) => NotifyState();
    partial void OnSelectedLicenseChanged(PaidLicenseChoice? value) => NotifyState();
    partial void OnIncludeMessagingChanged(bool value) => NotifyState();
    partial void OnIncludeFinanceChanged(bool value) => NotifyState();
    partial void OnIncludeOperationsChanged(bool value) => NotifyState();
    partial void OnAdditionalPurchaseAcknowledgedChanged(bool value) => NotifyState();
    partial void OnOrganizationNameChanged(string value) => NotifyState();
    partial void OnCityChanged(string value) => NotifyState();
    partial void OnStateChanged(string value) => NotifyState();
    partial void OnFirstNameChanged(string value) => NotifyState();
    partial void OnLastNameChanged(string value) => NotifyState();
    /// <summary>
    /// Current compares it by reference as well as by Generation, so record value equality alone
    /// never makes a scope current.
    /// </summary>
    private sealed record Scope(long Generation, string Uid, long Revision);
}
