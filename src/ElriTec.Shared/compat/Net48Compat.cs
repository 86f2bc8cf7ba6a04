// Compiled only for the net48 build (used by the configurator under Mono): the few newer framework
// members the shared sources call that neither .NET Framework 4.8 nor the Polyfill package supply.
using System.Reflection;
using System.Text.RegularExpressions;

namespace System.Collections.Generic
{
    /// <summary>
    /// Declares only Contains on top of IReadOnlyCollection&lt;T&gt;, so any collection that
    /// already has a public Contains(T) and a Count meets it without extra code, as
    /// ElriTec.HashSet&lt;T&gt; does.
    /// </summary>
    public interface IReadOnlySet<T> : IReadOnlyCollection<T>
    {
        bool Contains(T item);
    }
}

namespace System.Text.RegularExpressions
{
    /// <summary>
    /// The shared sources' [GeneratedRegex(...)] markers compile against this internal copy on
    /// net48, and the pattern and options they carry stay readable at run time through reflection
    /// in PhiRedactor.FromAttribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : Attribute
    {
        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;
    }
}

namespace ElriTec
{
    /// <summary>A HashSet that also answers as IReadOnlySet, as it does on .NET 5 and later.</summary>
    public class HashSet<T> : System.Collections.Generic.HashSet<T>, IReadOnlySet<T>
    {
        /// <summary>
        /// Code inside the ElriTec namespaces that names HashSet&lt;T&gt; binds to this subclass
        /// rather than the System.Collections.Generic one, because C# looks in enclosing namespaces
        /// before using directives; the constructors only pass their arguments to the base set.
        /// </summary>
        public HashSet() { }
        public HashSet(IEqualityComparer<T>? comparer) : base(comparer) { }
        public HashSet(IEnumerable<T> collection, IEqualityComparer<T>? comparer = null) : base(collection, comparer) { }
    }

    /// <summary>System.StringSplitOptions with the TrimEntries member that .NET 5 added.</summary>
    [Flags]
    public enum StringSplitOptions
    {
        /// <summary>
        /// Uses the same numeric values as the .NET 5 enum, but the Split helpers below test each
        /// flag themselves and never hand this type to the framework.
        /// </summary>
        None = 0,
        RemoveEmptyEntries = 1,
        TrimEntries = 2
    }

    public static class Net48CompatExtensions
    {
        /// <summary>
        /// Returns the ElriTec subclass, so the result can also be passed where an
        /// IReadOnlySet&lt;T&gt; is expected.
        /// </summary>
        public static HashSet<T> ToHashSet<T>(this IEnumerable<T> source, IEqualityComparer<T>? comparer = null) => new(source, comparer);

        /// <summary>
        /// The single-separator and no-count overloads wrap their arguments and use int.MaxValue as
        /// the count, then all funnel into the private Split.
        /// </summary>
        public static string[] Split(this string value, char separator, StringSplitOptions options) => Split(value, [separator], int.MaxValue, options);

        public static string[] Split(this string value, char separator, int count, StringSplitOptions options) => Split(value, [separator], count, options);

        public static string[] Split(this string value, char[] separators, StringSplitOptions options) => Split(value, separators, int.MaxValue, options);

        /// <summary>
        /// Splits with the framework's plain None option and then applies both flags itself; for
        /// example " a , ,b" on ',' with TrimEntries|RemoveEmptyEntries gives " a "," ","b", then
        /// "a","","b", then "a","b".
        /// </summary>
        private static string[] Split(string value, char[] separators, int count, StringSplitOptions options)
        {
            // With a count limit, the framework puts the unsplit rest into the last part, and
            // removing empties afterwards can leave fewer parts than the count.
            IEnumerable<string> parts = value.Split(separators, count, System.StringSplitOptions.None);
            if (options.HasFlag(StringSplitOptions.TrimEntries))
            {
                // Trimming runs before the empty check, so a whitespace-only entry is dropped when
                // both flags are set.
                parts = parts.Select(part => part.Trim());
            }

            return options.HasFlag(StringSplitOptions.RemoveEmptyEntries) ? parts.Where(part => part.Length > 0).ToArray() : parts.ToArray();
        }

        /// <summary>
        /// Copies the text between matches and appends newValue for each match of oldValue under
        /// the given comparison; for example "aXbx" with "x"→"-" under OrdinalIgnoreCase matches at
        /// 1 and 3 and gives "a-b-".
        /// </summary>
        public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison)
        {
            var result = new System.Text.StringBuilder();
            var start = 0;
            for (var index = value.IndexOf(oldValue, comparison); index >= 0; index = value.IndexOf(oldValue, start, comparison))
            {
                result.Append(value, start, index - start).Append(newValue);
                // The next search starts after the matched text, so replacement text is never
                // searched again.
                start = index + oldValue.Length;
            }

            // Appends whatever follows the last match, or the whole input when nothing matched.
            return result.Append(value, start, value.Length - start).ToString();
        }
    }
}

namespace ElriTec.Shared
{
    public static partial class PhiRedactor
    {
        /// <summary>
        /// Each of these calls builds a new Regex from the attribute on the same-named partial
        /// declaration.
        /// </summary>
        private static partial Regex Hl7SensitiveSegmentRegex() => FromAttribute(nameof(Hl7SensitiveSegmentRegex));
        private static partial Regex EmailRegex() => FromAttribute(nameof(EmailRegex));
        private static partial Regex SsnRegex() => FromAttribute(nameof(SsnRegex));
        private static partial Regex SecretLikeRegex() => FromAttribute(nameof(SecretLikeRegex));

        /// <summary>Builds the regex from the method's own [GeneratedRegex] pattern and options.</summary>
        private static Regex FromAttribute(string methodName)
        {
            // Looks the method up by name among non-public static members, so the name passed in
            // must be the name of a method that carries the attribute.
            var attribute = typeof(PhiRedactor).GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Static)!
                .GetCustomAttribute<GeneratedRegexAttribute>()!;
            // Adds RegexOptions.Compiled to whatever options the attribute lists.
            return new Regex(attribute.Pattern, attribute.Options | RegexOptions.Compiled);
        }
    }
}
