/*
 * Record naming one organization and a set of tables, with an echo flag that defaults to false.
 */
namespace CharitySync.Messages;

public sealed record RemoteDataChangedMessage(
    string OrganizationId,
    IReadOnlySet<string> TableNames,
    bool IsLocalEchoOnly = false);
