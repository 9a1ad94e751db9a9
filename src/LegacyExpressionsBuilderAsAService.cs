/*
 * Exposes the static LegacyExpressionBuilder as an injectable service whose members subclasses can
 * override. Each method forwards its arguments unchanged to the static method of the same name and
 * returns that result. The constructor also stores the resolver in a static property of
 * LegacyExpressionBuilder, so every instance shares the resolver of whichever instance was created
 * most recently.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BuildingBlocks.CommonLinq;
using Humanizer;
using Mapster;
using MapsterMapper;

namespace BuildingBlocks.CommonLinq.Legacy;

public class LegacyExpressionsBuilderAsAService : ILegacyExpressionsBuilderAsAService
{
    protected readonly IMapper _mapper;
    protected readonly ILegacyFieldExpressionResolver FieldExpressionResolver;

    public LegacyExpressionsBuilderAsAService(ILegacyFieldExpressionResolver legacyFieldExpressionResolver, IMapper mapper)
    {
        _mapper = mapper;
        FieldExpressionResolver = legacyFieldExpressionResolver;
        // This is shared state, so a second instance built with another resolver replaces it for
        // all instances.
        LegacyExpressionBuilder.FieldExpressionResolver = legacyFieldExpressionResolver;
    }


    /// <summary>
    /// A null precedence or regex is passed on as null.
    /// </summary>
    public virtual Expression GetFormulaExpressionFromString(Dictionary<string, ParameterExpression> letVariables, string ExpressionString   , Dictionary<string, int>? precedence = null, Regex? reqExp = null )
    {
        return LegacyExpressionBuilder.GetFormulaExpressionFromString(letVariables, ExpressionString,precedence,reqExp);
    }

    public virtual Expression GetConditionExpressionFromString(Dictionary<string, ParameterExpression> letVariables, string ExpressionString)
    {
        return LegacyExpressionBuilder.GetConditionExpressionFromString(letVariables,ExpressionString);
    }

    public virtual Expression MakeComparison(Expression left, string comparison, string value, 
        Expression? right = null)
    {
        
        return LegacyExpressionBuilder.MakeComparison(left,comparison,value,right);
          
    }

    
}
