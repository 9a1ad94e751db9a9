using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using MapsterMapper;
using Xunit;
using static BuildingBlocks.CommonLinq.Legacy.Tests.Records;

namespace BuildingBlocks.CommonLinq.Legacy.Tests;

public class ExpressionStringTests
{
    private readonly LegacyExpressionsBuilderAsAService _service = new(new PathResolver(), new Mapper());
    private readonly ParameterExpression _x = Expression.Parameter(typeof(Order), "x");

    [Fact]
    public void GetConditionExpressionFromString_builds_a_predicate()
    {
        var predicate = _service.GetConditionExpressionFromString(new() { ["x"] = _x }, "(x.Price gt 6 and x.Name c 'al') or x.Qty gt 5");

        Assert.Equal([1, 2], Ids(predicate));
    }

    [Theory]
    [InlineData("", new[] { 1, 2, 3, 4, 5 })]
    [InlineData("not (x.Price gt 6)", new[] { 1, 5 })]
    [InlineData("x.Id in [1,3]", new[] { 1, 3 })]
    [InlineData("x.Customer.City sw 'be'", new[] { 1, 2, 4 })]
    public void GetConditionExpressionFromString_handles_empty_not_lists_and_text(string condition, int[] expected)
    {
        Assert.Equal(expected, Ids(_service.GetConditionExpressionFromString(new() { ["x"] = _x }, condition)));
    }

    [Fact]
    public void GetFormulaExpressionFromString_builds_arithmetic_and_concatenation()
    {
        var letVariables = new Dictionary<string, ParameterExpression> { ["a"] = _x };

        var total = _service.GetFormulaExpressionFromString(letVariables, "a.Price * a.Qty + 1");
        var label = _service.GetFormulaExpressionFromString(letVariables, "a.Name + '!'");

        Assert.Equal(51m, Expression.Lambda<Func<Order, decimal>>(total, _x).Compile()(All[0]));
        Assert.Equal("Salt!", Expression.Lambda<Func<Order, string>>(label, _x).Compile()(All[0]));
        Assert.Null(_service.GetFormulaExpressionFromString(letVariables, " "));
    }

    [Theory]
    [InlineData("Qty", "gte", "3", new[] { 1, 3 })]
    [InlineData("Name", "contains", "AL", new[] { 1, 2 })]
    [InlineData("Id", "in", "1,3", new[] { 1, 3 })]
    [InlineData("Id", "nin", "1,3", new[] { 2, 4, 5 })]
    public void MakeComparison_builds_comparisons_text_matches_and_lists(string field, string op, string value, int[] expected)
    {
        var comparison = _service.MakeComparison(Expression.Property(_x, field), op, value);

        Assert.Equal(expected, Ids(Expression.Lambda<Func<Order, bool>>(comparison, _x)));
    }

    [Fact]
    public void MakeComparison_refuses_an_unknown_operator()
    {
        Assert.Throws<NotSupportedException>(() => _service.MakeComparison(Expression.Property(_x, "Id"), "like", "1"));
    }
}
