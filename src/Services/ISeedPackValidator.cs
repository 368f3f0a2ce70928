/*
 * Prepares seed pack table metadata, keyed by string, from a pack and the EF Core model.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Metadata;

namespace CharitySync.Services;

public interface ISeedPackValidator
{
    IReadOnlyDictionary<string, SeedPackTableMetadata> Prepare(SeedPack pack, IModel model);
}
