/*
 * Immutable record describing one recovery difference by table, record id and description.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using CharitySync.Data;
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public sealed record FinancialPostingRecoveryDifference(
    string TableName,
    string RecordId,
    string Description);
