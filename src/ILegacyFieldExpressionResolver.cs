using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace BuildingBlocks.CommonLinq.Legacy;

/// <summary>
/// Resolves column references inside user-supplied query strings for
/// <see cref="LegacyExpressionBuilder"/>.
/// </summary>
public interface ILegacyFieldExpressionResolver
{
    /// <summary>
    /// True if the given (entityType, field-name) pair can be resolved.
    /// </summary>
    bool CanResolve(Type entityType, string field);

    /// <summary>
    /// CLR type of the named field.
    /// </summary>
    Type? ResolveMemberType(Type entityType, string field);

    /// <summary>
    /// Builds the expression for <c>field</c> against
    /// <paramref name="instance"/>, applying the named args.
    /// </summary>
    Expression ResolveForInstance(Type instanceType,  Expression instance, string field,
        IReadOnlyDictionary<string, object?> args);

    
    /// <summary>
    /// Takes no entity type, so one expression serves every entity.
    /// </summary>
    Expression EfFunctionsExpression();
}
