/*
 * Shared fixtures for the legacy builder tests: five orders whose ids the assertions compare, a
 * resolver that walks dotted member paths, and helpers that build rules and sets and run a
 * predicate over the orders.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using App.Grpc.Protobuf.Common.v1.DTO;

namespace BuildingBlocks.CommonLinq.Legacy.Tests;

public class Customer
{
    public string City { get; set; }
}

public class Order
{
    public int Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Lets rules name Price as Preis, in any case.
    /// </summary>
    [DisplayName("Preis")]
    public decimal Price { get; set; }
    public int Qty { get; set; }
    /// <summary>
    /// Nullable so tests can compare with null; ids 2 and 5 leave it unset.
    /// </summary>
    public int? Stock { get; set; }
    public Customer Customer { get; set; }
}

/// <summary>
/// The caller's resolver: walks a member path such as "Customer.City".
/// </summary>
public class PathResolver : ILegacyFieldExpressionResolver
{
    public bool CanResolve(Type entityType, string field) => throw new NotSupportedException();
    public Type ResolveMemberType(Type entityType, string field) => throw new NotSupportedException();
    public Expression EfFunctionsExpression() => throw new NotSupportedException();

    /// <summary>
    /// Customer.City on x becomes x.Customer.City, one member access per dot-separated part.
    /// </summary>
    public Expression ResolveForInstance(Type instanceType, Expression instance, string field, IReadOnlyDictionary<string, object> args)
        => field.Split('.').Aggregate(instance, Expression.PropertyOrField);
}

public static class Records
{
    public static readonly Order[] All =
    [
        new() { Id = 1, Name = "Salt", Price = 5, Qty = 10, Stock = 4, Customer = new() { City = "Berlin" } },
        new() { Id = 2, Name = "Almond", Price = 8, Qty = 1, Customer = new() { City = "Berlin" } },
        new() { Id = 3, Name = "Pepper", Price = 9, Qty = 3, Stock = 2, Customer = new() { City = "Paris" } },
        new() { Id = 4, Name = "Kiwi", Price = 12, Qty = 2, Stock = 7, Customer = new() { City = "Berlin" } },
        new() { Id = 5, Name = "Mint", Price = 3, Qty = 1, Customer = new() { City = "Rome" } },
    ];

    /// <summary>
    /// Casts to a lambda over Order, compiles it and returns the kept ids in array order; any other
    /// expression type fails the cast.
    /// </summary>
    public static int[] Ids(Expression predicate)
        => All.Where(((Expression<Func<Order, bool>>)predicate).Compile()).Select(e => e.Id).ToArray();

    public static FilterRulesValue Rule(string field, string op, string value)
        => new() { Rule = new() { Field = field, Operator = op, Value = value } };

    /// <summary>
    /// Adds every given rule to the set; with none given, the set is empty.
    /// </summary>
    public static FilterRuleSet Set(string condition, params FilterRulesValue[] rules)
        => new() { Condition = condition, Rules = { rules } };
}
