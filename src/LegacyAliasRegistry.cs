using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using BuildingBlocks.CommonLinq.Legacy;

namespace BuildingBlocks.CommonLinq.TableServices;

/// <summary>
/// A property's user-facing alias is its [DisplayName]. Each entity type's aliases are read once
/// and matched ignoring case.
/// </summary>
public class LegacyAliasRegistry : ILegacyAliasRegistry
{
    private readonly ConcurrentDictionary<Type, IReadOnlyDictionary<string, string>> _aliases = new();

    /// <summary>
    /// An alias gives its property's name; any other name comes back unchanged.
    /// </summary>
    public string Resolve(Type entityType, string fieldOrAlias)
    {
        return TryGetAliases(entityType, out var aliases) && aliases.TryGetValue(fieldOrAlias, out var name)
            ? name
            : fieldOrAlias;
    }

    public bool TryGetAliases(Type entityType, out IReadOnlyDictionary<string, string> aliases)
    {
        aliases = _aliases.GetOrAdd(entityType, type => type.GetProperties()
            .Select(e => (Alias: e.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName, e.Name))
            .Where(e => !string.IsNullOrEmpty(e.Alias))
            .ToDictionary(e => e.Alias!, e => e.Name, StringComparer.OrdinalIgnoreCase));
        return aliases.Count > 0;
    }
}
