/*
 * Turns the text of a downloaded bank statement into a BankStatementImportDocument holding dated,
 * signed transaction rows, a SHA-256 fingerprint and a profile label. Analyze sends OFX/QFX input
 * to a tag-based parser and everything else to a CSV path. The CSV path finds a header row, maps
 * columns by normalized header names or by a caller's mapping, and parses each record into a row.
 * Two exact five- and seven-column layouts switch to invariant number and date parsing, run
 * running-balance checks and may take an account suffix from the file name. ForPeriod can then
 * trim an analyzed document to a date range and re-fingerprint it.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace CharitySync.Services;

/// <summary>Parses and normalizes downloaded bank statement CSV and OFX/QFX files into an import document.</summary>
public sealed class BankStatementImportService
{
    /// <summary>
    /// Candidates are compared against NormalizeHeader output, so they hold only lowercase letters
    /// and digits. "Posting Date" matches "postingdate". FindIndex takes the first candidate in
    /// array order that is present.
    /// </summary>
    private static readonly string[] DateHeaders = { "date", "transactiondate", "posteddate", "postdate", "postingdate" };
    private static readonly string[] DescriptionHeaders = { "description", "memo", "details", "name", "payee" };
    private static readonly string[] AmountHeaders = { "amount", "transactionamount" };
    private static readonly string[] CreditHeaders = { "credit", "credits", "deposit", "deposits" };
    private static readonly string[] DebitHeaders = { "debit", "debits", "withdrawal", "withdrawals", "charge" };
    private static readonly string[] BalanceHeaders = { "balance", "runningbalance" };

    /// <summary>
    /// With no file name, OFX input is recognized here only by an "&lt;OFX" marker in the content.
    /// </summary>
    public IReadOnlyList<BankStatementImportRow> Parse(string csv) => Analyze(csv).Rows;

    public BankStatementImportDocument Analyze(string content) => Analyze(content, null);

    public BankStatementImportDocument Analyze(string content, string? fileName, BankStatementColumnMapping? mapping = null)
    {
        if (string.IsNullOrWhiteSpace(content)) throw new InvalidOperationException("The selected statement file is empty.");
        var extension = Path.GetExtension(fileName ?? string.Empty);
        // An .ofx or .qfx extension, compared ignoring case, or an "<OFX" marker anywhere in the
        // text selects the OFX path. All other input is treated as CSV, and a mapping is used only
        // there.
        return extension.Equals(".ofx", StringComparison.OrdinalIgnoreCase) || extension.Equals(".qfx", StringComparison.OrdinalIgnoreCase) || content.Contains("<OFX", StringComparison.OrdinalIgnoreCase)
            ? AnalyzeOfx(content)
            : AnalyzeCsv(content, fileName, mapping);
    }

    /// <summary>
    /// Bounds are inclusive and compare calendar dates only, so time parts of start, end and row
    /// dates are ignored.
    /// </summary>
    public BankStatementImportDocument ForPeriod(BankStatementImportDocument document, DateTime start, DateTime end)
    {
        if (end.Date < start.Date) throw new InvalidOperationException("Select a valid statement period.");
        var rows = document.Rows.Where(row => row.TransactionDate.Date >= start.Date && row.TransactionDate.Date <= end.Date).ToArray();
        if (rows.Length == 0) throw new InvalidOperationException("The selected file has no transactions in this statement period.");
        // Each row becomes a JSON array of invariant strings, with a missing balance written as
        // JSON null. Sorting ordinally makes the hash independent of row order. Row numbers are
        // left out, so the same transactions at different file positions hash alike.
        var stableLines = rows.Select(row => JsonSerializer.Serialize(new[]
        {
            row.TransactionDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), row.Description,
            row.Amount.ToString("G29", CultureInfo.InvariantCulture), row.Balance?.ToString("G29", CultureInfo.InvariantCulture)
        })).Order(StringComparer.Ordinal);
        // The version tag and period bounds are part of the hashed text, so identical rows
        // selected for a different period get a different fingerprint.
        var canonical = FormattableString.Invariant($"statement-period-v1\n{start:yyyy-MM-dd}\n{end:yyyy-MM-dd}\n{string.Join('\n', stableLines)}");
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        // The with expression keeps Profile, AccountSuffix and any other properties, replacing
        // only the rows and the fingerprint.
        return document with { Rows = rows, FileFingerprint = fingerprint };
    }

    /// <summary>
    /// Returns the last four digits of the label when no further digit precedes them, allowing a
    /// trailing ")" and spaces. "Checking (1234)" gives "1234". "Acct 12345" gives null because a
    /// digit precedes the final four. A null label gives null.
    /// </summary>
    public static string? FindAccountSuffix(string? label) =>
        System.Text.RegularExpressions.Regex.Match(label ?? string.Empty, @"(?<!\d)([0-9]{4})\s*\)?\s*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant) is { Success: true } match
            ? match.Groups[1].Value : null;

    private static BankStatementImportDocument AnalyzeCsv(string csv, string? fileName, BankStatementColumnMapping? mapping)
    {
        if (string.IsNullOrWhiteSpace(csv)) throw new InvalidOperationException("The selected statement file is empty.");
        var records = ParseRecords(csv);
        // A file needs at least two records, but the header search below may still reject it.
        if (records.Count < 2) throw new InvalidOperationException("The statement must include a header and at least one transaction row.");

        var requestedDate = NormalizeHeader(mapping?.DateColumn ?? string.Empty);
        // Only the first ten records are searched, which lets preamble lines above the header be
        // skipped. A row qualifies if it has a date header (the mapped one when given) and,
        // without a mapping, a recognized amount, credit or debit header. With a mapping, any row
        // containing the date header qualifies.
        var headerIndex = records.Take(Math.Min(records.Count, 10)).Select((row, index) => new { Row = row, Index = index })
            .FirstOrDefault(candidate =>
            {
                var normalized = candidate.Row.Select(NormalizeHeader).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var dateColumn = requestedDate.Length > 0 ? normalized.Contains(requestedDate) : DateHeaders.Any(normalized.Contains);
                var recognizedAmount = mapping is not null || AmountHeaders.Any(normalized.Contains)
                    || CreditHeaders.Any(normalized.Contains) || DebitHeaders.Any(normalized.Contains);
                return dateColumn && recognizedAmount;
            })?.Index ?? -1;
        if (headerIndex < 0) throw new InvalidOperationException("The CSV needs a recognizable transaction header row.");

        // Blank header cells are dropped. When normalized names repeat, the leftmost column wins.
        var headers = records[headerIndex].Select((value, index) => new { Name = NormalizeHeader(value), Index = index })
            .Where(value => value.Name.Length > 0).GroupBy(value => value.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Index, StringComparer.OrdinalIgnoreCase);
        var dateIndex = FindIndex(headers, mapping?.DateColumn, DateHeaders);
        var descriptionIndex = FindIndex(headers, mapping?.DescriptionColumn, DescriptionHeaders);
        var amountIndex = FindIndex(headers, mapping?.AmountColumn, AmountHeaders);
        var creditIndex = FindIndex(headers, mapping?.CreditColumn, CreditHeaders);
        var debitIndex = FindIndex(headers, mapping?.DebitColumn, DebitHeaders);
        var balanceIndex = FindIndex(headers, mapping?.BalanceColumn, BalanceHeaders);
        // The layouts are matched exactly by header count and names. A column added or removed
        // falls back to culture-based parsing and a detected profile.
        var bankFriendlyCdExport = headers.Count == 7 && new[] { "date", "type", "description", "category", "amount", "balance", "note" }.All(headers.ContainsKey);
        var cdExport = headers.Count == 5 && new[] { "date", "description", "amount", "balance", "note" }.All(headers.ContainsKey);
        var invariantCsv = bankFriendlyCdExport || cdExport;
        // Because && binds tighter than ||, this throws when the date column is missing or when
        // none of the amount, credit and debit columns exists.
        if (dateIndex < 0 || amountIndex < 0 && creditIndex < 0 && debitIndex < 0)
            throw new InvalidOperationException("The CSV needs a date column and an amount, credit, deposit, debit, or withdrawal column.");

        var rows = new List<BankStatementImportRow>();
        for (var i = headerIndex + 1; i < records.Count; i++)
        {
            var record = records[i];
            if (record.All(string.IsNullOrWhiteSpace)) continue;
            // Row numbers are one-based record positions that count the header and any preamble
            // records, not physical lines, since a quoted field can span lines.
            var rowNumber = i + 1;
            var dateText = ValueAt(record, dateIndex);
            // The two fixed layouts accept only M-d-yyyy, M/d/yyyy or yyyy-MM-dd. Other files try
            // the current culture first and then the invariant culture.
            if (!(invariantCsv ? DateTime.TryParseExact(dateText, ["M-d-yyyy", "M/d/yyyy", "yyyy-MM-dd"], CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var date) : TryParseDate(dateText, out date)))
                throw new InvalidOperationException($"Statement row {rowNumber} has an invalid transaction date.");

            decimal amount;
            // A signed amount column takes priority. If it is blank or unparsable, the credit and
            // debit columns are used. When neither of those exists, both read as 0 and the row is
            // rejected.
            if (amountIndex >= 0 && TryParseMoney(ValueAt(record, amountIndex), out var signedAmount, invariantCsv))
                amount = signedAmount;
            else
            {
                var credit = ReadAmountColumn(record, creditIndex, rowNumber, invariantCsv);
                var debit = ReadAmountColumn(record, debitIndex, rowNumber, invariantCsv);
                if (credit == 0 && debit == 0) throw new InvalidOperationException($"Statement row {rowNumber} has no valid amount.");
                if (credit != 0 && debit != 0) throw new InvalidOperationException($"Statement row {rowNumber} lists both a credit and a debit.");
                // Both sides are absolute values, so the sign comes only from which column is
                // filled. A debit of "(25.00)" reads as 25 and gives an amount of -25.
                amount = credit - debit;
            }

            var balanceText = ValueAt(record, balanceIndex);
            decimal balanceAmount;
            // Balances are optional. In non-invariant files an unreadable balance quietly becomes
            // null, while the fixed layouts reject any non-blank balance they cannot parse.
            decimal? balance = TryParseMoney(balanceText, out balanceAmount, invariantCsv) ? balanceAmount : new decimal?();
            if (invariantCsv && balance is null && !string.IsNullOrWhiteSpace(balanceText)) throw new InvalidOperationException($"Statement row {rowNumber} has an invalid balance.");
            rows.Add(new BankStatementImportRow(rowNumber, date.Date, ValueAt(record, descriptionIndex).Trim(), amount, balance));
        }

        if (rows.Count == 0) throw new InvalidOperationException("The statement must include at least one transaction row.");
        if (invariantCsv) CheckRunningBalances(rows, cdExport);
        // A mapping takes precedence over the fixed layouts, and the layouts take precedence over
        // header-based detection.
        var profile = mapping is not null ? "Custom CSV mapping" : bankFriendlyCdExport ? "Bank activity CSV" : cdExport ? "CD activity CSV" : DetectProfile(headers.Keys);
        // The hash covers the header and every later record, with fields trimmed and rejoined by
        // commas. Preamble lines do not affect it, and quoting is not preserved.
        var normalized = string.Join('\n', records.Skip(headerIndex).Select(record => string.Join(',', record.Select(value => value.Trim()))));
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        return new BankStatementImportDocument(profile, fingerprint, rows)
        {
            AccountSuffix = invariantCsv && Path.GetFileNameWithoutExtension(fileName)?.StartsWith("Transactions ", StringComparison.OrdinalIgnoreCase) == true
                ? FindAccountSuffix(Path.GetFileNameWithoutExtension(fileName)) : null
        };
    }

    /// <summary>
    /// A blank cell counts as 0, a non-blank cell that cannot be parsed throws, and the sign is
    /// discarded so the caller can apply its own direction.
    /// </summary>
    private static decimal ReadAmountColumn(IReadOnlyList<string> record, int index, int rowNumber, bool invariant)
    {
        var text = ValueAt(record, index);
        if (string.IsNullOrWhiteSpace(text)) return 0;
        if (!TryParseMoney(text, out var amount, invariant)) throw new InvalidOperationException($"Statement row {rowNumber} has an invalid credit or debit amount.");
        return Math.Abs(amount);
    }

    private static void CheckRunningBalances(List<BankStatementImportRow> rows, bool cdExport)
    {
        if (rows.Count < 2) return;
        // When the first row's date is earlier than the last row's, each row at index i is
        // compared as newer against the row at i-1. Otherwise the row at i-1 is treated as newer.
        var newestFirst = rows[0].TransactionDate < rows[^1].TransactionDate;
        if (rows[0].TransactionDate == rows[^1].TransactionDate)
        {
            // When all rows share the first and last date, both orientations are tried, and the
            // one with fewer discrepancies is chosen. A tie treats the earlier index as newer.
            var pairs = rows.Zip(rows.Skip(1)).ToArray();
            newestFirst = pairs.Count(pair => HasBalanceDiscrepancy(pair.Second, pair.First)) < pairs.Count(pair => HasBalanceDiscrepancy(pair.First, pair.Second));
        }
        for (var i = 1; i < rows.Count; i++)
        {
            var newerIndex = newestFirst ? i : i - 1;
            var olderIndex = newestFirst ? i - 1 : i;
            var newer = rows[newerIndex];
            var older = rows[olderIndex];
            // For example, an older balance of 100 and a newer balance of 130 require a newer
            // amount of 30, so an amount of 25 flags the newer row. Rows lacking either balance
            // are never flagged here.
            if (HasBalanceDiscrepancy(newer, older)) rows[newerIndex] = newer with { HasBalanceDiscrepancy = true };
            // Only in the five-column layout, two adjacent positive "Interest payment" rows with
            // equal balances also flag the older row.
            if (cdExport && newer.Balance is { } balance && balance == older.Balance && IsInterestPayment(newer) && IsInterestPayment(older)) rows[olderIndex] = older with { HasBalanceDiscrepancy = true };
        }
    }

    private static bool HasBalanceDiscrepancy(BankStatementImportRow newer, BankStatementImportRow older) =>
        newer.Balance is { } updatedBalance && older.Balance is { } priorBalance && updatedBalance - priorBalance != newer.Amount;

    private static bool IsInterestPayment(BankStatementImportRow row) =>
        row.Amount > 0 && row.Description.Equals("Interest payment", StringComparison.OrdinalIgnoreCase);

    private static BankStatementImportDocument AnalyzeOfx(string content)
    {
        // A block ends at its closing tag or, if that tag is absent, just before the next STMTTRN
        // or </BANKTRANLIST>. This lets unclosed SGML-style transactions still be captured.
        // Singleline lets a block span lines.
        var matches = Regex.Matches(content, @"<STMTTRN>(.*?)(?:</STMTTRN>|(?=<STMTTRN>|</BANKTRANLIST>))", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (matches.Count == 0) throw new InvalidOperationException("The OFX/QFX file does not contain any statement transactions.");
        var rows = new List<BankStatementImportRow>(matches.Count);
        for (var i = 0; i < matches.Count; i++)
        {
            var block = matches[i].Groups[1].Value;
            var dateText = OfxValue(block, "DTPOSTED");
            var amountText = OfxValue(block, "TRNAMT");
            // A comma is replaced by a point before parsing, so "12,50" is read as 12.50 under the
            // invariant culture.
            if (!TryParseOfxDate(dateText, out var date) || !TryParseMoney(amountText.Replace(',', '.'), out var amount, invariant: true))
                throw new InvalidOperationException($"OFX/QFX transaction {i + 1} has an invalid date or amount.");
            // Blank parts are dropped, and a MEMO equal to the NAME, ignoring case, is kept once.
            var description = string.Join(" - ", new[] { OfxValue(block, "NAME"), OfxValue(block, "MEMO") }
                .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase));
            rows.Add(new BankStatementImportRow(i + 1, date.Date, description, amount, null));
        }
        // All whitespace is removed and the text is upper-cased before hashing, so re-indented or
        // case-changed copies of a file get the same fingerprint.
        var canonical = Regex.Replace(content, @"\s+", string.Empty).ToUpperInvariant();
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        return new BankStatementImportDocument("OFX/QFX", fingerprint, rows);
    }

    private static string OfxValue(string block, string tag)
    {
        // Takes the text after the first matching tag up to the next "<" or line break, which
        // works whether or not the element has a closing tag.
        var match = Regex.Match(block, "<" + Regex.Escape(tag) + @">\s*([^<\r\n]+)", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
    }

    private static bool TryParseOfxDate(string value, out DateTime date)
    {
        date = default;
        // Only the leading digits count, and their first eight are read as yyyyMMdd. Any time,
        // fractional seconds or bracketed zone after them is ignored.
        var digits = new string(value.TakeWhile(char.IsDigit).ToArray());
        return digits.Length >= 8 && DateTime.TryParseExact(digits[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }

    private static string DetectProfile(IEnumerable<string> headerNames)
    {
        var names = headerNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The checks run in order, so a file with "details" and "postingdate" is labeled by the
        // first test even if later ones would also match.
        return names.Contains("details") && names.Contains("postingdate") ? "Chase"
            : names.Contains("runningbalance") || names.Contains("postdate") ? "Bank of America"
            : names.Contains("debit") && names.Contains("credit") ? "Credit/debit columns" : "Generic CSV";
    }

    private static int FindIndex(IReadOnlyDictionary<string, int> headers, string? configured, IEnumerable<string> candidates)
    {
        var requested = NormalizeHeader(configured ?? string.Empty);
        // A configured name overrides the candidate list entirely. If it is not found, the result
        // is -1 even when a candidate header exists.
        if (requested.Length > 0) return headers.TryGetValue(requested, out var index) ? index : -1;
        return candidates.Select(candidate => headers.TryGetValue(candidate, out var index) ? index : -1).FirstOrDefault(index => index >= 0, -1);
    }

    /// <summary>
    /// "Transaction Amount ($)" becomes "transactionamount".
    /// </summary>
    private static string NormalizeHeader(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    /// <summary>
    /// An absent column (-1) or a short record reads as an empty string, which callers treat as
    /// blank.
    /// </summary>
    private static string ValueAt(IReadOnlyList<string> record, int index) => index >= 0 && index < record.Count ? record[index] : string.Empty;
    private static bool TryParseDate(string value, out DateTime date) =>
        DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out date) ||
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date);

    /// <summary>
    /// Parentheses mark a negative amount, and a dollar sign is stripped. "($1,234.50)" yields
    /// -1234.50, and a trailing sign such as "25.00-" is also accepted. In invariant mode only the
    /// invariant culture is tried; otherwise the current culture is tried first.
    /// </summary>
    private static bool TryParseMoney(string value, out decimal amount, bool invariant = false)
    {
        amount = default;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim();
        // Only a value wrapped in both parentheses counts as negative, yet the Trim below strips
        // an unmatched parenthesis as well.
        var negative = text.StartsWith('(') && text.EndsWith(')');
        text = text.Trim('(', ')').Replace("$", string.Empty, StringComparison.Ordinal).Trim();
        var parsed = invariant ? decimal.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowCurrencySymbol, CultureInfo.InvariantCulture, out amount)
            : decimal.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowCurrencySymbol, CultureInfo.CurrentCulture, out amount) ||
              decimal.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowCurrencySymbol, CultureInfo.InvariantCulture, out amount);
        if (!parsed) return false;
        if (negative) amount = -Math.Abs(amount);
        return true;
    }

    private static List<List<string>> ParseRecords(string csv)
    {
        var records = new List<List<string>>();
        var record = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < csv.Length; i++)
        {
            var c = csv[i];
            if (c == '"')
            {
                // Inside a quoted field a doubled quote adds one literal quote. Any other quote
                // character toggles quoted mode, even in the middle of a field.
                if (quoted && i + 1 < csv.Length && csv[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (c == ',' && !quoted) { record.Add(field.ToString()); field.Clear(); }
            else if ((c == '\r' || c == '\n') && !quoted)
            {
                // CRLF is consumed as one break. Lone CR and lone LF also end a record when
                // outside quotes.
                if (c == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n') i++;
                record.Add(field.ToString()); field.Clear(); records.Add(record); record = new List<string>();
            }
            else field.Append(c);
        }
        if (quoted) throw new InvalidOperationException("The CSV has an unclosed quoted field.");
        // Keeps a final record that lacks a trailing newline. Text ending in a newline adds no
        // empty record.
        if (field.Length > 0 || record.Count > 0) { record.Add(field.ToString()); records.Add(record); }
        return records;
    }
}
