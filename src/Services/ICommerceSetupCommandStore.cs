/*
 * Stores commerce setup commands per uid: list the pending ones, fetch the latest of a given kind
 * (possibly null), save a command, and record against a command either an outcome with JSON proof
 * or an uncertain state.
 */
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public interface ICommerceSetupCommandStore
{
    Task<IReadOnlyList<CommerceSetupCommandEntity>> GetPendingAsync(string uid, CancellationToken cancellationToken = default);
    Task<CommerceSetupCommandEntity?> GetLatestAsync(string uid, string kind, CancellationToken cancellationToken = default);
    Task SaveAsync(CommerceSetupCommandEntity command, CancellationToken cancellationToken = default);
    Task RecordProofAsync(CommerceSetupCommandEntity command, string outcome, string proofJson, CancellationToken cancellationToken = default);
    Task RecordUncertaintyAsync(CommerceSetupCommandEntity command, CancellationToken cancellationToken = default);
}
