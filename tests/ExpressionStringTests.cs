/*
 * Tests the string side of the legacy builder. Conditions and formulas written as text are parsed
 * against a parameter bound under a name, then compiled and run over the shared records.
 * MakeComparison is checked on single members, and each predicate is judged by the ids it keeps,
 * in record order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using MapsterMapper;
using Xunit;
using static BuildingBlocks.CommonLinq.Legacy.Tests.Records;

namespace BuildingBlocks.CommonLinq.Legacy.Tests;

public class ExpressionStringTests
{
    private readonly LegacyExpressionsBuilderAsAService _service = new(new PathResolver(), new Mapper());
    /// <summary>
    /// The text and the lambdas built around the results share this parameter, so compiled
    /// expressions bind the parameter the parser used.
    /// </summary>
    private readonly ParameterExpression _x = Expression.Parameter(typeof(Order), "x");

    [Fact]
    public void GetConditionExpressionFromString_builds_a_predicate()
    {
        // Price above 6 gives ids 2, 3 and 4, and 'al' ignoring case keeps Salt and Almond, so the
        // and-group leaves 2; Qty above 5 adds 1.
        var predicate = _service.GetConditionExpressionFromString(new() { ["x"] = _x }, "(x.Price gt 6 and x.Name c 'al') or x.Qty gt 5");

        Assert.Equal([1, 2], Ids(predicate));
    }

    /// <summary>
    /// Qty * 2 gt 5 keeps Qty 10 and 3, which are ids 1 and 3; null is compared with the nullable
    /// Stock, which is unset for ids 2 and 5.
    /// </summary>
    [Theory]
    [InlineData("", new[] { 1, 2, 3, 4, 5 })]
    [InlineData("not (x.Price gt 6)", new[] { 1, 5 })]
    [InlineData("x.Id in [1,3]", new[] { 1, 3 })]
    [InlineData("x.Customer.City sw 'be'", new[] { 1, 2, 4 })]
    [InlineData("x.Name !c 'al'", new[] { 3, 4, 5 })]
    [InlineData("x.Name eq 'Salt' or x.Name eq 'Kiwi'", new[] { 1, 4 })]
    [InlineData("x.Qty <= 3 and x.Price >= 8", new[] { 2, 3, 4 })]
    [InlineData("x.Stock eq null", new[] { 2, 5 })]
    [InlineData("x.Stock in [2,7]", new[] { 3, 4 })]
    [InlineData("x.Qty * 2 gt 5", new[] { 1, 3 })]
    public void GetConditionExpressionFromString_handles_empty_not_lists_text_null_and_arithmetic(string condition, int[] expected)
    {
        Assert.Equal(expected, Ids(_service.GetConditionExpressionFromString(new() { ["x"] = _x }, condition)));
    }

    [Fact]
    public void GetConditionExpressionFromString_reads_a_decimal_point_in_any_culture()
    {
        var culture = CultureInfo.CurrentCulture;
        // In de-DE the comma is the decimal separator, so a culture-bound parse would misread 8.5;
        // read with a point, it keeps prices 9 and 12.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal([3, 4], Ids(_service.GetConditionExpressionFromString(new() { ["x"] = _x }, "x.Price gt 8.5")));
        }
        finally
        {
            // CurrentCulture belongs to the running thread, so it is restored even when the assert
            // fails.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void GetFormulaExpressionFromString_builds_arithmetic_and_concatenation()
    {
        var letVariables = new Dictionary<string, ParameterExpression> { ["a"] = _x };

        var total = _service.GetFormulaExpressionFromString(letVariables, "a.Price * a.Qty + 1");
        var label = _service.GetFormulaExpressionFromString(letVariables, "a.Name + '!'");

        // For Salt, 5 * 10 + 1 = 51 as a decimal, since Price is decimal.
        Assert.Equal(51m, Expression.Lambda<Func<Order, decimal>>(total, _x).Compile()(All[0]));
        Assert.Equal("Salt!", Expression.Lambda<Func<Order, string>>(label, _x).Compile()(All[0]));
        // A literal with a point makes the formula double, so 2.5 * 10 = 25; below, Almond's unset
        // Stock falls back to 0.
        Assert.Equal(25.0, Expression.Lambda<Func<Order, double>>(_service.GetFormulaExpressionFromString(letVariables, "2.5 * a.Qty"), _x).Compile()(All[0]));
        Assert.Equal(0.0, Expression.Lambda<Func<Order, double>>(_service.GetFormulaExpressionFromString(letVariables, "a.Stock ?? 0"), _x).Compile()(All[1]));
        // Blank text gives null rather than an expression.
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
        // like is not among the operators, so no expression is built.
        Assert.Throws<NotSupportedException>(() => _service.MakeComparison(Expression.Property(_x, "Id"), "like", "1"));
    }
}
