/*
 * Turns a "filtersV3" custom rule into an expression that calls a generic filter method for the
 * entity type of the current source. BuildExpressionAsync reads the rule's value and asks the
 * context's rule builder for a sub-expression. CreateApplyGroupFilterCall then infers the entity
 * type with GetEntityType and wraps that sub-expression in a static call to
 * ApplyGroupFilter<TEntity>. The method returns null when the rule carries no value or the context
 * yields no source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BuildingBlocks.CommonLinq.Abstractions;
using BuildingBlocks.CommonLinq.Contracts;
using BuildingBlocks.CommonLinq.Core.Services;

namespace BuildingBlocks.CommonLinq.Legacy;

public class CommonLinqFiltersV3ExpressionBuilderService : AbstractCommonLinqExpressionBuilderService<IHasCommonLinqExpressionCustomRule>, ICommonLinqExpressionCustomRuleBuilder
{
    public override bool CanBuildExpression(ICommonLinqExpressionBuilderContext context, IHasCommonLinqExpressionCustomRule args)
    {
        // Matches only the V1 custom rule type, and compares the operator without regard to case,
        // so "FILTERSV3" is accepted too.
        return args is CommonLinqExpressionCustomRuleV1 && args.Op.Equals("filtersV3", StringComparison.OrdinalIgnoreCase);
    }

    public override async Task<Expression> BuildExpressionAsync(ICommonLinqExpressionBuilderContext context, IHasCommonLinqExpressionCustomRule args, CancellationToken cancellationToken)
    {
        if (!(args as CommonLinqExpressionCustomRuleV1).Value.Assign(out var value))
            return null;

        if (context.TryGetSource(string.Empty, out var currentExpression))
        {
            // The sub-expression becomes the argument of the generated call, so it must have the
            // FilterRuleSet type or Expression.Call throws.
            var subExpression = await context.RuleBuilder.BuildExprParamAsync(value, context, cancellationToken);
            return CreateApplyGroupFilterCall(currentExpression, subExpression);
        }

        return null;
    }

    private static Expression<Func<TEntity, bool>> ApplyGroupFilter<TEntity>(App.Grpc.Protobuf.Common.v1.DTO.FilterRuleSet filters) where TEntity : class
    {
        // Falls back to an always-true predicate when the group yields null, for example when it
        // has no rules, so this method never returns null.
        Expression<Func<TEntity, bool>> where = x => true;
        return filters.ApplyGroupFilter<TEntity>() ?? where;
    }


    private static MethodCallExpression CreateApplyGroupFilterCall(Expression currentExpression, Expression filtersExpression)
    {

        var entityType = GetEntityType(currentExpression);
        // Looks up the private static overload that takes one FilterRuleSet and closes it over the
        // inferred entity type; a source of IQueryable<Order> yields ApplyGroupFilter<Order>.
        var genericMethod = (typeof(CommonLinqFiltersV3ExpressionBuilderService).GetMethod(
                                 nameof(ApplyGroupFilter), BindingFlags.NonPublic | BindingFlags.Static,
                                 null, [typeof(App.Grpc.Protobuf.Common.v1.DTO.FilterRuleSet)], null)
                             ?? throw new InvalidOperationException("Could not find ApplyGroupFilter method.")
                            ).MakeGenericMethod(entityType);

        return Expression.Call(null, genericMethod, filtersExpression);

    }

    private static Type GetEntityType(Expression expression)
    {
        var type = expression.Type;

        // Generic types: IQueryable<T>, IEnumerable<T>, etc.
        if (type.IsGenericType)
        {
            var genDef = type.GetGenericTypeDefinition();

            if (genDef == typeof(IQueryable<>) ||
                genDef == typeof(IEnumerable<>))
                return type.GetGenericArguments()[0];

            // For a lambda such as Expression<Func<Order, bool>> the entity is the first Func
            // argument, Order.
            if (genDef == typeof(Expression<>))
            {
                var inner = type.GetGenericArguments()[0];
                if (inner.IsGenericType && inner.GetGenericTypeDefinition() == typeof(Func<,>))
                    return inner.GetGenericArguments()[0];
            }
        }

        // Any other shape ends here, including generic collections such as List<T>.
        throw new NotSupportedException($"Cannot infer entity type from expression of type {type.Name}.");
    }
}
