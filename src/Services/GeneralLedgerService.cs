/*
 * Immutable records for general ledger data: one line per debit or credit entry, and a snapshot
 * that groups the lines with their totals, a SHA-256 string and a journal schema version.
 */
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed record GeneralLedgerLine(
    DateTime Date,
    string SourceType,
    string SourceId,
    string Description,
    string Account,
    string Fund,
    decimal Debit,
    decimal Credit);

public sealed record GeneralLedgerSnapshot(
    IReadOnlyList<GeneralLedgerLine> Lines,
    decimal DebitTotal,
    decimal CreditTotal,
    string Sha256,
    int JournalSchemaVersion);
