/*
 * Handles paid organization setup. It reads setup context, optionally for an order id and with
 * reconciliation. It also creates a checkout or an organization, each from a JSON payload with the
 * actor uid and session revision.
 */
namespace CharitySync.Services;

public interface IPaidOrganizationSetupGateway
{
    Task<PaidSetupContext> GetContextAsync(
        string? orderId = null,
        bool reconcile = false,
        CancellationToken cancellationToken = default);

    Task<PaidCheckoutResult> CreateCheckoutAsync(string payloadJson,
        string actorUid,
        long sessionRevision,
        CancellationToken cancellationToken = default);

    Task<LicensedOrganizationResult> CreateOrganizationAsync(string payloadJson,
        string actorUid,
        long sessionRevision,
        CancellationToken cancellationToken = default);
}
