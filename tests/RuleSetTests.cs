/*
 * Tests the rule-set side of the legacy builder. ApplyGroupFilter turns a FilterRuleSet into a
 * predicate over Order, the mapping methods turn it into a CommonLinq expression tree, and the
 * filtersV3 builder wraps the same predicate for the engine. Predicates are checked by the ids
 * they keep, and mappings by the shape of the tree.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.CommonLinq.Contracts;
using BuildingBlocks.CommonLinq.Core.Services;
using Xunit;
using static BuildingBlocks.CommonLinq.Legacy.Tests.Records;

namespace BuildingBlocks.CommonLinq.Legacy.Tests;

public class RuleSetTests
{
    [Fact]
    public void ApplyGroupFilter_combines_plain_field_rules()
    {
        // Price above 6 keeps 2, 3 and 4, and Berlin keeps 1, 2 and 4, so and gives 2 and 4.
        var set = Set("and", Rule("Price", "gt", "6"), Rule("Customer.City", "eq", "Berlin"));

        Assert.Equal([2, 4], Ids(set.ApplyGroupFilter<Order>()));
    }

    [Theory]
    [InlineData("or", new[] { 1, 2, 3, 4 })]
    [InlineData("xor", new[] { 1, 2, 3 })]
    [InlineData("nand", new[] { 3 })]
    [InlineData("nor", new[] { 3, 4, 5 })]
    [InlineData("xnor", new[] { 4, 5 })]
    public void ApplyGroupFilter_combines_by_condition(string condition, int[] expected)
    {
        // With A as Price above 8 (ids 3 and 4) and B as Berlin (1, 2 and 4), or and xor read as
        // usual, nand keeps only 3 as A and not B, nor keeps 3, 4 and 5 as A or not B, and xnor
        // keeps 4 and 5.
        var set = Set(condition, Rule("Price", "gt", "8"), Rule("Customer.City", "eq", "Berlin"));

        Assert.Equal(expected, Ids(set.ApplyGroupFilter<Order>()));
    }

    [Fact]
    public void ApplyGroupFilter_negates_a_negated_set()
    {
        var set = Set("and", Rule("Price", "gt", "6"));
        // The negation wraps the whole set: not Price above 6 keeps 1 and 5.
        set.IsNot = true;

        Assert.Equal([1, 5], Ids(set.ApplyGroupFilter<Order>()));
    }

    [Fact]
    public void ApplyGroupFilter_resolves_a_display_name_alias()
    {
        // Lower-case preis resolves to Price through its display name.
        Assert.Equal(Ids(Set("and", Rule("Price", "gt", "6")).ApplyGroupFilter<Order>()),
            Ids(Set("and", Rule("preis", "gt", "6")).ApplyGroupFilter<Order>()));
    }

    [Fact]
    public void ApplyGroupFilter_applies_nested_sets_and_field_expressions()
    {
        var total = new FilterRulesValue { Rule = new() { FieldExpression = "x.Price * x.Qty", Operator = "gt", Value = "20" } };
        // Price * Qty is 50, 8, 27, 24 and 3, so above 20 keeps 1, 3 and 4, and Paris narrows that
        // to 3; the outer or adds 4 for Price 12.
        var set = Set("or", Rule("Price", "gt", "10"), new() { RuleSet = Set("and", total, Rule("Customer.City", "eq", "Paris")) });

        Assert.Equal([3, 4], Ids(set.ApplyGroupFilter<Order>()));
    }

    [Fact]
    public void ApplyGroupFilter_drops_a_failing_rule_and_gives_null_for_an_empty_set()
    {
        // The rule on an unknown field drops out, and the set still filters on Price above 10.
        Assert.Equal([4], Ids(Set("and", Rule("Nope", "eq", "1"), Rule("Price", "gt", "10")).ApplyGroupFilter<Order>()));
        Assert.Null(Set("and").ApplyGroupFilter<Order>());
    }

    [Fact]
    public void MapToCommonLinqExpressionByExpression_maps_rules_and_nested_sets()
    {
        var rule = Rule("Price", "gt", "6");
        // An empty nested set still maps to a rule set node.
        var mapped = Set("and", rule, new() { RuleSet = Set("or") })
            .MapToCommonLinqExpressionByExpression(Expression.Parameter(typeof(Order)));

        Assert.Equal("and", mapped.ExprRuleSet.Op);
        var custom = mapped.ExprRuleSet.Rules[0].ExprCustomRuleAny;
        // Each plain rule maps to a custom rule whose type and op are FilterRule, and its value
        // packs the same FilterRule message, compared by value.
        Assert.Equal(("FilterRule", "FilterRule"), (custom.Type, custom.Op));
        Assert.True(custom.Value.Assign(out var packed));
        Assert.Equal(rule.Rule, packed);
        Assert.Equal("or", mapped.ExprRuleSet.Rules[1].ExprRuleSet.Op);
    }

    [Fact]
    public void MapToCommonLinqExpression_wraps_a_negated_set_in_a_not_rule()
    {
        var set = Set("and", Rule("Price", "gt", "6"));
        set.IsNot = true;

        var mapped = set.MapToCommonLinqExpression<Order>();

        // A negated set is wrapped in a rule whose op is ! around the set.
        Assert.Equal("!", mapped.ExprRule.Op);
        Assert.Equal("and", mapped.ExprRule.Rule.ExprRuleSet.Op);
    }

    private static CommonLinqExpressionBuilderContext ContextOverRecords()
    {
        var context = new CommonLinqExpressionBuilderContext();
        // The builder filters the source found under the empty name.
        context.Sources[string.Empty] = Expression.Constant(All.AsQueryable(), typeof(IQueryable<Order>));
        return context;
    }

    [Fact]
    public async Task FiltersV3_builds_a_call_that_gives_the_rule_set_predicate()
    {
        var service = new CommonLinqFiltersV3ExpressionBuilderService();
        var context = ContextOverRecords();
        var rule = new CommonLinqExpressionCustomRuleV1
        {
            Op = "filtersV3",
            Value = CommonLinqWrappedAny.Pack(Set("and", Rule("Price", "gt", "6"), Rule("Customer.City", "eq", "Berlin")))
        };

        Assert.True(service.CanBuildExpression(context, rule));
        var call = await service.BuildExpressionAsync(context, rule, CancellationToken.None);

        // The call yields the predicate, so a parameterless lambda is compiled and invoked to get
        // it, which keeps ids 2 and 4.
        Assert.Equal([2, 4], Ids(Expression.Lambda<Func<Expression<Func<Order, bool>>>>(call).Compile()()));
    }

    [Fact]
    public async Task FiltersV3_matches_its_op_ignoring_case_and_gives_null_without_rule_set_or_source()
    {
        var service = new CommonLinqFiltersV3ExpressionBuilderService();
        var rule = new CommonLinqExpressionCustomRuleV1 { Op = "FILTERSV3", Value = CommonLinqWrappedAny.Pack(Set("and")) };

        Assert.True(service.CanBuildExpression(ContextOverRecords(), rule));
        Assert.False(service.CanBuildExpression(ContextOverRecords(), new CommonLinqExpressionCustomRuleV1 { Op = "filters" }));
        // Without a source under the empty name, or without a packed rule set, the build gives
        // null.
        Assert.Null(await service.BuildExpressionAsync(new CommonLinqExpressionBuilderContext(), rule, CancellationToken.None));
        Assert.Null(await service.BuildExpressionAsync(ContextOverRecords(), new CommonLinqExpressionCustomRuleV1 { Op = "filtersV3" }, CancellationToken.None));
    }
}
