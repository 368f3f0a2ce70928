/*
 * Pairs a member id with the text to display for it.
 */
using CharitySync.Converters;
using CharitySync.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Controls;

namespace CharitySync.Services;

public sealed record MemberMergeChoice(string MemberId, string DisplayText);
