/*
 * Drives the licensing screen for one organization: it loads the server's license context, lets a
 * manager draft a pilot or migration grant, and has the server preview it against current counts
 * after a password check. The grant is sent only once the manager confirms. Each activation stamps
 * a Scope with a new generation, and every await is followed by Current(scope), so results that
 * arrive after deactivation, an organization switch or a sign-in change are dropped. A confirmed
 * request is saved locally as a pending command before it is transmitted, so an uncertain result
 * can be retried later with the same command ID and payload. The usual order is ActivateAsync,
 * RefreshAsync, PreviewAsync, then IssueAsync; ConfirmSavedAsync replaces the last step while a
 * command is pending.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CharitySync.Services;
using CharitySync.Data.Entities;
using CharitySync.Helpers;
using System.Text.Json;

namespace CharitySync.ViewModels;

public partial class OrganizationLicensingViewModel : ObservableObject {
    private readonly IOrganizationLicensingGateway gateway;
    private readonly IOrganizationLicensingSession session;
    private readonly IOrganizationLicenseCommandStore commands;
    private readonly IConfirmationDialogService dialogs;
    /// <summary>
    /// Identity and generation stamp of the active organization session; null before activation and
    /// after Deactivate.
    /// </summary>
    private Scope? _scope;
    /// <summary>
    /// Created per activation and cancelled by Deactivate; the command handlers read its token only
    /// after CanRefresh has confirmed an active scope.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Bumped by ActivateAsync and Deactivate so a Scope captured by an in-flight operation stops
    /// matching.
    /// </summary>
    private long _generation;
    private bool _busy;
    private OrganizationLicenseContext? _context;
    /// <summary>
    /// The server preview the proposal was checked against. It counts as valid only while
    /// _reviewSignature matches the current FormSignature().
    /// </summary>
    private OrganizationLicenseContext? _review;
    private string? _reviewSignature;
    /// <summary>
    /// Locally saved command whose server result is not yet recorded. While set, new proposals are
    /// blocked and only ConfirmSavedAsync can act.
    /// </summary>
    private OrganizationLicenseCommandEntity? _pending;
    [ObservableProperty]
    private bool operatorDetails;
    [ObservableProperty]
    private bool showEvidence;

    /// <summary>
    /// Starts with no scope and an empty tier list; tiers arrive only from a loaded context.
    /// </summary>
    public OrganizationLicensingViewModel(IOrganizationLicensingGateway gateway,
        IOrganizationLicensingSession session,
        IOrganizationLicenseCommandStore commands,
        IConfirmationDialogService dialogs) {
        this.gateway = gateway; this.session = session; this.commands = commands; this.dialogs = dialogs;
        Status = new OperationStatus();
        Tiers = [];
        GrantSources = ["Pilot", "Migration"];
        OrganizationName = "Organization";
        _password = string.Empty;
        _ownerUid = string.Empty;
        _grantSource = "Migration";
        // Default term ends three months after today's UTC date, which falls inside the 365-day
        // window that ValidForm accepts.
        _termEnd = DateTime.UtcNow.Date.AddMonths(3);
        _reason = string.Empty;
        _sourceReferences = string.Empty;
    }

    public OperationStatus Status { get; }
    public ObservableCollection<AccountOnboardingTier> Tiers { get; }
    public IReadOnlyList<string> GrantSources { get; }
    public string OrganizationName { get; private set; }
    [ObservableProperty]
    private string? _password;
    [ObservableProperty]
    private string _ownerUid;
    [ObservableProperty]
    private AccountOnboardingTier? _selectedTier;
    [ObservableProperty]
    private string _grantSource;
    [ObservableProperty]
    private DateTime _termEnd;
    [ObservableProperty]
    private bool _includeMessaging;
    [ObservableProperty]
    private bool _includeFinance;
    [ObservableProperty]
    private bool _includeOperations;
    [ObservableProperty]
    private bool _enableEnforcement;
    [ObservableProperty]
    private bool _enforcementAcknowledged;
    [ObservableProperty]
    private string? _reason;
    [ObservableProperty]
    private string? _sourceReferences;
    public bool IsBusy => _busy;
    /// <summary>
    /// Every state flag is gated by Current(_scope), so the screen shows nothing actionable once
    /// the signed-in user or member no longer matches the scope.
    /// </summary>
    public bool HasStatus => Current(_scope) && _context is not null;
    public bool CanManage => Current(_scope) && _context?.CanManage == true;
    public bool HasPendingCommand => Current(_scope) && _pending is not null;
    /// <summary>
    /// Any edit clears _reviewSignature through InvalidateReview, so an older preview remains
    /// stored but no longer counts as reviewed.
    /// </summary>
    public bool HasReview => Current(_scope) && _review is not null && _reviewSignature == FormSignature();
    public bool ShowOperatorPanel => CanManage && OperatorDetails;
    public bool CanRefresh => !_busy && Current(_scope);
    public bool CanPreview => CanRefresh && CanManage && _pending is null;
    /// <summary>
    /// Clears any previous review and requires a fresh password. It takes the form signature only
    /// after sign-in succeeds, then loads a preview context. SetContext can itself change the form,
    /// for example by dropping a tier that is no longer in the catalog or by forcing enforcement
    /// on. Comparing the signature again afterwards therefore catches both server-driven changes
    /// and user edits made while waiting.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPreview))]
    private async Task PreviewAsync() {
        var scope = _scope;
        if (!CanPreview || scope is null) return;
        var token = _cancellation!.Token;
        Busy(true, "Confirming your sign-in and reviewing current organization counts…");
        _review = null; _reviewSignature = null;
        try {
            if (!await ReauthenticateAsync(scope, token)) return;
            var signature = FormSignature();
            var reviewed = await gateway.GetContextAsync(scope.OrganizationId, preview: true, token);
            if (!Current(scope)) return;
            SetContext(reviewed);
            if (signature != FormSignature()) { Status.ShowWarning("The proposal changed during review. Review it again before confirming."); return; }
            _review = reviewed;
            _reviewSignature = signature;
            Status.Complete("Review the exact counts, limits, modules and inventory issues below before confirming.");
        } catch (Exception error) when (error is not OutOfMemoryException) {
            if (Current(scope)) Status.Fail(SafeFailure(error));
        } finally {
            if (Current(scope)) Busy(false);
        }
    }
    public bool CanRecover => CanRefresh && CanManage && _pending is not null;
    /// <summary>
    /// Paid licenses and pending commands lock the proposal form.
    /// </summary>
    public bool CanEditProposal => CanRefresh && CanManage && _pending is null && _context?.LicenseSummary?.Source != "Paid";
    /// <summary>
    /// Once the server binding enforces, the form cannot switch back to Observe.
    /// </summary>
    public bool CanSwitchEnforcement => CanEditProposal && _context?.Binding?.EnforcementMode != "Enforce";
    /// <summary>
    /// Enabling enforcement additionally needs zero inventory issues, the acknowledgement, and
    /// counts within the tier limits. Reserved seats count toward the user limit: with a limit of
    /// 50, 45 seats plus 6 pending gives 51, which blocks submission.
    /// </summary>
    public bool CanSubmit => CanPreview && HasReview && _review!.Capabilities.CanIssue && ValidForm() &&
        (!EnableEnforcement || (_review.Capabilities.CanEnableEnforcement && _review.Inventory.Issues.Count == 0
        && _review.Inventory.MemberCount <= SelectedTier!.ActivePeopleLimit
        && _review.Inventory.SeatCount + _review.Inventory.PendingSeatCount <= SelectedTier.ManagingUserLimit && EnforcementAcknowledged));
    /// <summary>
    /// A tier ID such as people_250 reads as "Up to 250 members".
    /// </summary>
    public string PlanSummary => HasStatus && _context?.LicenseSummary is { } license
        ? $"{license.TierId.Replace("people_", "Up to ", StringComparison.Ordinal)} members · {license.Status} · {_context.Binding!.EnforcementMode}"
        : "No license has been assigned to this organization.";
    public string ModuleSummary => HasStatus && _context?.LicenseSummary is { } summary
        ? string.Join(", ", summary.Modules.Select(ModuleName)) : "Awaiting an application administrator's review.";
    public string CapacitySummary => HasStatus && _context is { } capacity
        ? $"{capacity.Inventory.MemberCount:N0} active members · {capacity.Inventory.SeatCount:N0} managing users · {capacity.Inventory.PendingSeatCount:N0} reserved seats" : "Refresh to load server-verified counts.";
    public string ValiditySummary => HasStatus && _context?.LicenseSummary is { } term
        ? $"License term ends {DateTimeOffset.FromUnixTimeMilliseconds(term.ValidUntilUtc):MMM d, yyyy HH:mm} UTC. Revision {term.Revision}." : "An account sign-in does not include a license.";
    /// <summary>
    /// Counts come from the review while modules come from the form; the two agree because
    /// HasReview requires the form signature to match.
    /// </summary>
    public string ReviewSummary => _review is { } review && HasReview
        ? $"Reviewed {review.Inventory.MemberCount:N0} members; {review.Inventory.SeatCount:N0} managing users + {review.Inventory.PendingSeatCount:N0} reserved seats. Proposed modules: {string.Join(", ", SelectedModules().Select(ModuleName))}. Expected revision: {review.Binding?.Revision ?? 0}."
        : "Refresh the review after changing the proposal. Only a reviewed, confirmed request can be sent.";
    /// <summary>
    /// Overage is floored at zero. For example, 120 members against a 100-member limit shows 20,
    /// while 80 members shows 0.
    /// </summary>
    public string QuotaSummary => CanManage && _review is { } counts && SelectedTier is { } quota
        ? $"Selected tier: {quota.ActivePeopleLimit:N0} active members and {quota.ManagingUserLimit:N0} managing users (including reservations). Over limit: {Math.Max(0, counts.Inventory.MemberCount - quota.ActivePeopleLimit):N0} members; {Math.Max(0, counts.Inventory.SeatCount + counts.Inventory.PendingSeatCount - quota.ManagingUserLimit):N0} seats."
        : "Choose a tier to review its member and user limits.";
    /// <summary>
    /// Lists at most 40 issues. With 55 issues, the first 40 are shown and a trailing line reports
    /// the remaining 15.
    /// </summary>
    public string InventoryIssues => CanManage && _review is { Inventory.Issues.Count: > 0 } review
        ? string.Join(Environment.NewLine, review.Inventory.Issues.Take(40)) + (review.Inventory.Issues.Count > 40 ? $"{Environment.NewLine}… {review.Inventory.Issues.Count - 40:N0} more issues; inspect the saved inventory evidence." : "")
        : "No inventory issues were reported in the current review.";
    public string InventoryFingerprint => CanManage ? _review?.Inventory.Fingerprint ?? string.Empty : string.Empty;
    public string InventoryEvidence => CanManage && _review is not null
        ? JsonSerializer.Serialize(_review.Inventory, OrganizationLicensingGateway.JsonOptions) : string.Empty;
    public string PendingSummary => HasPendingCommand
        ? Describe(OrganizationLicensingGateway.ParseRequest(_pending!.PayloadJson)) : string.Empty;
    public string PendingEvidence => HasPendingCommand && CanManage ? _pending!.PayloadJson : string.Empty;
    /// <summary>
    /// Paid is checked first, so a paid license shows its own text even when enforcement is also
    /// active.
    /// </summary>
    public string GrantHelp => _context?.LicenseSummary?.Source == "Paid"
        ? "This paid license cannot be edited here. Use the verified billing process when it becomes available."
        : _context?.Binding?.EnforcementMode == "Enforce"
            ? "This organization already enforces its plan. Updates must keep enforcement enabled and preserve the same owner. Existing ownership cannot be transferred here."
            : "Pilot and migration grants cover an existing organization. They do not record a payment or create a new organization. Existing ownership cannot be transferred here.";

    /// <summary>
    /// ShowOperatorPanel depends on this flag, so the derived properties are re-raised.
    /// </summary>
    partial void OnOperatorDetailsChanged(bool value) => NotifyState();
    /// <summary>
    /// Clears all previous state first, then refuses to open unless the organization, member and
    /// user identities all pass ValidIdentity. On success it creates a new scope and cancellation
    /// source before the initial refresh.
    /// </summary>
    public async Task ActivateAsync(string organizationId, string organizationName) {
        Deactivate();
        if (!OrganizationLicensingGateway.ValidIdentity(organizationId) ||
            !OrganizationLicensingGateway.ValidIdentity(session.MemberId) || !OrganizationLicensingGateway.ValidIdentity(session.Uid)) { Status.ShowWarning("Select an organization and sign in before opening its licensing status."); return; }
        OrganizationName = organizationName;
        _scope = new Scope(++_generation, organizationId, session.MemberId!, session.Uid!);
        _cancellation = new CancellationTokenSource();
        NotifyState();
        await RefreshAsync();
    }

    /// <summary>
    /// Increments the generation and cancels the token before resetting the form. In-flight
    /// operations therefore see a stale scope and skip UI updates, though outcome recording in
    /// TransmitAsync still runs without a token.
    /// </summary>
    public void Deactivate() {
        ++_generation; _scope = null; _cancellation?.Cancel(); _cancellation?.Dispose(); _cancellation = null;
        _context = null; _review = null; _reviewSignature = null; _pending = null; Tiers.Clear();
        Password = OwnerUid = Reason = SourceReferences = string.Empty; SelectedTier = null; IncludeMessaging = IncludeFinance = IncludeOperations = EnableEnforcement = EnforcementAcknowledged = false;
        GrantSource = "Migration"; TermEnd = DateTime.UtcNow.Date.AddMonths(3); OperatorDetails = ShowEvidence = false;
        _busy = false; Status.Clear(); NotifyState();
    }

    /// <summary>
    /// Every proposal field that feeds FormSignature invalidates the current review when it
    /// changes.
    /// </summary>
    partial void OnOwnerUidChanged(string value) => InvalidateReview();
    partial void OnSelectedTierChanged(AccountOnboardingTier? value) => InvalidateReview();
    partial void OnGrantSourceChanged(string value) => InvalidateReview();
    partial void OnTermEndChanged(DateTime value) => InvalidateReview();
    partial void OnIncludeMessagingChanged(bool value) => InvalidateReview();
    partial void OnIncludeFinanceChanged(bool value) => InvalidateReview();
    partial void OnIncludeOperationsChanged(bool value) => InvalidateReview();
    /// <summary>
    /// A mode change clears the acknowledgement, so consent given for one mode never carries over
    /// to the other.
    /// </summary>
    partial void OnEnableEnforcementChanged(bool value) { EnforcementAcknowledged = false; InvalidateReview(); }
    /// <summary>
    /// The acknowledgement is not part of the signature, so toggling it only re-evaluates
    /// CanSubmit.
    /// </summary>
    partial void OnEnforcementAcknowledgedChanged(bool value) => NotifyState();
    partial void OnReasonChanged(string? value) => InvalidateReview();
    partial void OnSourceReferencesChanged(string? value) => InvalidateReview();

    /// <summary>
    /// Loads any pending command for this organization, member and user before the non-preview
    /// context, and discards any review. When a pending command exists, the status points the
    /// manager at it instead of reporting the license as up to date.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync() {
        var scope = _scope;
        if (!CanRefresh || scope is null) return;
        var token = _cancellation!.Token;
        Busy(true, "Loading organization license status…");
        try {
            var pending = await commands.GetPendingAsync(scope.OrganizationId, scope.MemberId, scope.Uid, token);
            if (!Current(scope)) return;
            _pending = pending; _review = null; _reviewSignature = null;
            var context = await gateway.GetContextAsync(scope.OrganizationId, false, token);
            if (!Current(scope)) return;
            SetContext(context);
            Status.Complete(pending is null ? "License status is up to date." : "A previously confirmed command is awaiting its exact server result.");
        } catch (Exception error) when (error is not OutOfMemoryException) {
            if (Current(scope)) Status.Fail(SafeFailure(error));
        } finally {
            if (Current(scope)) Busy(false);
        }
    }

    /// <summary>
    /// Captures the signature and builds the request, which gets a new ULID command ID, before
    /// showing the dialog. After confirmation it rechecks both scope and signature, because the
    /// form could be edited while the dialog was open. The command, including the review it was
    /// based on, is saved before transmission so that an uncertain send leaves a recoverable
    /// pending command.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task IssueAsync() {
        var scope = _scope;
        if (!CanSubmit || scope is null) return;
        var token = _cancellation!.Token;
        var signatureBeingSent = FormSignature();
        var request = BuildRequest();
        var reviewed = _review!;
        Busy(true, "Waiting for your confirmation…");
        try {
            var addedCapacity = EnableEnforcement
                ? "Enforce blocks unpurchased modules, new members or users above the limits, and legacy direct reads that bypass module checks. Existing data is retained."
                : "Observe records the plan and counts; access and admissions are not yet restricted by this license.";
            if (!await dialogs.ConfirmAsync("Confirm organization license", Describe(request) + Environment.NewLine + ReviewSummary + Environment.NewLine + QuotaSummary + Environment.NewLine + addedCapacity, "Confirm grant", "Cancel")) return;
            if (!Current(scope) || signatureBeingSent != FormSignature()) {
                if (Current(scope)) Status.ShowWarning("The proposal changed. Review the updated proposal before confirming it.");
                return;
            }
            var command = new OrganizationLicenseCommandEntity {
                CommandId = request.CommandId, OrganizationId = scope.OrganizationId, MemberId = scope.MemberId,
                ActorUid = scope.Uid, CreatedUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                PayloadJson = OrganizationLicensingGateway.SerializeRequest(request),
                ReviewJson = JsonSerializer.Serialize(new { Version = 1, Review = reviewed, Request = request }, OrganizationLicensingGateway.JsonOptions)
            };
            await commands.SaveAsync(command, token);
            if (!Current(scope)) return;
            _pending = command; NotifyState();
            await TransmitAsync(scope, command, token);
        } catch (Exception error) when (error is not OutOfMemoryException) {
            if (Current(scope)) Status.Fail(SafeFailure(error));
        } finally {
            if (Current(scope)) Busy(false);
        }
    }

    /// <summary>
    /// Resends only the saved payload and command ID after a fresh password and confirmation.
    /// Current form values are not used.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRecover))]
    private async Task ConfirmSavedAsync() {
        var scope = _scope;
        var command = _pending;
        if (!CanRecover || scope is null || command is null) return;
        var token = _cancellation!.Token;
        Busy(true, "Confirming the original saved request…");
        try {
            if (!await ReauthenticateAsync(scope, token)) return;
            if (!await dialogs.ConfirmAsync("Check the exact saved command", PendingSummary + Environment.NewLine + "This checks or retries the original command ID and exact saved values. New form changes are excluded.", "Check saved request", "Cancel")) return;
            if (!Current(scope)) return;
            await TransmitAsync(scope, command, token);
        } catch (Exception error) when (error is not OutOfMemoryException) {
            if (Current(scope)) Status.Fail(SafeFailure(error));
        } finally {
            if (Current(scope)) Busy(false);
        }
    }

    /// <summary>
    /// Refuses commands saved under a different organization, member or user. Outcomes are recorded
    /// with CancellationToken.None so they persist even if the screen was deactivated meanwhile.
    /// </summary>
    private async Task TransmitAsync(Scope scope, OrganizationLicenseCommandEntity command, CancellationToken token) {
        if (!Current(scope) || command.OrganizationId != scope.OrganizationId || command.MemberId != scope.MemberId ||
            command.ActorUid != scope.Uid) throw new InvalidOperationException("Return to the original organization and sign-in to check this command.");
        Status.Begin("Sending the saved licensing command…");
        try {
            // An exception from the call, from ValidateResult or from recording the accepted
            // outcome falls through to the uncertain branch, and the command stays pending.
            var result = await gateway.IssueAsync(command.PayloadJson, token);
            OrganizationLicensingGateway.ValidateResult(result, OrganizationLicensingGateway.ParseRequest(command.PayloadJson), command.ActorUid);
            var proof = JsonSerializer.Serialize(result, OrganizationLicensingGateway.JsonOptions);
            await commands.RecordOutcomeAsync(command, "Accepted", proof, CancellationToken.None);
            if (!Current(scope)) return;
            // The context is cleared as well, so HasStatus stays false until a refresh loads the
            // new revision.
            _pending = null; _review = null; _reviewSignature = null; _context = null;
            Status.Complete($"License revision {result.LicenseRevision} was saved. Refresh to load its current status.");
        } catch (OrganizationLicenseRejectedException rejected) when (rejected.ProofJson is not null) {
            await commands.RecordOutcomeAsync(command, "Rejected", rejected.ProofJson, CancellationToken.None);
            if (!Current(scope)) return;
            _pending = null; _review = null; _reviewSignature = null;
            Status.ShowWarning(rejected.Message + " The server confirmed this exact command was not committed. Refresh and review before making a new proposal.");
        } catch (Exception error) when (error is not OutOfMemoryException) {
            await commands.RecordUncertaintyAsync(command, CancellationToken.None);
            if (Current(scope)) Status.ShowWarning("The server result is uncertain. Your exact request is saved. Use ‘Check saved request’ after signing in again; do not issue a replacement. " + SafeFailure(error));
        }
    }

    /// <summary>
    /// The password is cleared before checking it, so it never survives the attempt. A blank
    /// password fails without any server call.
    /// </summary>
    private async Task<bool> ReauthenticateAsync(Scope scope, CancellationToken token) {
        var supplied = Password;
        Password = string.Empty;
        if (string.IsNullOrWhiteSpace(supplied)) {
            Status.ShowWarning("Enter your password to confirm this administrator action.");
            return false;
        }
        var confirmed = await session.ReauthenticateAsync(supplied, token);
        if (!Current(scope)) return false;
        if (!confirmed) {
            Status.ShowWarning("Your password could not be confirmed. No licensing command was sent.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Relies on CanSubmit having ensured a tier, reason, source references and review. The
    /// expected revision is 0 when the review has no binding.
    /// </summary>
    private OrganizationLicenseIssueRequest BuildRequest() => new(1, "issue",
        UlidGenerator.NewUlid(), _scope!.OrganizationId, OwnerUid, SelectedTier!.TierId, SelectedModules(), GrantSource,
        TermMilliseconds(), EnableEnforcement ? "Enforce" : "Observe", _review!.Inventory.Fingerprint,
        _review.Binding?.Revision ?? 0, Reason!.Trim(), SourceReferences!.Trim());
    /// <summary>
    /// People is always included; for example, ticking messaging and operations yields people,
    /// messaging, operations.
    /// </summary>
    private string[] SelectedModules() => new[] { "people", IncludeMessaging ? "messaging" : null, IncludeFinance ? "finance" : null, IncludeOperations ? "operations" : null }
        .OfType<string>().ToArray();
    /// <summary>
    /// Treats the picked date as UTC and uses its last tick. Any date D becomes D 23:59:59.999 UTC
    /// in milliseconds.
    /// </summary>
    private long TermMilliseconds() => new DateTimeOffset(DateTime.SpecifyKind(TermEnd.Date.AddDays(1).AddTicks(-1), DateTimeKind.Utc)).ToUnixTimeMilliseconds();
    /// <summary>
    /// The term must fall between today and 365 days ahead by UTC date. Reason is limited to 1000
    /// characters and source references to 2000. An enforcing binding requires enforcement to stay
    /// on.
    /// </summary>
    private bool ValidForm() => OrganizationLicensingGateway.ValidIdentity(OwnerUid) && SelectedTier is not null && Tiers.Contains(SelectedTier)
        && GrantSource is "Pilot" or "Migration" && TermEnd.Date >= DateTime.UtcNow.Date && TermEnd.Date <= DateTime.UtcNow.Date.AddDays(365)
        && !string.IsNullOrWhiteSpace(Reason) && Reason.Length <= 1000 && !string.IsNullOrWhiteSpace(SourceReferences) && SourceReferences.Length <= 2000
        && _context?.LicenseSummary?.Source != "Paid" && (_context?.Binding?.EnforcementMode != "Enforce" || EnableEnforcement);
    /// <summary>
    /// Password and the enforcement acknowledgement are excluded, so typing a password or
    /// acknowledging does not invalidate the review.
    /// </summary>
    private string FormSignature() => JsonSerializer.Serialize(new { OwnerUid, tier = SelectedTier?.TierId, GrantSource, TermEnd, IncludeMessaging, IncludeFinance, IncludeOperations, EnableEnforcement, Reason, SourceReferences });
    private void InvalidateReview() { _reviewSignature = null; NotifyState(); }
    /// <summary>
    /// Scope is a record, so equality compares its values. The generation field keeps a
    /// reactivation of the same organization from matching an older scope.
    /// </summary>
    private bool Current(Scope? scope) => scope is not null && _scope == scope && _generation == scope.Generation &&
        session.Uid == scope.Uid && session.MemberId == scope.MemberId;
    /// <summary>
    /// The catalog is rebuilt and the prior tier is reselected by ID, or set to null if it is no
    /// longer offered. Both this reselection and a forced enforcement switch raise the change
    /// handlers.
    /// </summary>
    private void SetContext(OrganizationLicenseContext context) {
        _context = context;
        var oldTier = SelectedTier?.TierId;
        Tiers.Clear();
        foreach (var tier in context.Catalog) Tiers.Add(tier);
        SelectedTier = Tiers.FirstOrDefault(tier => tier.TierId == oldTier);
        if (context.Binding?.EnforcementMode == "Enforce") EnableEnforcement = true;
    }
    /// <summary>
    /// When clearing busy without a message, a status still marked busy is completed with empty
    /// text.
    /// </summary>
    private void Busy(bool value, string? message = null) {
        _busy = value;
        if (message is not null) Status.Begin(message);
        else if (!value && Status.IsBusy) Status.Complete(string.Empty);
        NotifyState();
    }
    /// <summary>
    /// All derived properties are raised together with the four commands' CanExecute, because most
    /// of them depend on shared fields that change without their own notifications.
    /// </summary>
    private void NotifyState() {
        foreach (var property in new[] { nameof(OrganizationName), nameof(IsBusy), nameof(HasStatus), nameof(CanManage),
            nameof(HasPendingCommand), nameof(HasReview), nameof(ShowOperatorPanel), nameof(CanRefresh), nameof(CanPreview), nameof(CanRecover), nameof(CanEditProposal), nameof(CanSwitchEnforcement), nameof(CanSubmit),
            nameof(PlanSummary), nameof(ModuleSummary), nameof(CapacitySummary), nameof(ValiditySummary),
            nameof(ReviewSummary), nameof(QuotaSummary), nameof(InventoryIssues), nameof(InventoryFingerprint), nameof(InventoryEvidence),
            nameof(PendingSummary), nameof(PendingEvidence), nameof(GrantHelp) }) OnPropertyChanged(property);
        RefreshCommand.NotifyCanExecuteChanged(); PreviewCommand.NotifyCanExecuteChanged();
        IssueCommand.NotifyCanExecuteChanged(); ConfirmSavedCommand.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// Shows the revision transition the server is expected to apply, for example 3 → 4.
    /// </summary>
    private static string Describe(OrganizationLicenseIssueRequest request) =>
        $"Organization: {request.OrganizationId}{Environment.NewLine}Owner UID: {request.OwnerUid}{Environment.NewLine}{request.Source} · {request.TierId} · {request.EnforcementMode} · {string.Join(", ", request.Modules.Select(ModuleName))}{Environment.NewLine}Ends {DateTimeOffset.FromUnixTimeMilliseconds(request.ValidUntilUtc):MMM d, yyyy HH:mm} UTC · revision {request.ExpectedLicenseRevision} → {request.ExpectedLicenseRevision + 1}";
    private static string ModuleName(string module) => module switch { "people" => "People / membership", "messaging" => "Messaging", "finance" => "Finance", "operations" => "Operations", _ => module };
    /// <summary>
    /// Only rejection messages pass through; cancellation and all other errors map to fixed texts.
    /// </summary>
    private static string SafeFailure(Exception error) =>
        error is OrganizationLicenseRejectedException rejected ? rejected.Message
        : error is OperationCanceledException ? "The request did not complete. Saved commands remain available for checking."
        : "Licensing could not be confirmed. Refresh your status or contact your application administrator.";

    private sealed record Scope(long Generation, string OrganizationId, string MemberId, string Uid);
}
