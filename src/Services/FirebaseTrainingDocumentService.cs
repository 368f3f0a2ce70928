/*
 * Sends training-document and attendance-signature operations to one configured HTTP endpoint,
 * attaching a bearer ID token fetched for each call. List, view and delete actions, including
 * signature deletion, post a JSON body with an action field through SendJsonAsync and deserialize
 * the reply into a small private payload class. Document and signature uploads instead stream the
 * raw bytes and put the action and identifiers in a query string built by BuildUri, while
 * signature download posts JSON but reads the reply as bytes. A missing endpoint, a missing token
 * or an unsuccessful status raises InvalidOperationException, and CreateOperationException turns
 * known server error codes into user-facing messages.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;

namespace CharitySync.Services;

/// <summary>
/// Calls the server-side Firebase Storage training-document backend.
/// No storage credential, bucket name, or signing key is stored by the app.
/// </summary>
public sealed class FirebaseTrainingDocumentService : ITrainingDocumentService, ITrainingSignatureService
{
    /// <summary>
    /// Upload limit of 15 × 1024 × 1024 = 15,728,640 bytes. It is checked here only when the stream
    /// can report its length.
    /// </summary>
    public const long MaximumDocumentBytes = 15L * 1024L * 1024L;
    /// <summary>
    /// Signature limit of 1,048,576 bytes, enforced the same way as the document limit.
    /// </summary>
    public const long MaximumSignatureBytes = 1024L * 1024L;

    /// <summary>
    /// Web defaults give case-insensitive, camelCase property matching for every reply that
    /// SendJsonAsync deserializes.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly IFirebaseIdTokenProvider _tokenProvider;
    /// <summary>
    /// Read once at construction; a blank value is accepted here and only rejected by
    /// RequireEndpoint when an operation runs.
    /// </summary>
    private readonly string _endpoint;

    public FirebaseTrainingDocumentService(
        HttpClient httpClient,
        IFirebaseIdTokenProvider tokenProvider,
        IOptions<FirebaseSyncOptions> options)
    {
        _httpClient = httpClient;
        _tokenProvider = tokenProvider;
        _endpoint = options.Value.TrainingDocumentEndpoint;
    }

    /// <summary>
    /// Returns the reply's documents array; if that key is absent, the payload initializer leaves
    /// an empty list.
    /// </summary>
    public async Task<IReadOnlyList<TrainingDocumentItem>> ListAsync(
        string organizationId,
        string trainingSessionId,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync<DocumentListPayload>(
            new
            {
                action = "list",
                organizationId,
                trainingSessionId
            },
            cancellationToken).ConfigureAwait(false);

        return response.Documents;
    }

    public async Task UploadAsync(
        string organizationId,
        string trainingSessionId,
        string documentId,
        string fileName,
        string contentType,
        Stream content,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Length is read only on seekable streams because other streams throw from Length; a 16 MB
        // seekable file is rejected before any token or network call.
        if (content.CanSeek && content.Length > MaximumDocumentBytes)
        {
            throw new InvalidOperationException("Training documents must be 15 MB or smaller.");
        }

        // The token is fetched before the request is built, so a missing endpoint or a signed-out
        // account fails without sending anything.
        var token = await RequireTokenAsync(cancellationToken).ConfigureAwait(false);
        var uri = BuildUri(
            ("action", "upload"),
            ("organizationId", organizationId),
            ("trainingSessionId", trainingSessionId),
            ("documentId", documentId),
            ("fileName", fileName));

        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The request owns the StreamContent, so the caller's stream is disposed together with the
        // request when this method returns.
        request.Content = new StreamContent(content);
        // A blank content type falls back to application/octet-stream; a non-blank value that is
        // not a valid media type makes Parse throw.
        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(
            string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
        // The length header is set only when the stream can report its length; otherwise it is
        // left unset.
        if (content.CanSeek)
        {
            request.Content.Headers.ContentLength = content.Length;
        }

        await SendAndRequireSuccessAsync(request, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Uri> CreateViewUriAsync(
        string organizationId,
        string trainingSessionId,
        string documentId,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync<ViewLinkPayload>(
            new
            {
                action = "view",
                organizationId,
                trainingSessionId,
                documentId
            },
            cancellationToken).ConfigureAwait(false);

        // Only an absolute URL is accepted. An empty url, which is the payload default when the
        // key is missing, or a relative one fails TryCreate and raises the invalid-link error.
        if (!Uri.TryCreate(response.Url, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException(
                "The training document service returned an invalid view link.");
        }

        return uri;
    }

    /// <summary>
    /// Success is decided by the HTTP status alone and the deleted flag is not read, but the reply
    /// must still deserialize through SendJsonAsync.
    /// </summary>
    public async Task DeleteAsync(
        string organizationId,
        string trainingSessionId,
        string documentId,
        CancellationToken cancellationToken = default)
    {
        await SendJsonAsync<DeletePayload>(
            new
            {
                action = "delete",
                organizationId,
                trainingSessionId,
                documentId
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Follows the same streaming steps as UploadAsync, but always labels the body image/png and
    /// caps it at MaximumSignatureBytes; the bytes themselves are not inspected here.
    /// </summary>
    public async Task UploadSignatureAsync(
        string organizationId,
        string trainingSessionId,
        string attendanceId,
        Stream content,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (content.CanSeek && content.Length > MaximumSignatureBytes)
            throw new InvalidOperationException("Training signatures must be 1 MB or smaller.");
        var token = await RequireTokenAsync(cancellationToken).ConfigureAwait(false);
        var uri = BuildUri(
            ("action", "signature_upload"), ("organizationId", organizationId),
            ("trainingSessionId", trainingSessionId), ("attendanceId", attendanceId));
        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = new StreamContent(content);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        if (content.CanSeek) request.Content.Headers.ContentLength = content.Length;
        await SendAndRequireSuccessAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds its own request instead of calling SendJsonAsync because a successful reply is raw
    /// image bytes, not JSON. Error replies are still read as text so CreateOperationException can
    /// pick out the error code.
    /// </summary>
    public async Task<byte[]> DownloadSignatureAsync(
        string organizationId,
        string trainingSessionId,
        string attendanceId,
        CancellationToken cancellationToken = default)
    {
        var token = await RequireTokenAsync(cancellationToken).ConfigureAwait(false);
        using var request = new HttpRequestMessage(HttpMethod.Post, RequireEndpoint());
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = JsonContent.Create(new
        {
            action = "signature_download",
            organizationId,
            trainingSessionId,
            attendanceId
        });
        using var response = await _httpClient
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return await response.Content
                .ReadAsByteArrayAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        var body = await response.Content
            .ReadAsStringAsync(cancellationToken)
            .ConfigureAwait(false);
        throw CreateOperationException(response.StatusCode, body);
    }

    public async Task DeleteSignatureAsync(
        string organizationId,
        string trainingSessionId,
        string attendanceId,
        CancellationToken cancellationToken = default)
    {
        await SendJsonAsync<DeletePayload>(
            new
            {
                action = "signature_delete",
                organizationId,
                trainingSessionId,
                attendanceId
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared path for actions with JSON in both directions; the anonymous object's property names
    /// become the JSON keys. A literal null reply becomes the empty-response error, and a body that
    /// is not JSON makes Deserialize throw JsonException.
    /// </summary>
    private async Task<T> SendJsonAsync<T>(object body, CancellationToken cancellationToken)
    {
        var token = await RequireTokenAsync(cancellationToken).ConfigureAwait(false);
        using var request = new HttpRequestMessage(HttpMethod.Post, RequireEndpoint());
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = JsonContent.Create(body);
        var json = await SendAndRequireSuccessAsync(request, cancellationToken)
            .ConfigureAwait(false);
        return System.Text.Json.JsonSerializer.Deserialize<T>(json, JsonOptions)
            ?? throw new InvalidOperationException(
                "The training document service returned an empty response.");
    }

    /// <summary>
    /// Reads the whole body before checking the status, so the same text is either returned or
    /// passed on as error detail.
    /// </summary>
    private async Task<string> SendAndRequireSuccessAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        using var response = await _httpClient
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        var body = await response.Content
            .ReadAsStringAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw CreateOperationException(response.StatusCode, body);
        }
        return body;
    }

    /// <summary>
    /// Reads a string error property from a JSON body; a body that is not JSON, including an empty
    /// one, leaves errorCode null. For example, {"error":"training_document_rate_limit_exceeded"}
    /// gives the wait-an-hour message, while a 500 with plain text gives "failed with status
    /// InternalServerError (unknown_error)".
    /// </summary>
    private static InvalidOperationException CreateOperationException(
        System.Net.HttpStatusCode statusCode,
        string body)
    {
        string? errorCode = null;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("error", out var errorElement))
                errorCode = errorElement.GetString();
        }
        catch (System.Text.Json.JsonException)
        {
            errorCode = null;
        }

        var message = errorCode switch
        {
            "training_document_type_not_supported" =>
                "Use a PDF, DOCX, PPTX, XLSX, PNG, JPEG, or TXT file. Legacy and macro-enabled Office files are not accepted.",
            "training_document_active_content_not_allowed" =>
                "This document contains macros, embedded active content, or another unsafe feature. Save a clean copy or export it to a standard PDF and try again.",
            "training_document_content_type_mismatch" or "training_document_content_invalid" =>
                "The document contents do not match its file type. Save or export a fresh copy and try again.",
            "training_document_session_limit_reached" =>
                "This training session already has the maximum of 25 documents. Remove an older document before uploading another.",
            "training_document_already_exists" =>
                "That training document has already been uploaded. Refresh the document list and try again.",
            "training_document_rate_limit_exceeded" =>
                "Too many training documents were uploaded recently. Wait until the next hour and try again.",
            _ => $"Training cloud-storage operation failed with status {statusCode} ({errorCode ?? "unknown_error"})."
        };

        return new InvalidOperationException(message);
    }

    /// <summary>
    /// Checks the endpoint first, so a configuration problem is reported ahead of a sign-in
    /// problem. A null, empty or whitespace token is treated as no linked, signed-in account.
    /// </summary>
    private async Task<string> RequireTokenAsync(CancellationToken cancellationToken)
    {
        RequireEndpoint();
        var token = await _tokenProvider.GetIdTokenAsync(cancellationToken).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(token)
            ? throw new InvalidOperationException(
                "A linked, signed-in account is required to use training documents.")
            : token;
    }

    private string RequireEndpoint()
    {
        return string.IsNullOrWhiteSpace(_endpoint)
            ? throw new InvalidOperationException(
                "Cloud training document storage is not configured.")
            : _endpoint;
    }

    /// <summary>
    /// Escapes each name and value and joins them as name=value pairs separated by &amp;; a null
    /// value becomes empty. For example, ("fileName", "a b.pdf") becomes fileName=a%20b.pdf, which
    /// is appended to the endpoint after a ?.
    /// </summary>
    private Uri BuildUri(params (string Name, string? Value)[] values)
    {
        var query = string.Join(
            "&",
            values.Select(value =>
                Uri.EscapeDataString(value.Name)
                + "="
                + Uri.EscapeDataString(value.Value ?? string.Empty)));
        return new Uri(RequireEndpoint() + "?" + query, UriKind.Absolute);
    }

    /// <summary>
    /// Reply shapes for SendJsonAsync; their property initializers supply defaults when a key is
    /// absent from the JSON.
    /// </summary>
    private sealed class DocumentListPayload
    {
        [JsonPropertyName("documents")]
        public List<TrainingDocumentItem> Documents { get; set; } = [];
    }

    private sealed class ViewLinkPayload
    {
        [JsonPropertyName("url")]
        public string Url { get; set; } = string.Empty;
    }

    private sealed class DeletePayload
    {
        [JsonPropertyName("deleted")]
        public bool Deleted { get; set; }
    }
}
