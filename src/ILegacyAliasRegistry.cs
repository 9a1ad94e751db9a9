using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BuildingBlocks.CommonLinq.TableServices;

namespace BuildingBlocks.CommonLinq.Legacy;

/// <summary>
/// Resolves user-facing aliases of an entity's fields to their column names.
/// </summary>
public interface ILegacyAliasRegistry
{
     /// <summary>
     /// Resolves a user-facing alias or an actual column name of
     /// <paramref name="entityType"/> to the column name used at runtime.
     /// </summary>
    string Resolve(Type entityType, string fieldOrAlias);

    /// <summary>
    /// Follows the Try pattern: false means entityType has no aliases to read.
    /// </summary>
    bool TryGetAliases(Type entityType, out IReadOnlyDictionary<string, string> aliases);
}
