/*
 * Immutable record holding a three-way comparison's summary texts, baseline and review flags, and
 * per-field results.
 */
using System.Collections.Generic;

namespace CharitySync.Services;

public sealed record SyncThreeWayComparisonResult(
    bool HasTrustedBaseline,
    string Summary,
    string DisplayText,
    bool RequiresManualReview,
    IReadOnlyList<SyncThreeWayFieldComparison> Fields);
