/*
 * Reads the whole pack stream into memory and rejects it if it is larger than 64 MiB. It then
 * deserializes the bytes with web defaults, so property names match case-insensitively, and it
 * also skips comments and allows trailing commas. Parsing fails unless the result is non-null, has
 * the supported schema version and has a non-blank id. The returned record pairs the pack with a
 * lowercase hex SHA-256 of the same byte array it was parsed from.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CharitySync.Services;

/// <summary>
/// A parsed pack with the SHA-256 of the exact bytes it was read from, kept in the import history.
/// </summary>
public sealed record ParsedSeedPack(SeedPack Pack, string ChecksumSha256);

public sealed record SeedPackImportResult(string PackId, int RowsAdded, int RowsSkipped, int GroupsAdded, int EventsAdded, int LoginsUpdated);

/// <summary>
/// Reads a seed pack JSON document; property names match case-insensitively.
/// </summary>
public sealed class SeedPackParser : ISeedPackParser
{
    /// <summary>
    /// A pack with any other SchemaVersion is rejected in ParseAsync, so a version bump needs this
    /// constant changed with the model.
    /// </summary>
    public const int SupportedSchemaVersion = 1;
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 bytes.
    /// </summary>
    private const long MaximumBytes = 64L * 1024 * 1024;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        // Populating keeps the case-insensitive Tables dictionary that SeedPack creates.
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    public async Task<ParsedSeedPack> ParseAsync(Stream json, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(json);
        // Buffering lets the same bytes be both parsed and hashed, and the source stream need not
        // be seekable.
        using var buffer = new MemoryStream();
        await json.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        // The limit is checked only after the copy finishes, so the whole stream is read into
        // memory before an oversized pack is refused.
        if (buffer.Length > MaximumBytes)
            throw new InvalidDataException("The seed pack exceeds the supported size limit.");

        var bytes = buffer.ToArray();
        SeedPack? pack;
        try
        {
            pack = JsonSerializer.Deserialize<SeedPack>(bytes, JsonOptions);
        }
        catch (JsonException ex)
        {
            // The JsonException is wrapped so every rejection from this method surfaces as
            // InvalidDataException, with the parser's message kept.
            throw new InvalidDataException($"The seed pack is not valid JSON: {ex.Message}", ex);
        }

        // A document that is just the JSON literal null deserializes to null.
        if (pack is null)
            throw new InvalidDataException("The seed pack is empty.");
        if (pack.SchemaVersion != SupportedSchemaVersion)
            throw new InvalidDataException($"Seed pack schema version {pack.SchemaVersion} is not supported; expected {SupportedSchemaVersion}.");
        if (string.IsNullOrWhiteSpace(pack.Id))
            throw new InvalidDataException("The seed pack has no id.");

        // The hash covers the exact bytes read, so the same file always gives the same
        // 64-character lowercase hex checksum.
        return new ParsedSeedPack(pack, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
    }
}
