/*
 * Holds the outcome of an account deletion request: whether it was accepted, and a message.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed record AccountDeletionRequestResult(bool Accepted, string Message);
