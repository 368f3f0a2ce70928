using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Numerics;
using CharitySync.Data.Entities;

namespace CharitySync.Services;

/// <summary>
/// Boundary fan-out classifications for a correction. A correction still has one date, one
/// amount cap, and one actor; each leg only allocates an exact portion of that receipt/payment
/// to a reporting fund. Missing classifications must be supplied by the user; no repair path may
/// substitute an unclassified balance merely to make legacy accounts green.
/// </summary>
public sealed record FinancialAdjustmentFundLeg(string FundId, decimal Amount);

public static partial class FinancialAdjustmentFundAllocations
{
    public const int MaximumAllocations = 100;
    public const int MaximumJsonBytes = 32 * 1024;
    /// <summary>
    /// Equals 2^53 - 1, the largest integer a double holds exactly, so every accepted cent count
    /// survives a round trip through an IEEE-754 number.
    /// </summary>
    const long MaximumSafeCents = 9_007_199_254_740_991L;

    /// <summary>
    /// Returns null when no fan-out is stored. A stored fan-out is rejected if a single fund is
    /// also set, or if the type is not a refund, void or credit.
    /// </summary>
    public static IReadOnlyList<FinancialAdjustmentFundLeg>? Read(FinancialAdjustmentEntity adjustment)
    {
        ArgumentNullException.ThrowIfNull(adjustment);
        if (adjustment.FundAllocationsJson is null)
            return null;
        bool singleSideClaimed = adjustment.FundId is not null ||
            adjustment.DestinationFundId is not null ||
            adjustment.AdjustmentType is not ("DonorRefund" or "ExpenseVoid" or "VendorCredit");
        if (singleSideClaimed)
            throw Invalid();
        // The legs must add up to the entity's full amount, not to some part of it.
        return Parse(adjustment.FundAllocationsJson, adjustment.Amount);
    }

    /// <summary>
    /// Strictly parses the case-sensitive PascalCase UTF-8 wire canon. The interface must
    /// serialize each cents value as a JSON number (not a decimal-encoded string); the money
    /// can be a spacious, non-canonical exact cents spelling whose unscaled value still fits
    /// an exact <see langword="double"/> integer. This codec models the common
    /// IEEE-754 endpoint peer used by the interface and rejects rounded or ambiguous spellings
    /// rather than overwriting the ledger with opportunistic browser normalization. NaN and
    /// infinity are not JSON numbers. Integer amounts outside the convertible wire range are
    /// also rejected rather than silently rounded by an endpoint's number codec.
    /// </summary>
    public static IReadOnlyList<FinancialAdjustmentFundLeg> Parse(string? json, decimal expectedTotal)
    {
        // Size and surrogate checks run before any JSON reading, so oversized or broken text never
        // reaches the parser.
        if (string.IsNullOrWhiteSpace(json) || !IsWellFormedUtf16(json) ||
            Encoding.UTF8.GetByteCount(json) > MaximumJsonBytes)
            throw Invalid();
        try
        {
            // Reject every escaped JSON name, even when its decoded spelling would be the
            // exact `fundId`, `amount`, `FundId`, or `Amount` member name. Our wire canon is
            // plain ASCII, and escaped aliases must not become mutable persisted provenance.
            // This pre-scan only adds `\\uXXXX` rejection; all normal valid canon strings
            // (fund ids, minus-sign amounts, and numeric separators) retain their raw spelling.
            var preflightOptions = new JsonReaderOptions { MaxDepth = 4 };
            // A separate reader pass is needed because JsonDocument property names come back
            // already unescaped.
            var rawUtf8 = Encoding.UTF8.GetBytes(json);
            var reader = new Utf8JsonReader(rawUtf8, preflightOptions);
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.PropertyName && reader.ValueIsEscaped)
                    throw Invalid();
            }
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4 });
            // An empty array is rejected, so a correction never ends up with no fund at all.
            if (document.RootElement.ValueKind != JsonValueKind.Array ||
                document.RootElement.GetArrayLength() is < 1 or > MaximumAllocations)
                throw Invalid();
            var values = new List<FinancialAdjustmentFundLeg>();
            foreach (var element in document.RootElement.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object)
                    throw Invalid();
                string? fundId = null;
                decimal? amount = null;
                // Duplicate names are rejected here because JsonDocument would otherwise keep both
                // and let the last one win silently.
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in element.EnumerateObject())
                {
                    if (!names.Add(property.Name))
                        throw Invalid();
                    switch (property.Name)
                    {
                        case "FundId" when property.Value.ValueKind == JsonValueKind.String:
                            fundId = property.Value.GetString();
                            break;
                        case "Amount" when property.Value.ValueKind == JsonValueKind.Number:
                            // The exact raw spelling gives the cent count, for example "12.30"
                            // gives 1230.
                            var cents = ParseExactCents(property.Value.GetRawText());
                            // This rejects decimal JS number peers who would normalize to a new
                            // material quotient before preview or server validation sees it.
                            if (ParseExactCents(property.Value.GetDouble().ToString("R", CultureInfo.InvariantCulture)) != cents)
                                throw Invalid();
                            // MaximumAllocations is 100 here, so 1230 cents becomes 12.30.
                            amount = cents / (decimal)MaximumAllocations;
                            break;
                        default:
                            throw Invalid();
                    }
                }
                // Both members must be present. A string FundId is checked later by IsFundId.
                if (names.Count != 2 || amount is null)
                    throw Invalid();
                values.Add(new FinancialAdjustmentFundLeg(fundId!, amount.Value));
            }
            // Parsed input must already be in ordinal fund order, so one allocation has only one
            // accepted text.
            return Validate(values, expectedTotal, requireCanonicalOrder: true);
        }
        catch (JsonException ex)
        {
            throw Invalid(ex);
        }
    }

    public static string Serialize(IEnumerable<FinancialAdjustmentFundLeg> allocations, decimal expectedTotal)
    {
        // Output is sorted by fund id, which makes it the same order Parse requires.
        var ordered = Validate(allocations, expectedTotal);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            foreach (var portion in ordered)
            {
                writer.WriteStartObject();
                writer.WriteString("FundId", portion.FundId);
                writer.WritePropertyName("Amount");
                // G29 writes the decimal without exponent or culture, for example 12.30m is
                // written as 12.30.
                writer.WriteRawValue((portion.Amount).ToString("G29", CultureInfo.InvariantCulture));
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // The serialized form must obey the same size limit as Parse, or it could not be read
        // back.
        if (stream.Length > MaximumJsonBytes)
            throw Invalid();
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    static IReadOnlyList<FinancialAdjustmentFundLeg> Validate(
        IEnumerable<FinancialAdjustmentFundLeg> allocations,
        decimal expectedTotal,
        bool requireCanonicalOrder = false)
    {
        // The total passes the same cent and range rules as each leg, so an equal sum can only
        // occur between valid amounts.
        if (allocations is null || !IsSharedCentAmount(expectedTotal))
            throw Invalid();
        // Do not let a hostile caller materialize an unbounded sequence before the shape gate.
        var values = allocations.Take(MaximumAllocations + 1).ToArray();
        // Fund ids must be distinct under ordinal comparison, so "A" and "a" count as two
        // different funds.
        if (values.Length is < 1 or > MaximumAllocations ||
            values.Any(portion => portion is null || !IsFundId(portion.FundId) || !IsSharedCentAmount(portion.Amount)) ||
            values.Select(portion => portion.FundId).Distinct(StringComparer.Ordinal).Count() != values.Length ||
            values.Sum(portion => portion.Amount) != expectedTotal)
            throw Invalid();
        // Ordinal comparison makes DFE/dfe, byte by byte, independent of culture.
        var ordered = values.OrderBy(portion => portion.FundId, StringComparer.Ordinal).ToArray();
        // When order is required, it is compared by id only. Ids are already known to be distinct
        // at this point.
        if (requireCanonicalOrder && !values.Select(portion => portion.FundId)
                .SequenceEqual(ordered.Select(portion => portion.FundId), StringComparer.Ordinal))
            throw Invalid();
        return ordered;
    }

    static bool IsFundId(string? id)
    {
        // The interface uses this string as an own-property key in the ephemeral preview/summary maps.
        // Reject prototype/path-shaped and unmatched-UTF-16 values so they remain impossible during
        // analysis and rendering; an all-ASCII stored identity can never stop matching a later UI row.
        if (string.IsNullOrWhiteSpace(id) || id!.Length > 128 || id.Any(character =>
                character is '.' or '[' or ']' or '/' or '$' or '#' or <= '\u001f' or '\u007f'))
            return false;
        return IsWellFormedUtf16(id);
    }

    /// <summary>
    /// Valid amounts are positive, have at most two decimals, are no more than (2^53 - 1) / 100,
    /// and give the same cents after a trip through double. For example 12.34 becomes "12.34", then
    /// 1234, which equals 12.34 * 100.
    /// </summary>
    static bool IsSharedCentAmount(decimal amount) =>
        amount > 0m && decimal.Round(amount, 2) == amount && amount <= 90_071_992_547_409.91m &&
        (decimal)ParseExactCents(((double)amount).ToString("R", CultureInfo.InvariantCulture)) == amount * MaximumAllocations;

    static bool IsWellFormedUtf16(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            if (char.IsHighSurrogate(text[i]))
            {
                // A high surrogate must be followed at once by a low one. A lone surrogate
                // anywhere makes the text invalid.
                if (++i >= text.Length || !char.IsLowSurrogate(text[i])) return false;
            }
            else if (char.IsLowSurrogate(text[i])) return false;
        }
        return true;
    }

    static long ParseExactCents(string raw)
    {
        if (raw.Length > 128)
            throw Invalid();
        var match = DecimalSpelling().Match(raw);
        if (!match.Success || match.Groups[1].Value == "-")
            throw Invalid();
        // The integer and fraction digits are joined, for example "1.5e1" gives mantissa 15 and
        // exponent 1.
        var digits = match.Groups[2].Value + match.Groups[3].Value;
        var mantissa = BigInteger.Parse(digits, CultureInfo.InvariantCulture);
        if (mantissa <= 0 || !int.TryParse(
                match.Groups[4].Success ? match.Groups[4].Value : "0",
                NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture,
                out var exponent))
            throw Invalid();
        // Spacious input spellings are accepted, but persisted/money-producing values must be the exact
        // two-decimal canon.
        var scale = (long)exponent - match.Groups[3].Value.Length + 2;
        // The scale is exponent minus fraction length plus 2. For "1.5e1" that is 1 - 1 + 2 = 2,
        // so 15 becomes 1500 cents.
        if (scale >= 0)
        {
            // Capping the scale at 16 stops a huge exponent from building an enormous BigInteger
            // before the range check.
            if (scale > 16)
                throw Invalid();
            mantissa *= BigInteger.Pow(10, (int)scale);
        }
        else
        {
            // The divisor is limited by the digit count, so a tiny exponent cannot force a large
            // power of ten.
            if (-scale > digits.Length)
                throw Invalid();
            var divisor = BigInteger.Pow(10, (int)-scale);
            // Sub-cent digits that are not zero are rejected rather than rounded. "12.345" fails,
            // while "12.340" gives 1234.
            if (mantissa % divisor != 0)
                throw Invalid();
            mantissa /= divisor;
        }
        if (mantissa <= 0 || mantissa > MaximumSafeCents)
            throw Invalid();
        return (long)mantissa;
    }

    /// <summary>
    /// This follows JSON number syntax loosely but allows leading zeros. The minus sign is captured
    /// only so it can be rejected.
    /// </summary>
    [GeneratedRegex("^(-?)([0-9]+)(?:\\.([0-9]+))?(?:[eE]([+-]?[0-9]+))?$", RegexOptions.CultureInvariant)]
    private static partial Regex DecimalSpelling();

    static InvalidOperationException Invalid(Exception? inner = null) =>
        new("The correction's fund allocations are invalid or incomplete. Each fund needs one positive exact-cent portion and the portions must equal the full correction amount. Review the original accounting evidence; no unclassified balance was substituted.", inner);
}
