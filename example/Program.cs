// A caller of the library: each job once, on a few records of its own.
using System.ComponentModel;
using System.Linq.Expressions;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.CommonLinq.Contracts;
using BuildingBlocks.CommonLinq.Core.Services;
using BuildingBlocks.CommonLinq.Legacy;
using MapsterMapper;

// The four records every job below runs on; each job prints the names it keeps, in this order.
Product[] products =
[
    new() { Name = "Salt", Price = 5, Qty = 10, Supplier = new() { City = "Berlin" } },
    new() { Name = "Almond", Price = 8, Qty = 1, Supplier = new() { City = "Berlin" } },
    new() { Name = "Pepper", Price = 9, Qty = 3, Supplier = new() { City = "Paris" } },
    new() { Name = "Kiwi", Price = 12, Qty = 2, Supplier = new() { City = "Rome" } },
];

void Print(string job, Expression predicate)
{
    // Each job hands back an untyped Expression, so it is cast to a lambda over Product, compiled
    // and run in memory over the array; a predicate of any other shape fails the cast.
    var picked = products.Where(((Expression<Func<Product, bool>>)predicate).Compile()).Select(e => e.Name);
    Console.WriteLine($"{job}: {string.Join(", ", picked)}");
}

// Price gt 6 and (Supplier.City eq Paris or Preis gt 10), "Preis" being Price's display name.
var set = new FilterRuleSet { Condition = "and", Rules = { Rule("Price", "gt", "6") } };
// The or-group goes in as a nested rule of its own. On the records, Price above 6 leaves Almond,
// Pepper and Kiwi, then Paris keeps Pepper and Preis above 10 keeps Kiwi.
set.Rules.Add(new FilterRulesValue { RuleSet = new() { Condition = "or", Rules = { Rule("Supplier.City", "eq", "Paris"), Rule("Preis", "gt", "10") } } });
Print("ApplyGroupFilter", set.ApplyGroupFilter<Product>());

var mapped = set.MapToCommonLinqExpression<Product>();
// The mapped tree mirrors the set: its first rule is a custom rule carrying the plain field rule,
// and its second is a rule set for the or-group.
Console.WriteLine($"MapToCommonLinqExpression: '{mapped.ExprRuleSet.Op}' of a {mapped.ExprRuleSet.Rules[0].ExprCustomRuleAny.Type} and a set of '{mapped.ExprRuleSet.Rules[1].ExprRuleSet.Op}'");

// The engine's part: the query under the empty key, and the filtersV3 rule handed to its builder.
var context = new CommonLinqExpressionBuilderContext();
// The filtersV3 builder takes the queryable under the empty name as what it filters; without this
// source it builds nothing.
context.Sources[string.Empty] = Expression.Constant(products.AsQueryable(), typeof(IQueryable<Product>));
// FilterRuleSet is a protobuf message, so the whole set travels packed in the rule's Value.
var filtersV3 = new CommonLinqExpressionCustomRuleV1 { Op = "filtersV3", Value = CommonLinqWrappedAny.Pack(set) };
var builder = new CommonLinqFiltersV3ExpressionBuilderService();
if (builder.CanBuildExpression(context, filtersV3))
{
    // The result is an expression that yields the predicate, not the predicate itself, so it is
    // wrapped in a parameterless lambda and invoked to get the Expression<Func<Product, bool>>
    // out.
    var call = await builder.BuildExpressionAsync(context, filtersV3, CancellationToken.None);
    Print("filtersV3", Expression.Lambda<Func<Expression<Func<Product, bool>>>>(call).Compile()());
}

var service = new LegacyExpressionsBuilderAsAService(new PathResolver(), new Mapper());
var x = Expression.Parameter(typeof(Product), "x");
// Names in the strings are bound through this map, so "x" in the text stands for the parameter x.
Dictionary<string, ParameterExpression> letVariables = new() { ["x"] = x };
// Price above 6 leaves Almond, Pepper and Kiwi, and 'al' matched ignoring case keeps only Almond.
Print("Condition x.Price gt 6 and x.Name c 'al'", service.GetConditionExpressionFromString(letVariables, "x.Price gt 6 and x.Name c 'al'"));

// The formula comes back as a body over x, and the lambda must reuse that same parameter object,
// because expression parameters are matched by reference. Salt gives 5 * 10 + 1 = 51, Almond 9,
// Pepper 28 and Kiwi 25.
var total = Expression.Lambda<Func<Product, decimal>>(service.GetFormulaExpressionFromString(letVariables, "x.Price * x.Qty + 1"), x).Compile();
Console.WriteLine($"Formula x.Price * x.Qty + 1: {string.Join(", ", products.Select(total))}");

// MakeComparison takes a member expression, an operator name and the value as text; gte 3 keeps
// Salt (10) and Pepper (3).
Print("MakeComparison Qty gte 3", Expression.Lambda(service.MakeComparison(Expression.Property(x, "Qty"), "gte", "3"), x));

// Wraps one field rule in the single-rule case of FilterRulesValue, as against a nested RuleSet.
static FilterRulesValue Rule(string field, string op, string value)
    => new() { Rule = new() { Field = field, Operator = op, Value = value } };

class Supplier
{
    public string City { get; set; }
}

class Product
{
    public string Name { get; set; }
    /// <summary>
    /// The display name lets a rule say Preis for Price; the alias registry matches such names
    /// ignoring case.
    /// </summary>
    [DisplayName("Preis")]
    public decimal Price { get; set; }
    public int Qty { get; set; }
    public Supplier Supplier { get; set; }
}

/// <summary>
/// The caller's field resolver: walks a member path such as "Supplier.City".
/// </summary>
class PathResolver : ILegacyFieldExpressionResolver
{
    public bool CanResolve(Type entityType, string field) => throw new NotSupportedException();
    public Type ResolveMemberType(Type entityType, string field) => throw new NotSupportedException();
    public Expression EfFunctionsExpression() => throw new NotSupportedException();

    /// <summary>
    /// Splits the path at dots and chains one member access per part, so Supplier.City on x becomes
    /// x.Supplier.City.
    /// </summary>
    public Expression ResolveForInstance(Type instanceType, Expression instance, string field, IReadOnlyDictionary<string, object> args)
        => field.Split('.').Aggregate(instance, Expression.PropertyOrField);
}
