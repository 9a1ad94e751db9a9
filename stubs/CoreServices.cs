// Stand-in for the CommonLinq expression engine's services, which cannot be had here: the rule
// builder's one called member, and a plain context in which a caller does the engine's part.
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using BuildingBlocks.CommonLinq.Abstractions;

namespace BuildingBlocks.CommonLinq.Core.Services;

/// <summary>
/// Turns a rule's parameter into an expression.
/// </summary>
public class CommonLinqRuleBuilder
{
    public Task<Expression> BuildExprParamAsync(object value, ICommonLinqExpressionBuilderContext context, CancellationToken cancellationToken)
        => Task.FromResult<Expression>(Expression.Constant(value, value.GetType()));
}

/// <summary>
/// Named sources, the query being filtered under the empty key, and the rule builder.
/// </summary>
public class CommonLinqExpressionBuilderContext : ICommonLinqExpressionBuilderContext
{
    public Dictionary<string, Expression> Sources { get; } = [];

    public CommonLinqRuleBuilder RuleBuilder { get; } = new();

    public bool TryGetSource(string name, out Expression source) => Sources.TryGetValue(name, out source);
}
