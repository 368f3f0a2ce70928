/*
 * Parses seed pack JSON from a stream into a ParsedSeedPack, with optional cancellation.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CharitySync.Services;

public interface ISeedPackParser
{
    Task<ParsedSeedPack> ParseAsync(Stream json, CancellationToken cancellationToken = default);
}
