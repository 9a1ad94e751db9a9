/*
 * Converts a FilterRuleSet tree in two ways. One produces a CommonLinqExpression tree whose leaf
 * rules are packed whole as custom "FilterRule" entries. The other produces a single
 * Expression<Func<TEntity, bool>> predicate. Both walk the rules in order, recurse into nested
 * sets and apply the set's IsNot flag after its children. The predicate path builds each leaf with
 * LegacyExpressionBuilder, drops rules that fail or produce nothing, and folds the rest left to
 * right by the set's condition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using BuildingBlocks.CommonLinq.Contracts;
using Serilog;

namespace BuildingBlocks.CommonLinq.Legacy;

public static class CustomCommonLinqFiltersExtensions
{
    public static CommonLinqExpression MapToCommonLinqExpressionByExpression(
        this App.Grpc.Protobuf.Common.v1.DTO.FilterRuleSet filters, Expression currentExpression)
    {
        // Closes MapToCommonLinqExpression over the expression's own Type, not an element type,
        // and calls it by reflection; exceptions from the mapping surface wrapped in
        // TargetInvocationException.
        return (CommonLinqExpression)typeof(CustomCommonLinqFiltersExtensions)
            .GetMethod(nameof(MapToCommonLinqExpression), BindingFlags.Public | BindingFlags.Static)!
            .MakeGenericMethod(currentExpression.Type)
            .Invoke(null, [filters])!;
    }

    public static CommonLinqExpression MapToCommonLinqExpression<TEntity>(
        this App.Grpc.Protobuf.Common.v1.DTO.FilterRuleSet filters) where TEntity : class
    {
        // The Condition string is copied into Op as it is, without being parsed.
        var root = new CommonLinqExpression
        {
            ExprRuleSet = new()
            {
                Op = filters.Condition
            }
        };

        var result = root.ExprRuleSet;
        foreach (var expr in filters.Rules)
        {
            // Nested sets recurse, so the output mirrors the input nesting; TEntity is only passed
            // down and plays no other part in the mapping.
            if (expr.ValueCase == App.Grpc.Protobuf.Common.v1.DTO.FilterRulesValue.ValueOneofCase.RuleSet)
            {
                result.Rules.Add(expr.RuleSet.MapToCommonLinqExpression<TEntity>());
            }
            else
            {
                // Leaf rules are not translated here: the raw rule is packed whole into a custom
                // rule that carries "FilterRule" as both its type and its operator.
                var exp = new CommonLinqExpression
                {
                    ExprCustomRuleAny = new()
                    {
                        Type = "FilterRule",
                        Op = "FilterRule",
                        Value = CommonLinqWrappedAny.Pack(expr.Rule)
                    }
                };

                result.Rules.Add(exp);
            }
        }

        // Negation wraps the finished group in a "!" rule and leaves its children unchanged.
        if (filters is { IsNot: true })
        {
            return new CommonLinqExpression
            {
                ExprRule =
                {
                    Op = "!", Rule = root
                }
            };
        }

        return root;
    }

    private static LogicExpressionType GetLogicExpressionType(this string condition)
    {
        // Parsing ignores case, and a condition that does not parse falls back to And.
        return !Enum.TryParse<LogicExpressionType>(condition, true, out var filterType)
            ? LogicExpressionType.And
            : filterType;
    }

    public static Expression<Func<TEntity, bool>> ApplyGroupFilter<TEntity>(this
        App.Grpc.Protobuf.Common.v1.DTO.FilterRuleSet filters) where TEntity : class
    {
        // A null result means no filter: the nested-set branch below skips it, and the filtersV3
        // builder replaces it with x => true.
        if (filters == null || filters.Rules.Count == 0)
            return null;

        List<Expression<Func<TEntity, bool>>> expressions = [];
        var condition = filters.Condition.GetLogicExpressionType();
        foreach (var filter in filters.Rules)
        {
            try
            {
                if (filter.ValueCase == App.Grpc.Protobuf.Common.v1.DTO.FilterRulesValue.ValueOneofCase.RuleSet)
                {
                    var eRuleSet = filter.RuleSet.ApplyGroupFilter<TEntity>();
                    if (eRuleSet != null)
                        expressions.Add(eRuleSet);
                }
                else
                {
                    // Each leaf gets its own parameter named "x", registered in letVariables so
                    // formula strings can refer to the entity as x.
                    var param = Expression.Parameter(typeof(TEntity), "x");
                    var letVariables = new Dictionary<string, ParameterExpression> { { "x", param }, };
                    Expression fieldExpression = null;
                    Expression valueExpression = null;
                    if (!string.IsNullOrEmpty(filter.Rule.FieldExpression))
                        fieldExpression = LegacyExpressionBuilder.GetFormulaExpressionFromString(letVariables, filter.Rule.FieldExpression);
                    if (!string.IsNullOrEmpty(filter.Rule.ValueExpression))
                        valueExpression = LegacyExpressionBuilder.GetFormulaExpressionFromString(letVariables, filter.Rule.ValueExpression);
                    // A parsed field expression takes priority; the predicate is built from the
                    // plain Field name only when FieldExpression is empty or parses to null.
                    if (fieldExpression == null)
                    {
                        var eFilter = LegacyExpressionBuilder.BuildPredicate<TEntity>(filter.Rule.Field, filter.Rule.Operator, filter.Rule.Value, valueExpression, letVariables);
                        if (eFilter != null)
                            expressions.Add(eFilter);
                    }
                    else
                    {
                        var eFilter = LegacyExpressionBuilder.BuildPredicate<TEntity>(fieldExpression, filter.Rule.Operator, filter.Rule.Value, valueExpression, letVariables);
                        if (eFilter != null)
                            expressions.Add(eFilter);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure in any rule, nested or leaf, is logged and that rule is dropped, so
                // the group is built from the remaining rules.
                Log.Warning("ApplyGroupFilter ex {msg} {trace}", e.Message, e.StackTrace);
            }
        }

        // Reached when every rule failed or produced null; IsNot is not applied then, and null is
        // returned as for an empty set.
        if (!expressions.Any())
            return null;

        var combinedExp = expressions.First();
        // Left fold: predicates a, b and c under Or give (a or b) or c; a single predicate passes
        // through unchanged and the condition goes unused.
        for (var i = 1; i < expressions.Count; i++)
        {
            var nextExpression = expressions[i];
            combinedExp = condition switch
            {
                LogicExpressionType.And or LogicExpressionType.NAnd => combinedExp.AndAlso(nextExpression, condition),
                LogicExpressionType.Or or LogicExpressionType.Nor => combinedExp.OrElse(nextExpression, condition),
                LogicExpressionType.Xor or LogicExpressionType.XNor => combinedExp.Xor(nextExpression, condition),
                _ => combinedExp.And(nextExpression, LogicExpressionType.And)
            };
        }

        // A negated group selects the rows that its combined rules do not.
        return filters.IsNot ? Expression.Lambda<Func<TEntity, bool>>(Expression.Not(combinedExp.Body), combinedExp.Parameters) : combinedExp;
    }
}
