namespace CharitySync.Services;

/// <summary>
/// Runtime configuration for communication provider gateways.  The endpoints are
/// separate Firebase Functions (or an equivalent isolated Firebase service) that
/// hold provider credentials as deploy-time secrets.  Phone numbers are used only
/// as the delivery target and are never embedded as provider secrets in this app.
/// </summary>
public sealed class NotificationGatewayOptions
{
    /// <summary>
    /// Configuration section that binds to these options.
    /// </summary>
    public const string SectionName = "NotificationGateway";

    public bool Enabled { get; set; }

    /// <summary>
    /// Must be an absolute URI for IsConfigured to be true; an empty value leaves the gateway
    /// disabled.
    /// </summary>
    public string Endpoint { get; set; } = string.Empty;
}
