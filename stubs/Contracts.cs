// Stand-in for the CommonLinq expression engine's contracts, which cannot be had here: only the
// members that the library calls.
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using BuildingBlocks.CommonLinq.Abstractions;
using Google.Protobuf;

namespace BuildingBlocks.CommonLinq.Contracts;

/// <summary>
/// A custom rule of a CommonLinq expression, told apart by its Op.
/// </summary>
public interface IHasCommonLinqExpressionCustomRule
{
    string Op { get; }
}

/// <summary>
/// A custom rule whose Value holds one protobuf message.
/// </summary>
public class CommonLinqExpressionCustomRuleV1 : IHasCommonLinqExpressionCustomRule
{
    public string Op { get; set; }
    public CommonLinqWrappedAny Value { get; set; } = new();
}

/// <summary>
/// Holds one protobuf message, or none.
/// </summary>
public class CommonLinqWrappedAny
{
    private IMessage _message;

    public static CommonLinqWrappedAny Pack(IMessage message) => new() { _message = message };

    public bool Assign(out IMessage value)
    {
        value = _message;
        return value != null;
    }
}

/// <summary>
/// A node of a CommonLinq expression tree: a rule set, a custom rule or a rule around another node.
/// </summary>
public class CommonLinqExpression
{
    public CommonLinqExpressionRuleSet ExprRuleSet { get; set; }
    public CommonLinqExpressionCustomRuleAny ExprCustomRuleAny { get; set; }
    public CommonLinqExpressionRule ExprRule { get; set; } = new();
}

/// <summary>
/// Rules combined by Op.
/// </summary>
public class CommonLinqExpressionRuleSet
{
    public string Op { get; set; }
    public List<CommonLinqExpression> Rules { get; } = [];
}

/// <summary>
/// A custom rule of a named Type whose Value holds one protobuf message.
/// </summary>
public class CommonLinqExpressionCustomRuleAny
{
    public string Type { get; set; }
    public string Op { get; set; }
    public CommonLinqWrappedAny Value { get; set; }
}

/// <summary>
/// An operator applied to one node.
/// </summary>
public class CommonLinqExpressionRule
{
    public string Op { get; set; }
    public CommonLinqExpression Rule { get; set; }
}

/// <summary>
/// What the engine calls to turn a custom rule into an expression.
/// </summary>
public interface ICommonLinqExpressionCustomRuleBuilder
{
    bool CanBuildExpression(ICommonLinqExpressionBuilderContext context, IHasCommonLinqExpressionCustomRule args);

    Task<Expression> BuildExpressionAsync(ICommonLinqExpressionBuilderContext context, IHasCommonLinqExpressionCustomRule args, CancellationToken cancellationToken);
}
