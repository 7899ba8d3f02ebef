/*
 * Reflection drives the whole run. Main finds the class by its ProgId and picks a public instance
 * method that the class itself declares, by name. It fills an argument array through Convert,
 * invokes the method on a fresh instance and prints the results through Format. Describe renders
 * signatures for the usage and error messages. Every input error ends with exit code 2 before any
 * instance is made, and a call that returns normally ends with 0.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RKSVComExample
{
    /// <summary>
    /// Does a COM client's part: creates the class as CreateObject("RKSVComComplete") would, calls
    /// the member named on the command line with the arguments given (text as it is, numbers
    /// parsed, a string[] as a ';'-separated list, a byte[] as Base64; ref and out parameters take
    /// no argument) and prints the return value and each ref and out value by its parameter name.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // First throws when no type in the assembly carries the ProgId "RKSVComComplete"; the
            // ProgId, not the class name, decides which type is used.
            Type type = typeof(RKSVComComplete.RKSVCOM).Assembly.GetTypes()
                .First(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false).Cast<ProgIdAttribute>().Any(p => p.Value == "RKSVComComplete"));
            // DeclaringType == type keeps out methods inherited from object or a base class;
            // property accessors the class declares, such as get_X, still count as members.
            MethodInfo[] members = type.GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.DeclaringType == type).ToArray();

            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: RKSVComExample.exe MEMBER [ARGUMENT ...]; members:");
                foreach (MethodInfo m in members)
                    Console.Error.WriteLine("  " + Describe(m));
                return 2;
            }

            // The name match is case-sensitive, and with overloads the first method found is the
            // one used.
            MethodInfo method = members.FirstOrDefault(m => m.Name == args[0]);
            if (method == null)
            {
                Console.Error.WriteLine("No member named " + args[0] + ".");
                return 2;
            }

            ParameterInfo[] parameters = method.GetParameters();
            string[] given = args.Skip(1).ToArray();
            // Only by-value parameters take a command-line argument: for parameters (string a, out
            // string b, int c), exactly two arguments are expected.
            if (given.Length != parameters.Count(p => !p.ParameterType.IsByRef))
            {
                Console.Error.WriteLine(given.Length + " arguments given; " + Describe(method));
                return 2;
            }

            object[] values = new object[parameters.Length];
            int next = 0;
            // i walks all parameters while next walks only the given arguments, since by-ref
            // parameters consume none.
            for (int i = 0; i < parameters.Length; i++)
            {
                Type parameterType = parameters[i].ParameterType;
                // Out slots start as null and ref slots as an empty string; Invoke writes the
                // method's final by-ref values back into values, which the printing loop below
                // reads.
                if (parameterType.IsByRef)
                    values[i] = parameters[i].IsOut ? null : string.Empty;
                else
                {
                    try
                    {
                        values[i] = Convert(given[next++], parameterType);
                    }
                    catch (FormatException e)
                    {
                        // A text that cannot be converted, including bad Base64, is reported under
                        // the parameter's name and exits with 2 before the class is instantiated.
                        Console.Error.WriteLine(parameters[i].Name + ": " + e.Message);
                        return 2;
                    }
                }
            }

            object instance = Activator.CreateInstance(type);
            // An exception thrown by the member reaches this point wrapped in a
            // TargetInvocationException, as MethodInfo.Invoke does, and is not caught here.
            object result = method.Invoke(instance, values);

            if (method.ReturnType != typeof(void))
                Console.WriteLine("return: " + Format(result));
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].ParameterType.IsByRef)
                    Console.WriteLine(parameters[i].Name + ": " + Format(values[i]));
            }
            return 0;
        }

        /// <summary>
        /// Converts one argument text to the parameter type: "a;b" becomes {"a", "b"} for string[],
        /// and "" becomes {""}. Anything other than text, lists and bytes goes through ChangeType
        /// with the invariant culture, so "1.5" reads as 1.5 on any locale.
        /// </summary>
        private static object Convert(string text, Type type)
        {
            if (type == typeof(string))
                return text;
            if (type == typeof(string[]))
                return text.Split(';');
            if (type == typeof(byte[]))
                return System.Convert.FromBase64String(text);
            return System.Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The inverse of Convert, for printing: bytes go back to Base64, string arrays are joined
        /// with ';', and null prints as an empty value.
        /// </summary>
        private static string Format(object value)
        {
            if (value is byte[] bytes)
                return System.Convert.ToBase64String(bytes);
            if (value is string[] texts)
                return string.Join(";", texts);
            return value == null ? "" : value.ToString();
        }

        /// <summary>
        /// Builds text such as "Name(out String x, Int32 n)". TrimEnd('&amp;') drops the by-ref
        /// marker that reflection puts on ref and out type names, and IsOut is tested first because
        /// out parameters are by-ref too.
        /// </summary>
        private static string Describe(MethodInfo method)
        {
            return method.Name + "(" + string.Join(", ", method.GetParameters().Select(p =>
                (p.IsOut ? "out " : p.ParameterType.IsByRef ? "ref " : "") + p.ParameterType.Name.TrimEnd('&') + " " + p.Name)) + ")";
        }
    }
}
