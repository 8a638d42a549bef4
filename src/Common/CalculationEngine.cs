using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValteMex.NPM.Common
{
    /// <summary>
    /// Gives the value of a formula parameter: a poller's UniqueName, or a macro with its "${" "}".
    /// </summary>
    public delegate object ParameterResolverDelegate(string name);

    /// <summary>
    /// Thrown when a formula cannot be evaluated.
    /// </summary>
    public class CalculationEngineException : Exception
    {
        /// <summary>
        /// Creates the exception with its message.
        /// </summary>
        public CalculationEngineException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Evaluates the formulas of transform pollers. A formula is arithmetic over numbers with
    /// + - * / and parentheses; {name} is another poller's value, ${...} a macro, and
    /// sum, avg, min, max or count of {name} a column function over a table poller's rows.
    /// </summary>
    public class CalculationEngine
    {
        private static readonly Regex ParameterRegex = new Regex(@"\$\{[^{}]*\}|\{([^{}]+)\}");
        private static readonly Regex ColumnFunctionRegex = new Regex(@"\b(sum|avg|min|max|count)\s*\(\s*\{([^{}]+)\}\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex WordRegex = new Regex(@"\G(?:(\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?|[A-Za-z_]\w*)");
        private static readonly string[] Functions = { "sum", "avg", "min", "max", "count" };

        private string text;
        private int pos;
        private ParameterResolverDelegate resolver;
        private Dictionary<string, double> resolved;

        /// <summary>
        /// Returns the parameters the formula refers to, each once: poller names without their
        /// braces and macros with their "${" "}".
        /// </summary>
        public IList<string> ExtractParamaterNames(string formula)
        {
            var names = new List<string>();
            foreach (Match match in ParameterRegex.Matches(formula ?? string.Empty))
            {
                string name = ParameterName(match);
                if (!names.Contains(name, StringComparer.OrdinalIgnoreCase))
                    names.Add(name);
            }
            return names;
        }

        /// <summary>
        /// Evaluates the formula, taking each parameter's value from the resolver, and returns
        /// the result in the current culture, in which FormulaProcessor reads it back.
        /// </summary>
        public string Evaluate(string formula, ParameterResolverDelegate resolver)
        {
            text = formula ?? string.Empty;
            pos = 0;
            this.resolver = resolver;
            resolved = new Dictionary<string, double>();
            double result = ParseSum();
            SkipSpaces();
            if (pos < text.Length)
                throw Error("Unexpected '" + text[pos] + "'");
            if (double.IsNaN(result) || double.IsInfinity(result))
                throw new CalculationEngineException("The formula's result is not a number (division by zero?).");
            return result.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Replaces each column function over a table poller by its result over all the rows in
        /// rowIDToValues (poller name to row id to value); values that are not numbers are skipped.
        /// Functions over pollers without rows here are left for Evaluate.
        /// </summary>
        public string ParseColumnFunctions(string formula, Dictionary<string, Dictionary<string, string>> rowIDToValues)
        {
            return ColumnFunctionRegex.Replace(formula ?? string.Empty, match =>
            {
                string name = match.Groups[2].Value.Trim();
                var column = rowIDToValues == null ? null : rowIDToValues.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
                if (column == null)
                    return match.Value;
                var values = new List<double>();
                foreach (string value in column.Values)
                {
                    double number;
                    if (value != null && double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                        values.Add(number);
                }
                double result = Aggregate(match.Groups[1].Value, values);
                return "(" + result.ToString("R", CultureInfo.InvariantCulture) + ")";
            });
        }

        private static double Aggregate(string function, List<double> values)
        {
            string name = function.ToLowerInvariant();
            if (name == "count")
                return values.Count;
            if (name == "sum")
                return values.Sum();
            if (values.Count == 0)
                throw new CalculationEngineException("The column has no numeric values for " + name + ".");
            return name == "avg" ? values.Average() : name == "min" ? values.Min() : values.Max();
        }

        private static string ParameterName(Match match)
        {
            return match.Groups[1].Success ? match.Groups[1].Value.Trim() : match.Value;
        }

        // sum := product (('+' | '-') product)*
        private double ParseSum()
        {
            double value = ParseProduct();
            while (SkipSpaces() && (Peek() == '+' || Peek() == '-'))
            {
                char op = text[pos++];
                double right = ParseProduct();
                value = op == '+' ? value + right : value - right;
            }
            return value;
        }

        // product := unary (('*' | '/') unary)*
        private double ParseProduct()
        {
            double value = ParseUnary();
            while (SkipSpaces() && (Peek() == '*' || Peek() == '/'))
            {
                char op = text[pos++];
                double right = ParseUnary();
                value = op == '*' ? value * right : value / right;
            }
            return value;
        }

        // unary := ('-' | '+') unary | number | {name} | ${macro} | function '(' sum ')' | '(' sum ')'
        // A function over one value (a scalar poller) is that value; count gives 1.
        private double ParseUnary()
        {
            SkipSpaces();
            char c = Peek();
            if (c == '-' || c == '+')
            {
                pos++;
                double operand = ParseUnary();
                return c == '-' ? -operand : operand;
            }
            if (c == '(')
                return ParseParenthesis();
            if (c == '{' || c == '$')
            {
                Match match = ParameterRegex.Match(text, pos);
                if (!match.Success || match.Index != pos)
                    throw Error("Invalid parameter");
                pos += match.Length;
                return Resolve(ParameterName(match));
            }
            Match word = WordRegex.Match(text, pos);
            if (!word.Success)
                throw Error(pos < text.Length ? "Unexpected '" + c + "'" : "Unexpected end of formula");
            pos += word.Length;
            if (word.Groups[1].Success)
                return double.Parse(word.Value, CultureInfo.InvariantCulture);
            string function = word.Value.ToLowerInvariant();
            if (!Functions.Contains(function) || !SkipSpaces() || Peek() != '(')
                throw Error("Unknown name '" + word.Value + "'");
            double argument = ParseParenthesis();
            return function == "count" ? 1 : argument;
        }

        private double ParseParenthesis()
        {
            pos++;
            double value = ParseSum();
            if (!SkipSpaces() || Peek() != ')')
                throw Error("Missing ')'");
            pos++;
            return value;
        }

        private double Resolve(string name)
        {
            double value;
            if (resolved.TryGetValue(name, out value))
                return value;
            string raw = Convert.ToString(resolver(name), CultureInfo.InvariantCulture);
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new CalculationEngineException(string.Format("The value '{0}' of parameter {1} is not a number.", raw, name));
            resolved[name] = value;
            return value;
        }

        private bool SkipSpaces()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                pos++;
            return true;
        }

        private char Peek()
        {
            return pos < text.Length ? text[pos] : '\0';
        }

        private CalculationEngineException Error(string message)
        {
            return new CalculationEngineException(string.Format("{0} at position {1} of formula '{2}'.", message, pos + 1, text));
        }
    }
}
