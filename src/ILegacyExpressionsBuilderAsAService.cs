/*
 * Declares an injectable contract for building LINQ expression trees from text: comparisons of an
 * expression against a value, arithmetic formulas over named let-variables, and boolean conditions
 * over them.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using BuildingBlocks.CommonLinq;
using Mapster;
using MapsterMapper;

namespace BuildingBlocks.CommonLinq.Legacy;

public interface ILegacyExpressionsBuilderAsAService 
{
    Expression MakeComparison(Expression left, string comparison, string value, Expression? right = null);
    /// <summary>
    /// Precedence and the regular expression are optional.
    /// </summary>
    Expression GetFormulaExpressionFromString(Dictionary<string, ParameterExpression> letVariables, string ExpressionString, Dictionary<string, int>? precedence = null, Regex? reqExp = null);
    Expression GetConditionExpressionFromString(Dictionary<string, ParameterExpression> letVariables, string ExpressionString);

}
