/*
 * Static getter, setter and source functions read and write the properties and commands of an
 * AdminDataExplorerViewModel, each taking the view model as a possibly-null argument. Each getter
 * returns a pair of the value and a HasValue flag. When the view model is null it falls back to
 * the tuple's default, which is null or false with HasValue false, so a missing source can be told
 * apart from a real false or null. Setters write only when the view model is non-null and
 * otherwise do nothing. Each Source function returns the object that holds the property, which is
 * the view model itself except on the nested Access path, where a second source returns the Access
 * object. Some properties have a duplicate set of functions with a Second suffix that read and
 * write the same property.
 */
using CharitySync.ViewModels;
using System.Collections.ObjectModel;

namespace CharitySync.Views;

public partial class AdminDataExplorerView
{
    /// <summary>
    /// Commands come back as the toolkit's IRelayCommand interface. A null view model yields (null,
    /// false), while a present view model yields (command, true) even when its command property is
    /// itself null.
    /// </summary>
    private static (CommunityToolkit.Mvvm.Input.IRelayCommand? Command, bool HasValue) GetClearConflictSelectionCommand(AdminDataExplorerViewModel? a) => a == null ? default : (a.ClearConflictSelectionCommand, true);
    /// <summary>
    /// Returns the view model unchanged, null included. Every other single-level Source function
    /// below has this same shape.
    /// </summary>
    private static object? ClearConflictSelectionCommandSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// For a bool property the null case gives (false, false), so a caller reading only Value sees
    /// false, while HasValue still shows that nothing was read.
    /// </summary>
    private static (bool Value, bool HasValue) GetCanReviewFinancialGroup(AdminDataExplorerViewModel? a) => a == null ? default : (a.CanReviewFinancialGroup, true);
    private static object? CanReviewFinancialGroupSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// Asynchronous commands are typed as IAsyncRelayCommand rather than IRelayCommand, so the null
    /// handling is the same but the returned command type differs from member to member.
    /// </summary>
    private static (CommunityToolkit.Mvvm.Input.IAsyncRelayCommand? Command, bool HasValue) GetReviewFinancialGroupCommand(AdminDataExplorerViewModel? a) => a == null ? default : (a.ReviewFinancialGroupCommand, true);
    private static object? ReviewFinancialGroupCommandSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// Each Can flag here is read by its own getter, separate from the command that follows it. The
    /// getters only report the view model's current values and do not derive one from the other.
    /// </summary>
    private static (bool Value, bool HasValue) GetCanReviewHistoricalFinancialRecovery(AdminDataExplorerViewModel? a) => a == null ? default : (a.CanReviewHistoricalFinancialRecovery, true);
    private static object? CanReviewHistoricalFinancialRecoverySource(AdminDataExplorerViewModel? a) => a;
    private static (CommunityToolkit.Mvvm.Input.IAsyncRelayCommand? Command, bool HasValue) GetReviewHistoricalFinancialRecoveryCommand(AdminDataExplorerViewModel? a) => a == null ? default : (a.ReviewHistoricalFinancialRecoveryCommand, true);
    private static object? ReviewHistoricalFinancialRecoveryCommandSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// Same flag-and-command pattern for checking a saved financial outcome. A null view model
    /// gives HasValue false for both the flag and the command.
    /// </summary>
    private static (bool Value, bool HasValue) GetCanCheckSavedFinancialOutcome(AdminDataExplorerViewModel? a) => a == null ? default : (a.CanCheckSavedFinancialOutcome, true);
    private static object? CanCheckSavedFinancialOutcomeSource(AdminDataExplorerViewModel? a) => a;
    private static (CommunityToolkit.Mvvm.Input.IAsyncRelayCommand? Command, bool HasValue) GetCheckSavedFinancialOutcomeCommand(AdminDataExplorerViewModel? a) => a == null ? default : (a.CheckSavedFinancialOutcomeCommand, true);
    private static object? CheckSavedFinancialOutcomeCommandSource(AdminDataExplorerViewModel? a) => a;
    private static (bool Value, bool HasValue) GetCanReviewFinancialEvidence(AdminDataExplorerViewModel? a) => a == null ? default : (a.CanReviewFinancialEvidence, true);
    private static object? CanReviewFinancialEvidenceSource(AdminDataExplorerViewModel? a) => a;
    private static (CommunityToolkit.Mvvm.Input.IAsyncRelayCommand? Command, bool HasValue) GetReviewFinancialEvidenceCommand(AdminDataExplorerViewModel? a) => a == null ? default : (a.ReviewFinancialEvidenceCommand, true);
    private static object? ReviewFinancialEvidenceCommandSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// The three Open commands in this group are synchronous IRelayCommand instances, whereas the
    /// review and check commands above are IAsyncRelayCommand.
    /// </summary>
    private static (bool Value, bool HasValue) GetCanOpenHistoricalSourceRepair(AdminDataExplorerViewModel? a) => a == null ? default : (a.CanOpenHistoricalSourceRepair, true);
    private static object? CanOpenHistoricalSourceRepairSource(AdminDataExplorerViewModel? a) => a;
    private static (CommunityToolkit.Mvvm.Input.IRelayCommand? Command, bool HasValue) GetOpenHistoricalSourceRepairCommand(AdminDataExplorerViewModel? a) => a == null ? default : (a.OpenHistoricalSourceRepairCommand, true);
    private static object? OpenHistoricalSourceRepairCommandSource(AdminDataExplorerViewModel? a) => a;
    private static (bool Value, bool HasValue) GetCanOpenHistoricalReferenceRestore(AdminDataExplorerViewModel? a) => a == null ? default : (a.CanOpenHistoricalReferenceRestore, true);
    private static object? CanOpenHistoricalReferenceRestoreSource(AdminDataExplorerViewModel? a) => a;
    private static (CommunityToolkit.Mvvm.Input.IRelayCommand? Command, bool HasValue) GetOpenHistoricalReferenceRestoreCommand(AdminDataExplorerViewModel? a) => a == null ? default : (a.OpenHistoricalReferenceRestoreCommand, true);
    private static object? OpenHistoricalReferenceRestoreCommandSource(AdminDataExplorerViewModel? a) => a;
    private static (bool Value, bool HasValue) GetCanOpenProtectedHistoricalRepair(AdminDataExplorerViewModel? a) => a == null ? default : (a.CanOpenProtectedHistoricalRepair, true);
    private static object? CanOpenProtectedHistoricalRepairSource(AdminDataExplorerViewModel? a) => a;
    private static (CommunityToolkit.Mvvm.Input.IRelayCommand? Command, bool HasValue) GetOpenProtectedHistoricalRepairCommand(AdminDataExplorerViewModel? a) => a == null ? default : (a.OpenProtectedHistoricalRepairCommand, true);
    private static object? OpenProtectedHistoricalRepairCommandSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// Text properties have both a getter and a setter. A null view model gives (null, false),
    /// while a present view model whose text is null gives (null, true).
    /// </summary>
    private static (string? Value, bool HasValue) GetAcceptSelectedConflictText(AdminDataExplorerViewModel? a) => a == null ? default : (a.AcceptSelectedConflictText, true);
    /// <summary>
    /// Writes are dropped without error when the view model is null, so a setter called before a
    /// view model exists changes nothing.
    /// </summary>
    private static void SetAcceptSelectedConflictText(AdminDataExplorerViewModel? a, string? b) { if (a != null) a.AcceptSelectedConflictText = b; }
    private static object? AcceptSelectedConflictTextSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// Flag paired with AcceptServerConflictCommand; it is read-only here, with no setter, like the
    /// other Can flags.
    /// </summary>
    private static (bool Value, bool HasValue) GetCanAcceptIndividualConflicts(AdminDataExplorerViewModel? a) => a == null ? default : (a.CanAcceptIndividualConflicts, true);
    private static object? CanAcceptIndividualConflictsSource(AdminDataExplorerViewModel? a) => a;
    private static (CommunityToolkit.Mvvm.Input.IAsyncRelayCommand? Command, bool HasValue) GetAcceptServerConflictCommand(AdminDataExplorerViewModel? a) => a == null ? default : (a.AcceptServerConflictCommand, true);
    private static object? AcceptServerConflictCommandSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// The retry text follows the same two-way pattern as the accept text above, with its own flag
    /// and asynchronous command.
    /// </summary>
    private static (string? Value, bool HasValue) GetRetrySelectedConflictText(AdminDataExplorerViewModel? a) => a == null ? default : (a.RetrySelectedConflictText, true);
    private static void SetRetrySelectedConflictText(AdminDataExplorerViewModel? a, string? b) { if (a != null) a.RetrySelectedConflictText = b; }
    private static object? RetrySelectedConflictTextSource(AdminDataExplorerViewModel? a) => a;
    private static (bool Value, bool HasValue) GetCanRetrySelectedConflicts(AdminDataExplorerViewModel? a) => a == null ? default : (a.CanRetrySelectedConflicts, true);
    private static object? CanRetrySelectedConflictsSource(AdminDataExplorerViewModel? a) => a;
    private static (CommunityToolkit.Mvvm.Input.IAsyncRelayCommand? Command, bool HasValue) GetRetryLocalConflictCommand(AdminDataExplorerViewModel? a) => a == null ? default : (a.RetryLocalConflictCommand, true);
    private static object? RetryLocalConflictCommandSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// Reads through two levels: a null view model or a null Access both give (false, false). So
    /// CanEdit is reported only when both a and a.Access exist.
    /// </summary>
    private static (bool Value, bool HasValue) GetAccessCanEdit(AdminDataExplorerViewModel? a)
    {
        var access = a?.Access;
        return access == null ? default : (access.CanEdit, true);
    }
    /// <summary>
    /// Source for the first level of the Access.CanEdit path, returned as is like the other
    /// view-model sources.
    /// </summary>
    private static object? AccessCanEditViewModelSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// Source for the second level. Unlike every other function here, it dereferences the view
    /// model with the null-forgiving operator, so it expects a non-null view model. It returns the
    /// Access object that holds CanEdit, typed as non-nullable object.
    /// </summary>
    private static object AccessCanEditAccessSource(AdminDataExplorerViewModel? a) => a!.Access;
    private static (CommunityToolkit.Mvvm.Input.IAsyncRelayCommand? Command, bool HasValue) GetPruneResolvedConflictsCommand(AdminDataExplorerViewModel? a) => a == null ? default : (a.PruneResolvedConflictsCommand, true);
    private static object? PruneResolvedConflictsCommandSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// Returns the collection as the view model's property gives it. The paired setter replaces the
    /// whole Conflicts property and takes a non-nullable collection, unlike the nullable value in
    /// the getter's result.
    /// </summary>
    private static (ObservableCollection<SyncConflictQueueItem>? Value, bool HasValue) GetConflicts(AdminDataExplorerViewModel? a) => a == null ? default : (a.Conflicts, true);
    private static void SetConflicts(AdminDataExplorerViewModel? a, ObservableCollection<SyncConflictQueueItem> b) { if (a != null) a.Conflicts = b; }
    private static object? ConflictsSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// Busy flag with a setter, so a write through here changes the view model's
    /// IsFinancialGroupBusy directly.
    /// </summary>
    private static (bool Value, bool HasValue) GetIsFinancialGroupBusy(AdminDataExplorerViewModel? a) => a == null ? default : (a.IsFinancialGroupBusy, true);
    private static void SetIsFinancialGroupBusy(AdminDataExplorerViewModel? a, bool b) { if (a != null) a.IsFinancialGroupBusy = b; }
    private static object? IsFinancialGroupBusySource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// Second copy of the IsFinancialGroupBusy accessors. It reads and writes the same property, so
    /// a write through either pair is seen by both getters.
    /// </summary>
    private static (bool Value, bool HasValue) GetIsFinancialGroupBusySecond(AdminDataExplorerViewModel? a) => a == null ? default : (a.IsFinancialGroupBusy, true);
    private static void SetIsFinancialGroupBusySecond(AdminDataExplorerViewModel? a, bool b) { if (a != null) a.IsFinancialGroupBusy = b; }
    private static object? IsFinancialGroupBusySecondSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// Open state of the protected historical repair form, writable through the setter like the
    /// other Is flags below.
    /// </summary>
    private static (bool Value, bool HasValue) GetIsProtectedHistoricalRepairOpen(AdminDataExplorerViewModel? a) => a == null ? default : (a.IsProtectedHistoricalRepairOpen, true);
    private static void SetIsProtectedHistoricalRepairOpen(AdminDataExplorerViewModel? a, bool b) { if (a != null) a.IsProtectedHistoricalRepairOpen = b; }
    private static object? IsProtectedHistoricalRepairOpenSource(AdminDataExplorerViewModel? a) => a;
    private static (bool Value, bool HasValue) GetIsProtectedHistoricalStatementBatch(AdminDataExplorerViewModel? a) => a == null ? default : (a.IsProtectedHistoricalStatementBatch, true);
    private static void SetIsProtectedHistoricalStatementBatch(AdminDataExplorerViewModel? a, bool b) { if (a != null) a.IsProtectedHistoricalStatementBatch = b; }
    private static object? IsProtectedHistoricalStatementBatchSource(AdminDataExplorerViewModel? a) => a;
    private static (bool Value, bool HasValue) GetCanPreviewProtectedHistoricalRepair(AdminDataExplorerViewModel? a) => a == null ? default : (a.CanPreviewProtectedHistoricalRepair, true);
    private static object? CanPreviewProtectedHistoricalRepairSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// The setter stores the command ID string as given, null included, without trimming or
    /// checking it.
    /// </summary>
    private static (string? Value, bool HasValue) GetProtectedHistoricalSourceCommandId(AdminDataExplorerViewModel? a) => a == null ? default : (a.ProtectedHistoricalSourceCommandId, true);
    private static void SetProtectedHistoricalSourceCommandId(AdminDataExplorerViewModel? a, string? b) { if (a != null) a.ProtectedHistoricalSourceCommandId = b; }
    private static object? ProtectedHistoricalSourceCommandIdSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// Duplicate of the IsProtectedHistoricalStatementBatch accessors above. Both pairs target one
    /// property, so their values never differ.
    /// </summary>
    private static (bool Value, bool HasValue) GetIsProtectedHistoricalStatementBatchSecond(AdminDataExplorerViewModel? a) => a == null ? default : (a.IsProtectedHistoricalStatementBatch, true);
    private static void SetIsProtectedHistoricalStatementBatchSecond(AdminDataExplorerViewModel? a, bool b) { if (a != null) a.IsProtectedHistoricalStatementBatch = b; }
    private static object? IsProtectedHistoricalStatementBatchSecondSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// Multi-statement flag with a setter; its Second copy below reads and writes the same
    /// property.
    /// </summary>
    private static (bool Value, bool HasValue) GetIsProtectedHistoricalMultiStatement(AdminDataExplorerViewModel? a) => a == null ? default : (a.IsProtectedHistoricalMultiStatement, true);
    private static void SetIsProtectedHistoricalMultiStatement(AdminDataExplorerViewModel? a, bool b) { if (a != null) a.IsProtectedHistoricalMultiStatement = b; }
    private static object? IsProtectedHistoricalMultiStatementSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// Duplicate read-only getter for CanPreviewProtectedHistoricalRepair, returning exactly what
    /// the first getter returns for the same view model.
    /// </summary>
    private static (bool Value, bool HasValue) GetCanPreviewProtectedHistoricalRepairSecond(AdminDataExplorerViewModel? a) => a == null ? default : (a.CanPreviewProtectedHistoricalRepair, true);
    private static object? CanPreviewProtectedHistoricalRepairSecondSource(AdminDataExplorerViewModel? a) => a;
    private static (bool Value, bool HasValue) GetIsProtectedHistoricalMultiStatementSecond(AdminDataExplorerViewModel? a) => a == null ? default : (a.IsProtectedHistoricalMultiStatement, true);
    private static void SetIsProtectedHistoricalMultiStatementSecond(AdminDataExplorerViewModel? a, bool b) { if (a != null) a.IsProtectedHistoricalMultiStatement = b; }
    private static object? IsProtectedHistoricalMultiStatementSecondSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// Additional source command IDs are held in one nullable string property, not in a collection,
    /// and are read and written as a whole.
    /// </summary>
    private static (string? Value, bool HasValue) GetProtectedHistoricalAdditionalSourceCommandIds(AdminDataExplorerViewModel? a) => a == null ? default : (a.ProtectedHistoricalAdditionalSourceCommandIds, true);
    private static void SetProtectedHistoricalAdditionalSourceCommandIds(AdminDataExplorerViewModel? a, string? b) { if (a != null) a.ProtectedHistoricalAdditionalSourceCommandIds = b; }
    private static object? ProtectedHistoricalAdditionalSourceCommandIdsSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// Source references are likewise one nullable string, written as given when a view model is
    /// present.
    /// </summary>
    private static (string? Value, bool HasValue) GetProtectedHistoricalSourceReferences(AdminDataExplorerViewModel? a) => a == null ? default : (a.ProtectedHistoricalSourceReferences, true);
    private static void SetProtectedHistoricalSourceReferences(AdminDataExplorerViewModel? a, string? b) { if (a != null) a.ProtectedHistoricalSourceReferences = b; }
    private static object? ProtectedHistoricalSourceReferencesSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// Repair reason text. Like the other text setters, a null view model makes the write a no-op.
    /// </summary>
    private static (string? Value, bool HasValue) GetProtectedHistoricalRepairReason(AdminDataExplorerViewModel? a) => a == null ? default : (a.ProtectedHistoricalRepairReason, true);
    private static void SetProtectedHistoricalRepairReason(AdminDataExplorerViewModel? a, string? b) { if (a != null) a.ProtectedHistoricalRepairReason = b; }
    private static object? ProtectedHistoricalRepairReasonSource(AdminDataExplorerViewModel? a) => a;
    /// <summary>
    /// Preview command for the protected repair form. Its availability flag is read separately
    /// through GetCanPreviewProtectedHistoricalRepair and its Second copy.
    /// </summary>
    private static (CommunityToolkit.Mvvm.Input.IAsyncRelayCommand? Command, bool HasValue) GetPreviewProtectedHistoricalRepairCommand(AdminDataExplorerViewModel? a) => a == null ? default : (a.PreviewProtectedHistoricalRepairCommand, true);
    private static object? PreviewProtectedHistoricalRepairCommandSource(AdminDataExplorerViewModel? a) => a;
}
