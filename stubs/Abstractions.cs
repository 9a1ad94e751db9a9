// Stand-in for the CommonLinq expression engine's abstractions, which cannot be had here: only
// the members that the library calls.
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using BuildingBlocks.CommonLinq.Core.Services;

namespace BuildingBlocks.CommonLinq.Abstractions;

/// <summary>
/// A builder of expressions for one kind of arguments.
/// </summary>
public abstract class AbstractCommonLinqExpressionBuilderService<TArgs>
{
    public abstract bool CanBuildExpression(ICommonLinqExpressionBuilderContext context, TArgs args);

    public abstract Task<Expression> BuildExpressionAsync(ICommonLinqExpressionBuilderContext context, TArgs args, CancellationToken cancellationToken);
}

/// <summary>
/// What a builder is given: the named sources in scope and the rule builder.
/// </summary>
public interface ICommonLinqExpressionBuilderContext
{
    bool TryGetSource(string name, out Expression source);

    CommonLinqRuleBuilder RuleBuilder { get; }
}
