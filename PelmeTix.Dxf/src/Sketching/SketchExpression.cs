/*
 * Evaluates arithmetic text by recursive descent. Evaluate builds a Parser and calls Expression,
 * which hands operands down through Term, Power and Unary to Primary, so each level binds tighter
 * than the one above it. Primary reads parentheses, numbers, function calls, pi and names resolved
 * through the optional callback. All levels share one forward-only cursor. Evaluate then requires
 * that the whole text was consumed and that the result is finite. Names and HasVariables scan
 * identifiers on their own, so a formula can be recognised without evaluating it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PelmeTix.Dxf.Sketching;

/// <summary>
/// Numeric expression over a sketch's variables — what dimension values and formulas
/// go through. A decimal comma is accepted, function arguments are separated by ';':
/// w = 0,5*s; h = (1+sqrt(5))/2*s.
/// </summary>
public static class SketchExpression
{
    /// <summary>Built-in names that are not variable references.</summary>
    private static readonly HashSet<string> Functions = new(StringComparer.OrdinalIgnoreCase)
    { "sqrt", "sin", "cos", "tan", "abs", "min", "max" };

    /// <summary>Evaluates, or throws a <see cref="FormatException"/> with a reason.
    /// <paramref name="variable"/> supplies a value by name (a parameter, a formula variable);
    /// without that, an unknown name throws.</summary>
    public static double Evaluate(string text, Func<string, double?>? variable = null)
    {
        var p = new Parser(text, variable);
        var value = p.Expression();
        p.SkipSpaces();
        // Text left over after a complete expression is an error rather than ignored, as in "2 3",
        // where parsing stops after 2.
        if (!p.End) throw new FormatException(L.T("Nečekaný znak „{0}“.", p.Current.ToString()));
        // Catches NaN, as from sqrt(-1), and infinity, as from 10^400; division by zero has
        // already thrown in Term.
        if (!double.IsFinite(value)) throw new FormatException(L.T("Výsledek není číslo."));
        return value;
    }

    public static bool TryEvaluate(string text, out double value, Func<string, double?>? variable = null)
    {
        // Only FormatException becomes false, with value 0.
        try { value = Evaluate(text, variable); return true; }
        catch (FormatException) { value = 0; return false; }
    }

    /// <summary>Whether the text mentions a name other than a number — a formula.</summary>
    public static bool HasVariables(string text)
    {
        // pi and function names count as identifiers but not as references: "2*pi" gives false,
        // while "sqrt(s)" gives true because of s.
        foreach (var name in Names(text))
            if (!name.Equals("pi", StringComparison.OrdinalIgnoreCase) && !Functions.Contains(name))
                return true;
        return false;
    }

    /// <summary>Identifiers in the text — what a formula refers to.</summary>
    public static IEnumerable<string> Names(string text)
    {
        for (int i = 0; i < text.Length;)
        {
            // An identifier starts at a letter and continues through letters, digits and '_', so
            // "2w" yields "w".
            if (char.IsLetter(text[i]))
            {
                int s = i;
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
                yield return text[s..i];
            }
            else i++;
        }
    }

    private sealed class Parser
    {
        private readonly string _s;
        private readonly Func<string, double?>? _var;
        private int _i;

        public Parser(string s, Func<string, double?>? variable) { _s = s; _var = variable; }

        public bool End => _i >= _s.Length;
        /// <summary>
        /// Past the end this returns a space, so error messages always have a character to show.
        /// </summary>
        public char Current => End ? ' ' : _s[_i];

        public void SkipSpaces()
        {
            while (!End && char.IsWhiteSpace(_s[_i])) _i++;
        }

        /// <summary>
        /// Whitespace is skipped before each test, so on a mismatch the cursor stays after the
        /// spaces.
        /// </summary>
        private bool Eat(char c) { SkipSpaces(); if (!End && _s[_i] == c) { _i++; return true; } return false; }

        // expression := term (('+'|'-') term)*
        public double Expression()
        {
            var v = Term();
            for (;;)
            {
                // The loop makes the operators left-associative: "8-3-2" is (8-3)-2 = 3. Both the
                // hyphen and the Unicode minus subtract.
                if (Eat('+')) v += Term();
                else if (Eat('-') || Eat('−')) v -= Term();
                else return v;
            }
        }

        // term := power (('*'|'×'|'·' | '/'|'÷') power)*
        private double Term()
        {
            var v = Power();
            for (;;)
            {
                if (Eat('*') || Eat('×') || Eat('·')) v *= Power();
                else if (Eat('/') || Eat('÷'))
                {
                    var d = Power();
                    // This is an exact-zero check, so a tiny non-zero divisor still divides.
                    if (d == 0) throw new FormatException(L.T("Dělení nulou."));
                    v /= d;
                }
                else return v;
            }
        }

        // power := unary ('^' power)? — right-associative
        private double Power()
        {
            var v = Unary();
            // Recursion on the right gives "2^3^2" = 2^9 = 512. Because Unary sits below Power,
            // "-2^2" is (-2)^2 = 4.
            return Eat('^') ? Math.Pow(v, Power()) : v;
        }

        private double Unary()
        {
            // The recursion allows repeated signs: "--3" gives 3.
            if (Eat('-') || Eat('−')) return -Unary();
            if (Eat('+')) return Unary();
            return Primary();
        }

        private double Primary()
        {
            static double Rad(double deg) => deg * Math.PI / 180;
            SkipSpaces();
            if (Eat('('))
            {
                var v = Expression();
                if (!Eat(')')) throw new FormatException(L.T("Chybí závorka „)“."));
                return v;
            }
            // Reached when an operand is missing, as in "2+".
            if (End) throw new FormatException(L.T("Výraz je neúplný."));
            char c = _s[_i];
            // A comma is a decimal separator here, which is why function arguments are separated
            // by ';'.
            if (char.IsDigit(c) || c == '.' || c == ',')
            {
                int s = _i;
                while (!End && (char.IsDigit(_s[_i]) || _s[_i] == '.' || _s[_i] == ',')) _i++;
                // Scientific: 1e-05
                if (!End && (_s[_i] == 'e' || _s[_i] == 'E') && _i + 1 < _s.Length
                    && (char.IsDigit(_s[_i + 1]) || _s[_i + 1] == '+' || _s[_i + 1] == '-'))
                {
                    _i += 2;
                    while (!End && char.IsDigit(_s[_i])) _i++;
                }
                // Several separators, as in "1,2,3", become "1.2.3", which fails to parse and
                // throws.
                var text = _s[s.._i].Replace(',', '.');
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    throw new FormatException(L.T("Neplatné číslo „{0}“.", text));
                return v;
            }
            if (char.IsLetter(c))
            {
                int s = _i;
                while (!End && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_')) _i++;
                var name = _s[s.._i];
                // A function name wins over a variable with the same name, regardless of case.
                if (Functions.Contains(name))
                {
                    if (!Eat('(')) throw new FormatException(L.T("Za funkcí {0} chybí závorka.", name));
                    // Takes one or more arguments separated by ';'. Single-argument functions
                    // ignore any extras, and min(3;1;2) gives 1.
                    var args = new List<double> { Expression() };
                    while (Eat(';')) args.Add(Expression());
                    if (!Eat(')')) throw new FormatException(L.T("Chybí závorka „)“."));
                    // The trigonometric functions take degrees: sin(30) = 0.5. The default arm is
                    // max, the only remaining name in the set.
                    return name.ToLowerInvariant() switch
                    {
                        "sqrt" => Math.Sqrt(args[0]),
                        "sin" => Math.Sin(Rad(args[0])),
                        "cos" => Math.Cos(Rad(args[0])),
                        "tan" => Math.Tan(Rad(args[0])),
                        "abs" => Math.Abs(args[0]),
                        "min" => args.Min(),
                        _ => args.Max(),
                    };
                }
                if (name.Equals("pi", StringComparison.OrdinalIgnoreCase)) return Math.PI;
                // Without a callback, every other name is unknown.
                var linked = _var?.Invoke(name);
                if (linked is null) throw new FormatException(L.T("Neznámá proměnná „{0}“.", name));
                return linked.Value;
            }
            // Reached for any other character, such as '@' or a stray ')'.
            throw new FormatException(L.T("Nečekaný znak „{0}“.", c));
        }
    }
}
