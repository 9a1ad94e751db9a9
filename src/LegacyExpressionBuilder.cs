/*
 * Turns text filters and arithmetic formulas into LINQ expression trees. Filter strings are split
 * into tokens by FilterParserRegexV5, reordered into postfix by a shunting-yard loop, and folded
 * by EvaluateFilterPostfix into a boolean lambda over the first let-variable. Formula strings take
 * the same route, using a tokenizer that AnyAggregate builds for each call, and EvaluatePostfix
 * folds them. Comparisons go through MakeComparison/MakeBinary when the value is a string, or
 * MakeComparisonV2/MakeBinaryV2 when it is an expression; both convert literals to the field's
 * type. The static AliasRegistry, FieldExpressionResolver and ErrorFactory are shared by every
 * call, and the filter path dereferences FieldExpressionResolver, so it must be assigned first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

using Humanizer;
using Mapster;
using Serilog;

namespace BuildingBlocks.CommonLinq.Legacy
{
    /// <summary>
    /// Legacy expression parsing and building engine.
    /// This is the rewritten classic parser used by CommonLinq.
    /// </summary>
    internal static partial class LegacyExpressionBuilder
    {
        /// <summary>
        /// Groups.Values also yields numbered groups, such as "0" for the whole match and one for
        /// each unnamed parenthesis. Their names contain digits, so both token pipelines drop any
        /// group whose name matches this pattern. A let-variable whose name contains a digit would
        /// be dropped the same way.
        /// </summary>
        public static readonly Regex HasDigit = new(@"\d{1,}", RegexOptions.Compiled);
        /// <summary>
        /// Each constant below is the name of a regex group in FilterParserRegexV5 or in the
        /// AnyAggregate tokenizer. The parsers switch on the group name, not on the matched text,
        /// so renaming a constant means renaming the group.
        /// </summary>
        public const string valueField = "valueField";
        public const string field = "field";
        public const string lt = "lt";
        public const string lte = "lte";
        public const string gt = "gt";
        public const string gte = "gte";
        public const string eq = "eq";
        public const string ne = "ne";
        public const string contains = "contains";
        public const string startsWith = "startsWith";
        public const string endsWith = "endsWith";
        public const string notContains = "notContains";
        public const string notStartsWith = "notStartsWith";
        public const string notEndsWith = "notEndsWith";
        public const string and = "and";
        public const string or = "or";
        /// <summary>
        /// Named group for numeric literals: digits with an optional fractional part after a dot.
        /// </summary>
        public const string digit = "digit";
        public const string add = "add";
        public const string sub = "sub";
        public const string divided = "divided";
        public const string mal = "mal";
        public const string opening = "opening";
        public const string closing = "closing";
        public const string coalesce = "coalesce";
        /// <summary>
        /// Named group for single-quoted literals; reqStr below is the double-quoted form in the
        /// filter regex.
        /// </summary>
        public const string str = "str";
        public const string nil = "nil";
        /// <summary>
        /// Only FilterParserRegexV5 defines this group; the AnyAggregate tokenizer has no
        /// double-quoted form.
        /// </summary>
        public const string reqStr = "reqStr";
        public const string fal = "fal";
        public const string tru = "tru";
        /// <summary>
        /// The group name is "in", not "isIn", so the filter switch and MakeComparison both match
        /// on the short spelling.
        /// </summary>
        public const string isIn = "in";
        /// <summary>
        /// Matches the whole word "nin" in any case; it comes before "in" in the regex alternation.
        /// </summary>
        public const string notIn = "nin";
        public const string notOp = "not";
        /// <summary>
        /// A bracketed list such as "[1,2,3]". The filter loop keeps it only when an in/nin
        /// comparison is waiting.
        /// </summary>
        public const string inValues = "inValues";
        /// <summary>
        /// Legacy regex for filter parsing with V5 syntax.
        /// </summary>
        public static readonly Regex FilterParserRegexV5 = MyFilterParserRegexV5();

        /// <summary>
        /// Alias registry — resolves field name aliases before expression building.
        /// </summary>
        internal static ILegacyAliasRegistry? AliasRegistry = new TableServices.LegacyAliasRegistry();

        /// <summary>
        /// Field expression resolver.
        /// </summary>
        internal static ILegacyFieldExpressionResolver? FieldExpressionResolver = null;

        /// <summary>
        /// Custom error exception factory (user-configurable).
        /// </summary>
        internal static Func<string, int, Exception?, Exception> ErrorFactory =
            (message, _, innerException) => new Exception(message, innerException);

        /// <summary>
        /// Operator precedence table.
        /// </summary>
        public static readonly Dictionary<string, int> Precedence = new()
        {
            { "+", 1 }, { "-", 1 }, { "*", 2 }, { "/", 2 },
            { "??", 3 }, { and, 10 }, { or, 10 }, { notOp, 11 }
        };

        /// <summary>
        /// Builds the formula tokenizer for the given variable names.
        /// </summary>
        private static Regex AnyAggregate(params string[] variables)
        {
            // Construction can throw ArgumentException when a variable name does not form a valid
            // group name or pattern; the catch then builds a second pattern.
            try
            {
                if (variables.Length != 0)
                {
                    // With variables ["a","b"], the join gives
                    // "(?<aVar>a\.\w+(\.\w+)?)|(?<bVar>b\.\w+(\.\w+)?". The trailing "))" appended
                    // below closes the last variable group and the outer group. "a.Price" or
                    // "a.Customer.Name" is then captured under "aVar", and later "Var" is removed
                    // from the name.
                    var fields = string.Join(")|", variables.Select(e => $@"(?<{e}Var>{e}\.\w+(\.\w+)?"));
                    // Order matters because the alternation is tried left to right at each
                    // position. Quoted text is consumed whole by the lazy '.*?' before its
                    // contents can be tokenized. "??" is tried before the digits, and variable
                    // references come last. TRUE and FALSE match only in upper case here.
                    return new Regex("((?<str>'.*?')|(?<fal>FALSE)|(?<tru>TRUE)|(?<coalesce>\\?{2})|(?<digit>\\d+(\\.\\d+)?)|(?<add>\\+)|(?<mal>\\*)|(?<opening>\\()|(?<sub>-)|(?<closing>\\))|(?<divided>/)|" + fields + "))");
                }
                // With no let-variables, only literals, operators and parentheses become tokens,
                // so any field reference in the formula is skipped.
                return new Regex("((?<str>'.*?')|(?<fal>FALSE)|(?<tru>TRUE)|(?<coalesce>\\?{2})|(?<digit>\\d+(\\.\\d+)?)|(?<add>\\+)|(?<mal>\\*)|(?<opening>\\()|(?<sub>-)|(?<closing>\\))|(?<divided>/))");
            }
            catch
            {
                // The fallback variable pattern allows up to three dotted segments after the
                // variable, for example "a.Order.Customer.Name".
                var fields = string.Join(")|", variables.Select(e => $@"(?<{e}Var>{e}\.\w+(\.\w+)?(\.\w+)?"));
                return new Regex("((?<str>'.*?')|(?<fal>FALSE)|(?<tru>TRUE)|(?<coalesce>\\?{2})|(?<digit>\\d+(\\.\\d+)?)|(?<add>\\+)|(?<mal>\\*)|(?<opening>\\()|(?<sub>-)|(?<closing>\\))|(?<divided>/)|" + fields + "))");
            }
        }

        /// <summary>
        /// Each match carries an outer wrapper group (logic, operation, rightValue, field, math)
        /// plus one inner group, and the inner group names the token. The wrapper names hit no case
        /// in the filter switch, so they are ignored. Words are case-insensitive: "&amp;&amp;",
        /// "and" and "AND" give and; ":", "=", "==" and "eq" give eq; "c", "s"/"sw" and "e"/"ew"
        /// give contains, startsWith and endsWith. The three field groups share one name, so a
        /// field yields a single token. "18" is caught by digit before the field pattern can take
        /// it.
        /// </summary>
        [GeneratedRegex("(?<logic>(?<and>&{1,2}|\\b[aA][nN][dD]\\b)|(?<or>\\|{1,2}|\\b[oO][rR]\\b))|(?<not>(\\b)[nN][oO][tT]\\b)|(?<opening>\\()|(?<closing>\\))|(?<operation>(?<lt><(?!=)|\\b[lL][tT]\\b)|(?<lte>=<|<=|\\b[lL][tT][eE]\\b)|(?<gt>>(?!=)|\\b[gG][tT]\\b)|(?<gte>=>|>=|\\b[gG][tT][eE]\\b)|(?<eq>:|={1,2}|\\b[eE][qQ]\\b)|(?<ne>!=|\\b[nN][eE]\\b)|(?<nin>\\b[nN][iI][nN]\\b)|(?<in>\\b[iI][nN]\\b)|(?<contains>\\b[cC]\\b)|(?<startsWith>\\b[sS][wW]?\\b)|(?<endsWith>\\b[eE][wW]?\\b)|(?<notContains>![cC]\\b)|(?<notStartsWith>![sS][wW]?\\b)|(?<notEndsWith>![eE][wW]?\\b))|(?<rightValue>(?<nil>\\b[Nn][Uu][Ll][Ll]?\\b)|(?<inValues>\\[[^\\]]+\\])|(?<str>'.*?(?<!\\\\)')|(?<reqStr>\".*?(?<!\\\\)\")|(?<fal>\\b[Ff][Aa][Ll][Ss][Ee]\\b)|(?<tru>\\b[Tt][Rr][Uu][Ee]\\b)|(?<digit>\\d+(\\.\\d+)?))|(?<field>(?<field>\\bx(\\.\\w+){1,}\\b)|(?<field>\\b\\w[\\.\\w]+\\b))|(?<math>(?<add>\\+)|(?<mal>\\*)|(?<sub>-)|(?<divided>/)|(?<coalesce>\\?{2}))", RegexOptions.Multiline | RegexOptions.Compiled)]
        private static partial Regex MyFilterParserRegexV5();

        #region Public API Methods

        /// <summary>
        /// Builds a predicate expression for a given property name, comparison operator, and value.
        /// </summary>
        public static Expression<Func<T, bool>> BuildPredicate<T>(
            string propertyName,
            string comparison,
            string value,
            Expression? right = null,
            Dictionary<string, ParameterExpression>? letVariables = null,
            IReadOnlyDictionary<string, object?>? contextArgs = null)
        {
            // FirstOrDefault on an empty or null dictionary yields a default pair with a null Key,
            // so the name falls back to "x".
            var paramName = letVariables?.FirstOrDefault().Key ?? "x";
            // Without let-variables a new parameter of type T is made, and the property chain
            // below is built on it.
            ParameterExpression param = (letVariables?.FirstOrDefault().Value ?? Expression.Parameter(typeof(T), paramName));
            // Aliases are resolved against the parameter's type first, so the resolver and the
            // property walk both see the resolved name.
            propertyName = AliasRegistry.Resolve(param.Type, propertyName);
            // The resolver is tried first. When it is absent or returns null, the dotted name is
            // walked member by member from the parameter, so "Customer.Name" becomes
            // x.Customer.Name. Expression.Property throws ArgumentException if a segment is not a
            // member.
            var parameterValue = FieldExpressionResolver?.ResolveForInstance(param.Type, param, propertyName, contextArgs) ??
                propertyName.Split('.').Aggregate((Expression)param, Expression.Property);

            if (parameterValue == null) return null;

            // The lambda declares param, the same instance the member chain was built on, so the
            // body's parameter is bound.
            return Expression.Lambda<Func<T, bool>>(
                MakeComparison(parameterValue, comparison, value, right), param);
        }

        /// <summary>
        /// Builds a predicate from a pre-existing left expression.
        /// </summary>
        public static Expression<Func<T, bool>> BuildPredicate<T>(
            Expression left,
            string comparison,
            string value,
            Expression? right = null,
            Dictionary<string, ParameterExpression>? letVariables = null)
        {
            // Pass letVariables holding the parameter that left was built on. Otherwise a fresh
            // parameter is created here, which left does not reference, and compiling the lambda
            // fails with an unbound-variable error.
            var paramName = letVariables?.FirstOrDefault().Key ?? "x";
            ParameterExpression param = (letVariables?.FirstOrDefault().Value ?? Expression.Parameter(typeof(T), paramName));

            // No alias or resolver step runs here; left is used exactly as given.
            return Expression.Lambda<Func<T, bool>>(
                MakeComparison(left, comparison, value, right), param);
        }

        /// <summary>
        /// Legacy filter string → Expression tree (Dictionary + Shunting Yard).
        /// </summary>
        public static Expression GetConditionExpressionFromString(this Dictionary<string, ParameterExpression> letVariables, string filter)
        {
            // An empty or blank filter yields x => true over the first let-variable. letVariables
            // must not be empty, or First throws InvalidOperationException.
            if (string.IsNullOrWhiteSpace(filter))
                return Expression.Lambda(typeof(Func<,>).MakeGenericType(letVariables.First().Value.Type, typeof(bool)), Expression.Constant(true), letVariables.First().Value);

            // Only arithmetic symbols have ranks here. Comparisons and logic words are kept on
            // separate stacks and ordered by when they are flushed, not by rank.
            var arithmeticPrecedence = new Dictionary<string, int>
            {
                {"+", 1 }, {"-", 1 }, {"*", 2 }, {"/", 2 }, {"??", 3 }
            };

            // Every field in the filter resolves against this first let-variable, whatever other
            // variables the dictionary holds.
            ParameterExpression letVariable = letVariables.First().Value;
            // A single match produces several tokens: the wrapper group and the inner named group,
            // both passed through the digit-name filter. Within a match the tokens come in
            // group-number order, and matches come in text order.
            var tokens = FilterParserRegexV5.Matches(filter)
                .Where(e => e.Success)
                .SelectMany(e => e.Groups.Values.Where(x => x.Success && !HasDigit.IsMatch(x.Name)))
                .Select(e => new { e.Index, e.Length, Name = e.Name.Replace("Var", ""), e.Value })
                .ToArray();

            // Postfix output that mixes Expression operands with string operator names, later
            // folded by EvaluateFilterPostfix.
            List<object> output = [];
            // Pending comparison names such as "gt". They are flushed on and/or, not, ")" or the
            // end of the text, so a comparison closes before the logic around it.
            Stack<string> stack = [];
            // Arithmetic symbols, "(" markers and the and/or/not names wait here.
            Stack<string> operations = [];
            // The most recent field expression, used to give a later null literal the field's
            // type.
            Expression? exp = null;

            for (int i = 0; i < tokens.Length; i++)
            {
                var token = tokens[i];
                switch (token.Name)
                {
                    case digit:
                        // Numbers always become double constants, read with a dot whatever the
                        // culture. MakeBinaryV2 later converts them to the field's type, so
                        // "Age gt 18" compares against the int 18.
                        output.Add(Expression.Constant(double.Parse(token.Value, System.Globalization.CultureInfo.InvariantCulture)));
                        break;
                    // Trim removes every leading and trailing single quote. An escaped inner quote
                    // keeps its backslash, so 'it\'s' becomes it\'s.
                    case str:
                        output.Add(Expression.Constant(token.Value.Trim('\'')));
                        break;
                    case reqStr:
                        output.Add(Expression.Constant(token.Value.Trim('"')));
                        break;
                    // "[1,2,3]" becomes the string constant "1,2,3", which MakeList later splits
                    // on commas. Peek throws InvalidOperationException when no comparison is
                    // pending.
                    case inValues:
                        if (stack.Peek() == isIn || stack.Peek() == notIn)
                            output.Add(Expression.Constant(token.Value.Trim().TrimStart('[').TrimEnd(']')));
                        break;
                    // After a field, "Stock eq null" with an int? Stock pushes a null constant
                    // typed int?. With no field before it, the pending comparison is popped and
                    // dropped instead.
                    case nil:
                        if (exp != null)
                            output.Add(Expression.Constant(null, exp.Type));
                        else if (stack.Count > 0)
                            stack.Pop();
                        break;
                    case tru:
                        output.Add(Expression.Constant(true));
                        break;
                    case fal:
                        output.Add(Expression.Constant(false));
                        break;
                    // Operators of equal or higher rank are emitted first, so operators are
                    // left-associative: "a - b + c" gives a b - c +. "??" ranks highest, so "a + b
                    // ?? 0" gives a b 0 ?? +, that is a + (b ?? 0). The lookup key is the matched
                    // symbol, such as "+".
                    case sub or add or mal or divided or coalesce:
                        while (operations.Count > 0 && arithmeticPrecedence.ContainsKey(operations.Peek()) && arithmeticPrecedence[operations.Peek()] >= arithmeticPrecedence[token.Value])
                            output.Add(operations.Pop());
                        operations.Push(token.Value);
                        break;
                    // Pending arithmetic is flushed first, so "Price * 2 gt 10" emits Price 2 *
                    // before the comparison and becomes Price 2 * 10 gt.
                    case notIn or lte or gte or contains or endsWith or
                         lt or gt or eq or ne or isIn or startsWith or
                         notContains or notEndsWith or notStartsWith:
                        while (operations.Count > 0 && arithmeticPrecedence.ContainsKey(operations.Peek()))
                            output.Add(operations.Pop());
                        // The group name ("gt") is pushed, not the matched text (">" or "GT"), so
                        // every spelling reaches EvaluateFilterPostfix in one form.
                        stack.Push(token.Name);
                        break;
                    // After the pending comparisons are flushed, at most one waiting operator is
                    // emitted, unless it is "(". So "A eq 1 and B eq 2 or C eq 3" becomes A 1 eq B
                    // 2 eq and C 3 eq or, read left to right.
                    case @and or @or:
                        while (stack.Count > 0)
                            output.Add(stack.Pop());
                        if (operations.Count > 0 && operations.Peek() != "(") output.Add(operations.Pop());
                        operations.Push(token.Name);
                        break;
                    // "not" waits on the operator stack until the next and/or, ")" or the end of
                    // the text, so "not A eq 1" becomes A 1 eq not.
                    case notOp:
                        while (stack.Count > 0)
                            output.Add(stack.Pop());
                        operations.Push(token.Name);
                        break;
                    // Arithmetic waiting before a parenthesis is emitted, so the parenthesised
                    // group starts with an empty arithmetic level.
                    case opening:
                        while (operations.Count > 0 && arithmeticPrecedence.ContainsKey(operations.Peek()))
                            output.Add(operations.Pop());
                        operations.Push("(");
                        break;
                    // Comparisons and operators inside the group are emitted up to the matching
                    // "(", which is then discarded. An unmatched ")" makes the final Pop throw
                    // InvalidOperationException.
                    case closing:
                        while (stack.Count > 0)
                            output.Add(stack.Pop());
                        while (operations.Count > 0 && operations.Peek() != "(")
                            output.Add(operations.Pop());
                        operations.Pop();
                        break;
                    case valueField:
                        var fieldName = token.Value.Replace(letVariables.First().Key + ".", "");
                        output.Add(FieldExpressionResolver.ResolveForInstance(letVariable.Type, letVariable, fieldName, null));
                        break;
                    case field:
                        // This path needs FieldExpressionResolver to be set. The let-variable
                        // prefix is removed before resolution. exp keeps the field, so a null
                        // literal after it takes its type.
                        output.Add(exp = FieldExpressionResolver.ResolveForInstance(letVariable.Type, letVariable, token.Value.Replace(letVariables.First().Key + ".", ""), null));
                        break;
                }
            }

            while (stack.Count > 0) output.Add(stack.Pop());
            while (operations.Count > 0) output.Add(operations.Pop());

            // Any comparisons and operators still waiting were appended above, so the postfix list
            // is complete before folding.
            var bodyExpression = EvaluateFilterPostfix(output);
            // Func<,> takes one argument, so Expression.Lambda accepts this only when letVariables
            // has exactly one entry. With more entries it throws ArgumentException.
            var expression = Expression.Lambda(typeof(Func<,>).MakeGenericType(letVariables.First().Value.Type, typeof(bool)), bodyExpression, [.. letVariables.Values]);

            // Both the body and the full lambda are logged at Information level through the static
            // Serilog logger.
            Log.Information("conditions{Lab}", bodyExpression);
            Log.Information("P{Lab}", expression);
            return expression;
        }

        /// <summary>
        /// Legacy formula string → Expression tree (Shunting Yard).
        /// </summary>
        public static Expression? GetFormulaExpressionFromString(this Dictionary<string, ParameterExpression> letVariables,
            string ExpressionString, Dictionary<string, int>? precedence = null, Regex? reqExp = null)
        {
            // By default "??" ranks above multiplication, as in the filter parser.
            precedence ??= new Dictionary<string, int>
            {
                { "+", 1 }, { "-", 1 }, { "*", 2 }, { "/", 2 }, { "??", 3 }
            };

            // The dictionary keys become regex group names, so each call builds a new tokenizer
            // unless the caller passes one in.
            reqExp ??= AnyAggregate([.. letVariables.Keys]);

            var matches = reqExp.Matches(ExpressionString);
            // Text with no token at all yields null rather than an expression.
            if (matches.Count == 0) return null;

            // "aVar" becomes "a", so a variable token's name equals its dictionary key. Replace
            // removes every "Var" in the name.
            var tokens = matches.Where(e => e.Success)
                .SelectMany(e => e.Groups.Values.Where(x => x.Success && !HasDigit.IsMatch(x.Name)))
                .Select(e => new { e.Index, e.Length, Name = e.Name.Replace("Var", ""), e.Value })
                .ToArray();

            if (tokens.Length == 0) return null;
            if (tokens.Length >= 1)
            {
                List<object> output = [];
                Stack<string> operators = [];

                foreach (var token in tokens)
                {
                    switch (token.Name)
                    {
                        // The decimal separator is a dot whatever the current culture.
                        case digit:
                            output.Add(Expression.Constant(double.Parse(token.Value, System.Globalization.CultureInfo.InvariantCulture)));
                            break;
                        case str:
                            output.Add(Expression.Constant(token.Value.Trim('\'')));
                            break;
                        case reqStr:
                            output.Add(Expression.Constant(token.Value.Trim('"')));
                            break;
                        case tru:
                            output.Add(Expression.Constant(true));
                            break;
                        case fal:
                            output.Add(Expression.Constant(false));
                            break;
                        // Same left-associative rule as the filter parser: "a.Price * 2 + 1" gives
                        // a.Price 2 * 1 +.
                        case sub or add or mal or divided or coalesce:
                            while (operators.Count > 0 &&
                                   precedence.ContainsKey(operators.Peek()) &&
                                   precedence[operators.Peek()] >= precedence[token.Value])
                                output.Add(operators.Pop());
                            operators.Push(token.Value);
                            break;
                        // A "(" only marks a boundary; it is never emitted to output.
                        case opening:
                            operators.Push("(");
                            break;
                        // Operators are emitted back to the matching "(", which is dropped. An
                        // unmatched ")" makes Pop throw InvalidOperationException.
                        case closing:
                            while (operators.Count > 0 && operators.Peek() != "(")
                                output.Add(operators.Pop());
                            operators.Pop();
                            break;
                        default:
                            // For variable "a", "a.Customer.Name" becomes "Customer.Name".
                            var propertyName = token.Value.Replace(token.Name + ".", "");
                            // A name that is not a let-variable key adds nothing to the output.
                            if (!letVariables.ContainsKey(token.Name)) break;

                            Expression right = letVariables[token.Name];
                            // The resolver is called once per segment, each time starting from the
                            // previous result, so nested members resolve step by step.
                            if (FieldExpressionResolver != null)
                            {
                                foreach (var property in propertyName.Split('.'))
                                {
                                    right = FieldExpressionResolver.ResolveForInstance(right.Type, right, property, null);
                                }
                                output.Add(right);
                            }
                            else if (propertyName.Contains("."))
                            {
                                // Without a resolver, each segment is Pascalized by Humanizer, so
                                // "a.customer.name" reads a.Customer.Name.
                                var props = propertyName.Split('.');
                                Expression? p = Expression.Property(letVariables[token.Name], props[0].Pascalize());
                                for (int i = 1; i < props.Length; i++)
                                {
                                    // This builds the same member access as Expression.Property(p,
                                    // name) would; the member is looked up on the previous step's
                                    // type.
                                    p = Expression.MakeMemberAccess(p, Expression.Property(p, props[i].Pascalize()).Member);
                                }
                                output.Add(p);
                            }
                            else
                            {
                                // A single segment, for example "a.price", becomes a.Price.
                                output.Add(Expression.Property(letVariables[token.Name], propertyName.Pascalize()));
                            }
                            break;
                    }
                }
                while (operators.Count > 0)
                    output.Add(operators.Pop());

                // Operators with no operands, such as "+ -", produce no expression and return
                // null.
                if (output.Count == 0 || output.OfType<Expression>().Count() == 0)
                    return null;

                // Every operator is binary here; too few operands make EvaluatePostfix throw.
                return EvaluatePostfix(output);
            }

            return null;
        }

        #endregion

        #region Expression Tree Builders

        /// <summary>
        /// Legacy filter postfix evaluation → combined Expression tree.
        /// </summary>
        private static Expression EvaluateFilterPostfix(List<object> postfix)
        {
            // Operands wait on this stack until an operator consumes them.
            var stack = new Stack<Expression>();

            foreach (var item in postfix)
            {
                if (item is Expression exp)
                {
                    stack.Push(exp);
                    continue;
                }

                if (item is string op)
                {
                    // "not" is unary and consumes one operand. A non-boolean operand is popped and
                    // not pushed back, so it disappears.
                    if (op == notOp)
                    {
                        var operand = stack.Pop();
                        if (operand.Type == typeof(bool))
                        {
                            // A double negation collapses: not(not b) yields b itself rather than
                            // two Not nodes.
                            if (operand is UnaryExpression ue && ue.NodeType == ExpressionType.Not && ue.Operand.Type == typeof(bool))
                                stack.Push(ue.Operand);
                            else
                                stack.Push(Expression.Not(operand));
                        }
                        continue;
                    }

                    // A binary operator with fewer than two operands is skipped, and the stack is
                    // left as it is.
                    if (stack.Count < 2) continue;

                    var right = stack.Pop();
                    var left = stack.Pop();

                    // Ranks below 10 belong to the arithmetic symbols "+", "-", "*", "/" and "??".
                    // Comparison names are not in the table, and and/or rank 10.
                    if (Precedence.ContainsKey(op) && Precedence[op] < 10)
                    {
                        stack.Push(EvaluateMathematicalOperationsExpression(left, right, op));
                        continue;
                    }

                    switch (op)
                    {
                        // The left operand was pushed first, so "Age 18 gt" yields Age > 18.
                        case lt or gt or eq or ne or isIn or lte or gte or notIn or contains or endsWith or startsWith or notContains or notEndsWith or notStartsWith:
                            stack.Push(MakeComparisonV2(left, right, op));
                            break;
                        // Expression.And on booleans evaluates both sides; and/or with a
                        // non-boolean operand pushes nothing, so both operands are dropped.
                        case @and when left.Type == right.Type && left.Type == typeof(bool):
                            stack.Push(Expression.And(left, right));
                            break;
                        case @or when left.Type == right.Type && left.Type == typeof(bool):
                            stack.Push(Expression.Or(left, right));
                            break;
                    }
                }
            }

            // An empty result means true, so an expression with no usable condition matches every
            // row. Only the top of the stack is returned.
            return stack.Count > 0 ? stack.Pop() : Expression.Constant(true);
        }

        /// <summary>
        /// Evaluates mathematical operations within filter expressions.
        /// </summary>
        public static Expression EvaluateMathematicalOperationsExpression(Expression left, Expression right, string op)
        {
            // Handle string types
            if (right.Type == typeof(string) || right.Type.Name == "String" ||
                left.Type == typeof(string) || left.Type.Name == "String")
            {
                // Both sides are turned into text through their parameterless ToString, which the
                // "+" case below concatenates.
                var rightText = Expression.Call(right, right.Type.GetMethod("ToString", Type.EmptyTypes)!);
                var leftText = Expression.Call(left, left.Type.GetMethod("ToString", Type.EmptyTypes)!);

                Expression result;
                switch (op)
                {
                    case "/":
                        result = Expression.Condition(
                            Expression.Equal(right, Expression.Constant(0)),
                        Expression.Constant(0),
                        Expression.Divide(Expression.Convert(left, right.Type), right)
                        );
                        break;
                    case "*":
                        result = Expression.Multiply(left, right);
                        break;
                    case "-":
                        result = Expression.Subtract(left, right);
                        break;
                    case "+":
                        // Concatenation of the two texts: Name + 1.0 yields Name.ToString()
                        // followed by "1".
                        result = Expression.Call(typeof(string).GetMethod("Concat", new Type[] { typeof(string), typeof(string) })!, leftText, rightText);
                        break;
                    case "??":
                        result = Expression.Coalesce(left, right);
                        break;
                    default:
                        result = Expression.Add(left, right);
                        break;
                }
                return result;
            }

            // Handle numeric with decimal
            if (right.Type == typeof(decimal) || left.Type == typeof(decimal))
            {
                // The side that is not decimal is converted to decimal, so a decimal Price times a
                // double literal 2.0 multiplies as decimal.
                if (right.Type != typeof(decimal))
                    right = Expression.Convert(right, left.Type);
                else if (left.Type != typeof(decimal))
                    left = Expression.Convert(left, right.Type);

                // A zero decimal divisor yields 0 rather than DivideByZeroException: Price / 0
                // gives 0.
                var zeroDec = Expression.Constant(0.0m, typeof(decimal));
                Expression result;
                switch (op)
                {
                    case "/":
                        result = Expression.Condition(
                            Expression.Equal(right, zeroDec),
                            zeroDec,
                            Expression.Divide(left, right));
                        break;
                    case "*":
                        result = Expression.Multiply(left, right);
                        break;
                    case "-":
                        result = Expression.Subtract(left, right);
                        break;
                    case "+":
                        result = Expression.Add(left, right);
                        break;
                    case "??":
                        result = Expression.Coalesce(left, right);
                        break;
                    default:
                        result = Expression.Add(left, right);
                        break;
                }
                return result;
            }

            // Handle double and other numeric fallback
            {
                // A double on the left makes right double too. Left is then converted to right's
                // type, and the zero divisor check uses right's type.
                if (left.Type == typeof(double) && right.Type != typeof(double))
                    right = Expression.Convert(right, left.Type);
                // default(right.Type) serves both as the zero tested in the divisor check and as
                // the result when dividing by zero, so int 10 / 0 gives 0 and a double divisor of
                // 0 gives 0.0.
                var zero = Expression.Default(right.Type);
                Expression result;
                switch (op)
                {
                    case "/":
                        result = Expression.Condition(
                            Expression.Equal(right, zero),
                            zero,
                        Expression.Divide(Expression.Convert(left, right.Type), right)
                        );
                        break;
                    case "*":
                        // Left takes right's type: int Qty * 1.5 computes (double)Qty * 1.5.
                        result = Expression.Multiply(Expression.Convert(left, right.Type), right);
                        break;
                    case "-":
                        result = Expression.Subtract(Expression.Convert(left, right.Type), right);
                        break;
                    case "+":
                        result = Expression.Add(Expression.Convert(left, right.Type), right);
                        break;
                    case "??":
                        // Coalesce keeps left unconverted, so left must be nullable or a reference
                        // type, and right must fit its underlying type.
                        result = Expression.Coalesce(left, right);
                        break;
                    default:
                        result = Expression.Add(left, right);
                        break;
                }
                return result;
            }
        }

        /// <summary>
        /// Postfix evaluate → Expression tree (without boolean logic handling).
        /// </summary>
        public static Expression EvaluatePostfix(List<object> postfix)
        {
            var stack = new Stack<Expression>();
            foreach (var item in postfix)
            {
                if (item is Expression exp) { stack.Push(exp); continue; }

                // Every non-Expression item counts as a binary operator. With fewer than two
                // operands, Pop throws InvalidOperationException.
                var right = stack.Pop();
                var left = stack.Pop();

                Expression resultExpr;

                if (right.Type == typeof(string) || right.Type.Name == "String" ||
                    left.Type == typeof(string) || left.Type.Name == "String")
                {
                    // Both sides are converted to text through ToString so that "+" can
                    // concatenate a string with any type.
                    var rightText = Expression.Call(right, right.Type.GetMethod("ToString", Type.EmptyTypes)!);
                    var leftText = Expression.Call(left, left.Type.GetMethod("ToString", Type.EmptyTypes)!);

                    resultExpr = (item as string) switch
                    {
                        "/" => Expression.Condition(Expression.Equal(right, Expression.Constant(0)), Expression.Constant(0), Expression.Divide(Expression.Convert(left, right.Type), right)),
                        "*" => Expression.Multiply(left, right),
                        "-" => Expression.Subtract(left, right),
                        "+" => Expression.Call(typeof(string).GetMethod("Concat", new Type[] { typeof(string), typeof(string) })!, leftText, rightText),
                        "??" => Expression.Coalesce(left, right),
                        _ => Expression.Add(left, right)
                    };
                    stack.Push(resultExpr);
                }
                else if (right.Type == typeof(decimal) || left.Type == typeof(decimal))
                {
                    // The non-decimal side is converted to decimal before the operation, as in
                    // EvaluateMathematicalOperationsExpression.
                    if (right.Type != typeof(decimal)) right = Expression.Convert(right, left.Type);
                    else if (left.Type != typeof(decimal)) left = Expression.Convert(left, right.Type);

                    // A zero decimal divisor gives 0 instead of throwing.
                    var zeroD = Expression.Constant(0.0m, typeof(decimal));
                    resultExpr = (item as string) switch
                    {
                        "/" => Expression.Condition(Expression.Equal(right, zeroD), zeroD, Expression.Divide(left, right)),
                        "*" => Expression.Multiply(left, right),
                        "-" => Expression.Subtract(left, right),
                        "+" => Expression.Add(left, right),
                        "??" => Expression.Coalesce(left, right),
                        _ => Expression.Add(left, right)
                    };
                    stack.Push(resultExpr);
                }
                else
                {
                    // As in EvaluateMathematicalOperationsExpression, a double on the left makes
                    // right double too, and the zero takes right's type.
                    if (left.Type == typeof(double) && right.Type != typeof(double)) right = Expression.Convert(right, left.Type);
                    // This default value is both the zero compared against the divisor and the
                    // quotient returned when dividing by zero.
                    var zero = Expression.Default(right.Type);
                    // In this branch, left is converted to right's type, so an int field combined
                    // with a double literal on either side is computed in double. "??" keeps a
                    // nullable left as it is, so "a.Stock ?? 0" can read its null.
                    resultExpr = (item as string) switch
                    {
                        "/" => Expression.Condition(Expression.Equal(right, zero), zero, Expression.Divide(Expression.Convert(left, right.Type), right)),
                        "*" => Expression.Multiply(Expression.Convert(left, right.Type), right),
                        "-" => Expression.Subtract(Expression.Convert(left, right.Type), right),
                        "+" => Expression.Add(Expression.Convert(left, right.Type), right),
                        "??" => Expression.Coalesce(left, right),
                        _ => Expression.Add(Expression.Convert(left, right.Type), right)
                    };
                    stack.Push(resultExpr);
                }
            }

            // The top of the stack is the whole formula; any extra operands below it are ignored.
            return stack.Pop();
        }

        #endregion

        #region Primitive Binary / Comparison Builders

        /// <summary>
        /// Create a binary expression for equality/comparison (V1 version — string-based value).
        /// </summary>
        public static Expression MakeBinary(ExpressionType type, Expression left, string value, IFormatProvider? provider = null, Expression? right = null)
        {
            // Nullable fields are compared through their underlying type, so int? converts the
            // value to int.
            var leftType = Nullable.GetUnderlyingType(left.Type) ?? left.Type;
            var converted = (object?)value;
            if (right == null)
            {
                // Strings have no ordering operators in expression trees, so "Name gt 'm'" becomes
                // Name.CompareTo("m") > 0, which compares by the current culture.
                if (leftType == typeof(string) && (type is ExpressionType.GreaterThan or ExpressionType.GreaterThanOrEqual or ExpressionType.LessThan or ExpressionType.LessThanOrEqual))
                {
                    left = Expression.Call(left, typeof(string).GetMethod("CompareTo", new Type[] { typeof(string) })!, Expression.Constant(value, typeof(string)));
                    right = Expression.Constant(0);
                }
                else if (leftType == typeof(string))
                    right = Expression.Constant(converted, typeof(string));
                else
                {
                    // An empty value means null: "Age eq ''" lifts a non-nullable int Age to int?
                    // and compares it with null.
                    if (string.IsNullOrEmpty(value))
                    {
                        converted = null;
                        if (Nullable.GetUnderlyingType(left.Type) == null)
                            left = Expression.Convert(left, typeof(Nullable<>).MakeGenericType(left.Type));
                    }
                    else
                    {
                        try
                        {
                            // Enums parse by name (case-sensitive), Guids by Guid.Parse with the
                            // provider, and anything else goes through Convert.ChangeType: "18"
                            // against int becomes 18.
                            converted = leftType.IsEnum ? Enum.Parse(leftType, value) :
                                leftType == typeof(Guid) ? Guid.Parse(value, provider) : Convert.ChangeType(value, leftType, provider);
                        }
                        catch
                        {
                            // When the parse or the conversion throws, a new Mapster mapper maps
                            // the string to the field's underlying type.
                            converted = new MapsterMapper.Mapper().Map(value, typeof(string), leftType);
                        }
                    }
                    // The constant takes the field's own type, so an int? field gets an int?
                    // constant and both sides match.
                    right = Expression.Constant(converted, left.Type);
                }
            }
            else
            {
                // When right is an expression, the types are reconciled around it and the string
                // value is not used.
                var rightType = Nullable.GetUnderlyingType(right.Type) ?? right.Type;
                if (leftType == typeof(string) && (type is ExpressionType.GreaterThan or ExpressionType.GreaterThanOrEqual or ExpressionType.LessThan or ExpressionType.LessThanOrEqual))
                {
                    left = Expression.Call(left, typeof(string).GetMethod("CompareTo", new Type[] { typeof(string) })!,
                        leftType == rightType ? right :
                        Nullable.GetUnderlyingType(left.Type) != null && Nullable.GetUnderlyingType(right.Type) == null ?
                        Expression.Convert(right, leftType) : right);
                    right = Expression.Constant(0);
                }
                else if (leftType != typeof(string))
                {
                    // Mismatched non-string types make right convert to left's type, for example
                    // int right against int? left.
                    if (leftType != rightType)
                    {
                        if (rightType.IsEnum && leftType == typeof(string))
                            right = Expression.Convert(right, leftType);
                        else if (leftType.IsEnum && rightType == typeof(string))
                            left = Expression.Convert(left, rightType);
                        else
                            right = Expression.Convert(right, left.Type);
                    }

                    // A nullable left with a non-nullable right lifts right, because
                    // Expression.MakeBinary rejects mixed lifting.
                    if (Nullable.GetUnderlyingType(left.Type) != null && Nullable.GetUnderlyingType(right.Type) == null)
                        right = Expression.Convert(right, left.Type);
                }
            }
            // The expression overload below aligns nullability once more before building the node.
            return MakeBinary(type, left, right);
        }

        /// <summary>
        /// Create a binary expression between two expressions (V2/V5 version — expression-based value).
        /// </summary>
        public static BinaryExpression MakeBinary(ExpressionType binaryType, Expression left, Expression right)
        {
            // IsNullableType treats any reference type as nullable. When exactly one side is
            // nullable, the other is converted to its type, so int against int? becomes
            // Convert(int, int?).
            if (IsNullableType(left.Type) != IsNullableType(right.Type))
            {
                if (IsNullableType(left.Type))
                    right = Expression.Convert(right, left.Type);
                else
                    left = Expression.Convert(left, right.Type);
            }

            return Expression.MakeBinary(binaryType, left, right);
        }

        /// <summary>
        /// Unwrap the underlying type from a <see cref="Nullable{T}"/>.
        /// </summary>
        private static Type UnwrapNullableType(this Type type)
        {
            return Nullable.GetUnderlyingType(type) ?? type;
        }

        /// <summary>
        /// Determines whether the provided type is <see cref="Nullable{T}"/>.
        /// </summary>
        private static bool IsNullableType(this Type type)
        {
            var typeInfo = type.GetTypeInfo();
            // True for every reference type and for Nullable<T>; false for plain value types such
            // as int or Guid.
            return !typeInfo.IsValueType || (typeInfo.IsGenericType && typeInfo.GetGenericTypeDefinition() == typeof(Nullable<>));
        }

        /// <summary>
        /// Create a comparison expression between left and right expressions.
        /// Delegates to <see cref="MakeBinary(ExpressionType, Expression, string, IFormatProvider?, Expression?)"/>.
        /// </summary>
        public static Expression MakeComparison(Expression left, string comparison, string value, Expression? right = null)
        {
            // Several spellings map to each operator. The containment names are Pascalized into
            // method names ("ends with" gives EndsWith, "startsWith" gives StartsWith), and both
            // sides are lowercased, which makes the match case-insensitive. For in/nin the value
            // is split on commas with no trimming, so "a, b" yields "a" and " b". An unknown
            // operator throws NotSupportedException.
            return comparison switch
            {
                "==" => MakeBinary(ExpressionType.Equal, left, value, right: right),
                "=" => MakeBinary(ExpressionType.Equal, left, value, right: right),
                "equals to" => MakeBinary(ExpressionType.Equal, left, value, right: right),
                eq => MakeBinary(ExpressionType.Equal, left, value, right: right),
                "!=" => MakeBinary(ExpressionType.NotEqual, left, value, right: right),
                "<>" => MakeBinary(ExpressionType.NotEqual, left, value, right: right),
                "not equals to" => MakeBinary(ExpressionType.NotEqual, left, value, right: right),
                "neq" => MakeBinary(ExpressionType.NotEqual, left, value, right: right),
                ">" => MakeBinary(ExpressionType.GreaterThan, left, value, right: right),
                "greater than" => MakeBinary(ExpressionType.GreaterThan, left, value, right: right),
                gt => MakeBinary(ExpressionType.GreaterThan, left, value, right: right),
                ">=" => MakeBinary(ExpressionType.GreaterThanOrEqual, left, value, right: right),
                "greater than or equal" => MakeBinary(ExpressionType.GreaterThanOrEqual, left, value, right: right),
                gte => MakeBinary(ExpressionType.GreaterThanOrEqual, left, value, right: right),
                "<" => MakeBinary(ExpressionType.LessThan, left, value, right: right),
                "less than" => MakeBinary(ExpressionType.LessThan, left, value, right: right),
                lt => MakeBinary(ExpressionType.LessThan, left, value, right: right),
                "<=" => MakeBinary(ExpressionType.LessThanOrEqual, left, value, right: right),
                "less than or equal" => MakeBinary(ExpressionType.LessThanOrEqual, left, value, right: right),
                lte => MakeBinary(ExpressionType.LessThanOrEqual, left, value, right: right),
                "ends with" or contains or endsWith or "Contains" or "EndsWith" or startsWith or "StartsWith" or "starts with"
                    => Expression.Call(MakeString(left), comparison.Pascalize(), [],
                        right == null ? Expression.Constant(value.ToLower(), typeof(string)) : MakeString(right)),
                isIn or "In" => MakeList(left, value.Split(',', StringSplitOptions.None), right),
                notIn or "nIn" or "NIn" => Expression.Not(MakeList(left, value.Split(',', StringSplitOptions.None), right)),
                _ => throw new NotSupportedException($"Invalid comparison operator '{comparison}'.")
            };
        }

        #endregion

        #region Expression Combinators

        /// <summary>
        /// Combine two expressions using logical AND.
        /// </summary>
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> a, Expression<Func<T, bool>> b, LogicExpressionType logic = LogicExpressionType.And)
        {
            // The combined lambda keeps a's parameter; b's parameter is replaced by it, so the
            // body refers to one parameter only.
            var param = a.Parameters[0];
            var visitor = new SubstExpressionVisitor();
            visitor.Subst[b.Parameters[0]] = param;
            // Any logic value other than And gives a AND NOT b. Expression.And evaluates both
            // sides.
            var body = logic == LogicExpressionType.And
                ? Expression.And(a.Body, visitor.Visit(b.Body))
                : Expression.And(a.Body, Expression.Not(visitor.Visit(b.Body)));
            return Expression.Lambda<Func<T, bool>>(body, param);
        }

        /// <summary>
        /// Combine two expressions using logical AndAlso.
        /// </summary>
        public static Expression<Func<T, bool>> AndAlso<T>(this Expression<Func<T, bool>> a, Expression<Func<T, bool>> b, LogicExpressionType logic = LogicExpressionType.And)
        {
            // AndAlso short-circuits, so b is skipped when a is false; any logic value other than
            // And negates b.
            var param = a.Parameters[0];
            var visitor = new SubstExpressionVisitor();
            visitor.Subst[b.Parameters[0]] = param;
            var body = logic == LogicExpressionType.And
                ? Expression.AndAlso(a.Body, visitor.Visit(b.Body))
                : Expression.AndAlso(a.Body, Expression.Not(visitor.Visit(b.Body)));
            return Expression.Lambda<Func<T, bool>>(body, param);
        }

        /// <summary>
        /// Combine two expressions using logical OR (default).
        /// </summary>
        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> a, Expression<Func<T, bool>> b)
            => a.Or(b, LogicExpressionType.Or);

        /// <summary>
        /// Combine two expressions using logical OR.
        /// </summary>
        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> a, Expression<Func<T, bool>> b, LogicExpressionType logic = LogicExpressionType.Or)
        {
            // Any logic value other than Or gives a OR NOT b; both sides are evaluated.
            var param = a.Parameters[0];
            var visitor = new SubstExpressionVisitor();
            visitor.Subst[b.Parameters[0]] = param;
            var body = logic == LogicExpressionType.Or
                ? Expression.Or(a.Body, visitor.Visit(b.Body))
                : Expression.Or(a.Body, Expression.Not(visitor.Visit(b.Body)));
            return Expression.Lambda<Func<T, bool>>(body, param);
        }

        /// <summary>
        /// Combine two expressions using logical OrElse.
        /// </summary>
        public static Expression<Func<T, bool>> OrElse<T>(this Expression<Func<T, bool>> a, Expression<Func<T, bool>> b, LogicExpressionType logic = LogicExpressionType.Or)
        {
            var param = a.Parameters[0];
            var visitor = new SubstExpressionVisitor();
            visitor.Subst[b.Parameters[0]] = param;
            var body = logic == LogicExpressionType.Or
                ? Expression.OrElse(a.Body, visitor.Visit(b.Body))
                : Expression.OrElse(a.Body, Expression.Not(visitor.Visit(b.Body)));
            return Expression.Lambda<Func<T, bool>>(body, param);
        }

        /// <summary>
        /// Combine two expressions using XOR semantics.
        /// </summary>
        public static Expression<Func<T, bool>> Xor<T>(this Expression<Func<T, bool>> a, Expression<Func<T, bool>> b, LogicExpressionType logic = LogicExpressionType.Xor)
        {
            // Any logic value other than Xor negates the result, so the predicate is true when a
            // and b agree.
            var param = a.Parameters[0];
            var visitor = new SubstExpressionVisitor();
            visitor.Subst[b.Parameters[0]] = param;
            Expression body = logic != LogicExpressionType.Xor
                ? Expression.Not(Expression.ExclusiveOr(a.Body, visitor.Visit(b.Body)))
                : Expression.ExclusiveOr(a.Body, visitor.Visit(b.Body));
            return Expression.Lambda<Func<T, bool>>(body, param);
        }

        /// <summary>
        /// Visitor that substitutes parameter expressions.
        /// </summary>
        private class SubstExpressionVisitor : ExpressionVisitor
        {
            /// <summary>
            /// Keys are compared by reference, so only the exact ParameterExpression instance of b
            /// is replaced.
            /// </summary>
            public readonly Dictionary<Expression, Expression> Subst = [];
            /// <summary>
            /// Any parameter not found in the map is kept unchanged.
            /// </summary>
            protected override Expression VisitParameter(ParameterExpression node) => Subst.TryGetValue(node, out var newValue) ? newValue : node;
        }

        #endregion

        #region V2 ExpressionBuilder-like methods

        /// <summary>
        /// Create a comparison expression for ExpressionBuilder default case (V2 version).
        /// </summary>
        public static Expression MakeComparisonV2(Expression left, Expression value, string comparison)
        {
            // The value is already an expression, so no splitting or parsing happens here. For
            // Contains/StartsWith/EndsWith, left is lowercased through MakeString and value is
            // passed unchanged; it must be a string expression to match the string overloads.
            return comparison switch
            {
                eq or "==" or "equals to" or "equal" or "=" => MakeBinaryV2(ExpressionType.Equal, left, value),
                ne or "<>" or "!=" or "neq" or "not equals to" or "notEqual" => MakeBinaryV2(ExpressionType.NotEqual, left, value),
                gt or "GreaterThan" or "greater than" or ">" => MakeBinaryV2(ExpressionType.GreaterThan, left, value),
                ">=" or gte or "greater than or equal" or "GreaterThanOrEqual" => MakeBinaryV2(ExpressionType.GreaterThanOrEqual, left, value),
                lt or "less than" or "LessThan" or "<" => MakeBinaryV2(ExpressionType.LessThan, left, value),
                "<=" or lte or "less than or equal" or "LessThanOrEqual" => MakeBinaryV2(ExpressionType.LessThanOrEqual, left, value),
                "co" or "Contains" or contains or "c" => Expression.Call(MakeString(left), "Contains", [], value),
                "sw" or "starts with" or "StartsWith" or startsWith or "s" => Expression.Call(MakeString(left), "StartsWith", [], value),
                "ew" or "ends with" or endsWith or "EndsWith" or "e" => Expression.Call(MakeString(left), "EndsWith", [], value),
                "!c" or "!co" or notContains or "not contains" => Expression.Not(Expression.Call(MakeString(left), "Contains", [], value)),
                "!s" or "!sw" or notStartsWith or "not starts with" or "not startsWith" => Expression.Not(Expression.Call(MakeString(left), "StartsWith", [], value)),
                "!e" or "!ew" or "not ends with" or notEndsWith or "not endsWith" => Expression.Not(Expression.Call(MakeString(left), "EndsWith", [], value)),
                isIn or "In" => MakeList(left, value),
                notIn or "NIn" or "nIn" => Expression.Not(MakeList(left, value)),
                _ => throw new NotSupportedException($"Invalid comparison operator '{comparison}'."),
            };
        }

        /// <summary>
        /// Create a binary expression between two expressions (V2 version with CompareTo handling).
        /// </summary>
        public static Expression MakeBinaryV2(ExpressionType type, Expression left, Expression value, IFormatProvider? provider = null)
        {
            // Only a constant value can be converted ahead of time; any other value is converted
            // inside the tree.
            object? convertedValue = null;
            if (value is ConstantExpression ce) convertedValue = ce.Value;

            // "Age gt 18" arrives with the double constant 18.0. Since double differs from int,
            // 18.0 is converted by Convert.ChangeType to the int 18, then typed as the field's own
            // type.
            if (left.Type != value.Type && left.Type != typeof(string))
            {
                if (convertedValue != null)
                {
                    var targetType = Nullable.GetUnderlyingType(left.Type) ?? left.Type;
                    // Enum names parse case-insensitively here, unlike in the string-valued
                    // MakeBinary.
                    convertedValue = targetType.IsEnum ? Enum.Parse(targetType, convertedValue.ToString()!, true) :
                        targetType == typeof(Guid) ? Guid.Parse($"{convertedValue}", provider) : Convert.ChangeType(convertedValue, targetType, provider);
                    value = Expression.Constant(convertedValue, left.Type);
                }
                else
                {
                    // A non-constant value, such as another field, is converted in the tree to the
                    // field's type.
                    value = Expression.Convert(value, left.Type);
                }
            }

            // For a string field, a non-string value becomes lowercase text through MakeString, so
            // 5.0 compares as "5".
            if (left.Type == typeof(string))
            {
                var compareToMethod = typeof(string).GetMethod("CompareTo", new Type[] { typeof(string) });
                if (value.Type != typeof(string))
                    value = MakeString(value);

                // Ordering on strings becomes CompareTo(value) compared against 0 of the int type
                // that CompareTo returns.
                if (type is ExpressionType.GreaterThan or ExpressionType.GreaterThanOrEqual or ExpressionType.LessThan or ExpressionType.LessThanOrEqual)
                {
                    ArgumentNullException.ThrowIfNull(compareToMethod, "CompareTo");
                    var compareExpression = Expression.Call(left, compareToMethod, value);
                    return Expression.MakeBinary(type, compareExpression, Expression.Constant(0, compareExpression.Type));
                }
            }

            return Expression.MakeBinary(type, left, value);
        }
        /// <summary>
        /// Generate a method call for a list containment check (V2 version).
        /// </summary>
        static Expression MakeList(Expression left, Expression value)
        {
            // From the filter path, value is the bracket text without brackets, such as "1,2,3".
            object? convertedValue = null;
            if (value is ConstantExpression ce) convertedValue = ce.Value;

            var itemsForList = new List<object?>();
            // Parts are trimmed and empty parts removed, and quotes around each part are removed:
            // "'a', \"b\", c" gives a, b and c.
            if (convertedValue is string sv)
            {
                foreach (var part in sv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (part.StartsWith('\'') && part.EndsWith('\''))
                        itemsForList.Add(part[1..^1]);
                    else if (part.StartsWith('"') && part.EndsWith('"'))
                        itemsForList.Add(part[1..^1]);
                    else
                        itemsForList.Add(part);
                }
            }
            else if (convertedValue is IList list)
            {
                foreach (var item in list) itemsForList.Add(item);
            }
            else if (convertedValue is IEnumerable enumerable)
            {
                foreach (var itemEnum in enumerable) itemsForList.Add(itemEnum);
            }
            else if (convertedValue is Array arr)
            {
                foreach (var a in arr) itemsForList.Add(a);
            }

            // For non-string fields, a List of the field's own type is built from items converted
            // to its underlying type. Items whose converted type differs from it are dropped, so
            // "1,2" against an int? field gives List<int?>{1,2}.
            if (left.Type != value.Type && left.Type != typeof(string))
            {
                // The items are converted to the underlying type, so an int? field converts each
                // item to int.
                var valueType = Nullable.GetUnderlyingType(left.Type) ?? left.Type;
                if (itemsForList != null && itemsForList.Count > 0)
                {
                    Func<object?, object?> convert = (v) =>
                    {
                        if (v is string s && ((s.StartsWith('\'') && s.EndsWith('\'')) || (s.StartsWith('"') && s.EndsWith('"'))))
                            v = s[1..^1];
                        return To(v, valueType, System.Globalization.CultureInfo.InvariantCulture);
                    };

                    // The list type uses the field's own type, so Contains accepts the field
                    // expression without conversion.
                    var listType = typeof(List<>).MakeGenericType(left.Type);
                    var list = Activator.CreateInstance(listType)!;
                    var addMethod = listType.GetMethod("Add", new Type[] { left.Type })
                        ?? throw ErrorFactory("Not Implemented Add", 501, null);

                    // Null results and items of another runtime type are skipped. A boxed int?
                    // reports int, so it passes for an int? field.
                    itemsForList
                        .Select(convert)
                        .Where(e => e is not null && e.GetType() == valueType)
                        .ToList()
                        .ForEach(e => addMethod.Invoke(list, [e]));

                    var containsMethod = listType.GetMethod("Contains", new Type[] { left.Type })
                        ?? throw ErrorFactory("Not Implemented Contains", 501, null);
                    return Expression.Call(Expression.Constant(list), containsMethod, left);
                }
                else
                {
                    // An empty item list, for example from "[ , ]", turns the check into field ==
                    // null, lifting a non-nullable field first.
                    if (Nullable.GetUnderlyingType(left.Type) == null)
                    {
                        left = Expression.Convert(left, typeof(Nullable<>).MakeGenericType(left.Type));
                    }
                    return Expression.MakeBinary(ExpressionType.Equal, left, Expression.Constant(null, left.Type));
                }
            }

            // A string field is matched against the items' ToString text with
            // List<string>.Contains, which is exact and case-sensitive.
            List<string> itemsForListStrings = itemsForList?.Where(x => x != null).Select(x => x!.ToString()!).ToList() ?? [];
            var containsMethodStr = typeof(List<string>).GetMethod("Contains", new Type[] { typeof(string) })
                ?? throw ErrorFactory("Not Implemented Contains", 501, null);
            return Expression.Call(Expression.Constant(itemsForListStrings), containsMethodStr, left);
        }

        /// <summary>
        /// Converts a value to a specified type using TypeDescriptor.
        /// </summary>
        public static T? To<T>(object? value)
        {
            return (T?)To(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a value to a destination type using TypeDescriptor and culture.
        /// </summary>
        public static object? To(object? value, Type destinationType, System.Globalization.CultureInfo culture)
        {
            // Null stays null whatever the destination type.
            if (value == null) return null;

            var sourceType = value.GetType();
            // The destination's converter is tried first: "42" to int goes through Int32Converter
            // with the given culture.
            var destinationConverter = TypeDescriptor.GetConverter(destinationType);
            if (destinationConverter.CanConvertFrom(value.GetType())) return destinationConverter.ConvertFrom(null, culture, value);

            // Next, the source's converter is asked whether it can produce the destination type.
            var sourceConverter = TypeDescriptor.GetConverter(sourceType);
            if (sourceConverter.CanConvertTo(destinationType)) return sourceConverter.ConvertTo(null, culture, value, destinationType);

            // Enums also accept an int underlying value or a name, matched case-insensitively.
            if (destinationType.IsEnum && value is int) return Enum.ToObject(destinationType, (int)value);
            if (destinationType.IsEnum && value is string && Enum.TryParse(destinationType, (string)value, true, out var res)) return res;
            // The value is not of the destination type yet, so Convert.ChangeType makes the last
            // attempt and throws if it cannot convert.
            if (!destinationType.IsInstanceOfType(value))
                return Convert.ChangeType(value, destinationType, culture);

            if (destinationType == typeof(Guid) && value is string && Guid.TryParse((string)value, out var gid)) return gid;
            return value;
        }

        /// <summary>
        /// Generate a method call for a list containment check.
        /// </summary>
        public static Expression MakeList(Expression left, IEnumerable<string> codes, Expression? right = null)
        {
            // A right operand that is a collection with a Contains method is used directly, giving
            // right.Contains(left), and codes is then ignored.
            if (right != null)
            {
                var rightType = Nullable.GetUnderlyingType(right.Type) ?? right.Type;
                if (rightType.IsAssignableTo(typeof(IEnumerable)))
                {
                    var rightContainsMethod = rightType.GetMethod("Contains");
                    if (rightContainsMethod != null) return Expression.Call(right, rightContainsMethod, left);
                }
            }

            // Non-string fields try a chain of list types; each failed attempt falls through to
            // the next.
            if (left.Type != typeof(string))
            {
                try
                {
                    // Codes that are not valid Guids are skipped, so "x,{guid}" matches only the
                    // valid Guid.
                    if (left.Type == typeof(Guid))
                    {
                        List<Guid> guidValues = [];
                        var type = typeof(List<Guid>);
                        foreach (var c in codes) if (Guid.TryParse(c, out var x)) guidValues.Add(x);
                        return Expression.Call(Expression.Constant(guidValues), type.GetMethod("Contains", [typeof(Guid)])!, left);
                    }
                    // Expression.Call accepts left here only when its type is reference-assignable
                    // to object. A value-type field makes it throw ArgumentException, and the
                    // empty catch lets the typed attempts below run.
                    var codeObjects = codes.Cast<object>().ToList();
                    var containsMethod = typeof(List<object>)
                        .GetMethod("Contains", new Type[] { typeof(object) }) ?? throw ErrorFactory("Not Implemented Contains", 501, null);
                    return Expression.Call(Expression.Constant(codeObjects), containsMethod, left);
                }
                catch { }
            }

            if (left.Type != typeof(string))
            {
                try
                {
                    // "1,2" against an int? field builds List<int?>{1,2}; an empty code adds null.
                    var valueType = Nullable.GetUnderlyingType(left.Type) ?? left.Type;
                    var convertedValues = codes.Select(value =>
                    {
                        if (string.IsNullOrEmpty(value)) return null;
                        return valueType.IsEnum ? Enum.Parse(valueType, value) : Convert.ChangeType(value, valueType);
                    }).ToList();

                    // List<left.Type>.Contains takes the field as it is, including its
                    // nullability.
                    var listType = typeof(List<>).MakeGenericType(left.Type);
                    var containsMethod = listType.GetMethod("Contains", new Type[] { left.Type })
                        ?? throw ErrorFactory("Not Implemented Contains", 501, null);
                    var targetListInstance = Activator.CreateInstance(listType);
                    var addMethod = listType.GetMethod("Add");
                    foreach (var converted in convertedValues) addMethod?.Invoke(targetListInstance, [converted]);
                    return Expression.Call(Expression.Constant(targetListInstance), containsMethod, left);
                }
                catch { }
                // Mapster is the fallback when Convert.ChangeType or Enum.Parse throws. An
                // exception from this attempt is written to the console and rethrown, as the
                // string list below takes only a string field.
                try
                {
                    var valueType = Nullable.GetUnderlyingType(left.Type) ?? left.Type;
                    // A new mapper maps each code from string to the underlying type, as in the
                    // string-valued MakeBinary.
                    var mapper = new MapsterMapper.Mapper();
                    var convertedValues = codes.Select(value =>
                    {
                        if (string.IsNullOrEmpty(value)) return null;
                        return valueType.IsEnum ? Enum.Parse(valueType, value) : mapper.Map(value, typeof(string), valueType);
                    }).ToList();

                    var listType = typeof(List<>).MakeGenericType(left.Type);
                    var containsMethod = listType.GetMethod("Contains", new Type[] { left.Type })
                        ?? throw ErrorFactory("Not Implemented Contains", 501, null);
                    var targetListInstance = Activator.CreateInstance(listType);
                    var addMethod = listType.GetMethod("Add");
                    foreach (var converted in convertedValues) addMethod?.Invoke(targetListInstance, [converted]);
                    return Expression.Call(Expression.Constant(targetListInstance), containsMethod, left);
                }
                catch (Exception e) { Console.WriteLine(e.Message + e.StackTrace); throw; }
            }

            // String fields compare against the raw codes, case-sensitively and without trimming.
            var items = codes.ToList();
            var containsMethodRef = typeof(List<string>).GetMethod("Contains", new Type[] { typeof(string) })
                ?? throw ErrorFactory("Not Implemented Contains", 501, null);
            return Expression.Call(Expression.Constant(items), containsMethodRef, left);
        }

        /// <summary>
        /// Builds a call to switch the supplied source into being lowercase (ToLower()).
        /// Will call a string.ToString() if the source is not already a string type.
        /// </summary>
        /// <param name="source">Source expression to build the string method call on.</param>
        /// <returns>Call to the source's to lower method.</returns>
        public static Expression MakeString(Expression source)
        {
            // Non-string sources are turned into text first, so 123 compares as "123". ToLower
            // uses the current culture.
            var expression = source.Type == typeof(string) ? source : Expression.Call(source, "ToString", Type.EmptyTypes, Array.Empty<Expression>());
            return Expression.Call(expression, "ToLower", Type.EmptyTypes, Array.Empty<Expression>());
        }
        #endregion
    }
}
