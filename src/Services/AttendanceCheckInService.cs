using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Options;

namespace CharitySync.Services;

/// <summary>
/// Calls the server-side attendance check-in function (FirebaseSync:AttendanceCheckInEndpoint).
/// The server issues the codes and records who checked in; the app builds the
/// charitysync://check-in link that the QR code and NFC tag carry.
/// </summary>
public sealed class AttendanceCheckInService : IAttendanceCheckInService
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly IFirebaseIdTokenProvider _tokenProvider;
    private readonly string _endpoint;

    public AttendanceCheckInService(
        HttpClient httpClient,
        IFirebaseIdTokenProvider tokenProvider,
        IOptions<FirebaseSyncOptions> options)
    {
        _httpClient = httpClient;
        _tokenProvider = tokenProvider;
        _endpoint = options.Value.AttendanceCheckInEndpoint;
    }

    public Task<AttendanceCheckInSession> CreateAsync(string organizationId, string meetingId, CancellationToken cancellationToken = default)
        => CreateAsync(organizationId, meetingId, new AttendanceCheckInCreateOptions(false, null, null, 0, null, null, null), cancellationToken);

    public async Task<AttendanceCheckInSession> CreateAsync(string organizationId, string meetingId, AttendanceCheckInCreateOptions options, CancellationToken cancellationToken = default)
    {
        var session = await SendJsonAsync<SessionPayload>(
            new { action = "create", organizationId, meetingId, options },
            cancellationToken).ConfigureAwait(false);
        return ToSession(organizationId, session);
    }

    public async Task<AttendanceCheckInSession?> GetExistingAsync(string organizationId, string meetingId, string? recurrenceSeriesId = null, CancellationToken cancellationToken = default)
    {
        var session = await SendJsonAsync<SessionPayload>(
            new { action = "existing", organizationId, meetingId, recurrenceSeriesId },
            cancellationToken).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(session.Code) ? null : ToSession(organizationId, session);
    }

    public Task<AttendanceCheckInResolution> ResolveAsync(string organizationId, string code, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(code))
            throw new InvalidOperationException("Enter the check-in code shown at the meeting.");
        return SendJsonAsync<AttendanceCheckInResolution>(
            new { action = "resolve", organizationId, code = code.Trim() },
            cancellationToken);
    }

    public Task<AttendanceCheckInReceipt> CheckInAsync(string organizationId, string code, string? meetingId = null, IReadOnlyCollection<string>? memberIds = null, CancellationToken cancellationToken = default)
        => SendJsonAsync<AttendanceCheckInReceipt>(
            new { action = "check_in", organizationId, code = code?.Trim(), meetingId, memberIds = memberIds ?? Array.Empty<string>() },
            cancellationToken);

    private static AttendanceCheckInSession ToSession(string organizationId, SessionPayload session)
        => new(
            session.MeetingId,
            session.Code,
            $"charitysync://check-in?organizationId={Uri.EscapeDataString(organizationId)}&code={Uri.EscapeDataString(session.Code)}",
            session.ExpiresAtUtc,
            session.IsRecurring);

    private async Task<T> SendJsonAsync<T>(object body, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_endpoint))
            throw new InvalidOperationException("Attendance check-in is not configured.");
        var token = await _tokenProvider.GetIdTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("Sign in with a linked account to use attendance check-in.");

        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = JsonContent.Create(body);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ErrorMessage(response.StatusCode, json));
        return System.Text.Json.JsonSerializer.Deserialize<T>(json, JsonOptions)
            ?? throw new InvalidOperationException("The attendance check-in service returned an empty response.");
    }

    private static string ErrorMessage(System.Net.HttpStatusCode statusCode, string body)
    {
        string? errorCode = null;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == System.Text.Json.JsonValueKind.String)
                errorCode = error.GetString();
        }
        catch (System.Text.Json.JsonException)
        {
        }

        return errorCode switch
        {
            "check_in_code_not_found" => "That check-in code was not found. Check the code and try again.",
            "check_in_code_expired" => "That check-in code has expired. Ask for the current QR code.",
            "check_in_not_a_member" => "Your account is not a member of this organization.",
            "check_in_not_authorized" => "Only organization leaders can start check-in for a meeting.",
            _ => $"Attendance check-in failed with status {statusCode} ({errorCode ?? "unknown_error"})."
        };
    }

    private sealed class SessionPayload
    {
        public string MeetingId { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public DateTime ExpiresAtUtc { get; set; }
        public bool IsRecurring { get; set; }
    }
}
