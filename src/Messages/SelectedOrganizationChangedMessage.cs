/*
 * Immutable holder of one organization id; the constructor stores it unchecked, so null is kept.
 */
namespace CharitySync.Messages;

public sealed class SelectedOrganizationChangedMessage
{
	public string OrganizationId { get; }

	public SelectedOrganizationChangedMessage(string organizationId)
	{
		OrganizationId = organizationId;
	}
}
