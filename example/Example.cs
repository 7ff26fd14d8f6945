// Does the VB6 host's part: creates one SylelinConnection, prints its OnMessage events, connects,
// then calls each public method named on the command line and prints what it returns.
//   Example.exe "<connection string>|default" <user> <Method> [args...] [-- <Method> [args...]]...
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using SQLVb6Connection;

internal static class Example
{
    /// <summary>
    /// Exit code 2 means too few arguments, 1 that at least one call failed and 0 that all
    /// succeeded. Exceptions while connecting are not caught and end the process.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: Example.exe \"<connection string>|default\" <user> <Method> [args...] [-- <Method> [args...]]...");
            return 2;
        }

        var connection = new SylelinConnection();
        connection.OnMessage += message => Console.WriteLine("OnMessage: " + message);
        // With "default" the built-in connection is used, and args[1] is not read by this code.
        if (args[0] == "default")
            connection.ConnectByDef();
        else
            connection.Connect(args[0], args[1]);

        int failures = 0;
        foreach (List<string> call in Calls(args.Skip(2)))
        {
            try
            {
                Print(Invoke(connection, call[0], call.Skip(1).ToArray()));
            }
            catch (Exception e)
            {
                // MethodInfo.Invoke wraps the called method's exceptions in
                // TargetInvocationException; unwrapping prints the method's own message, while
                // lookup and conversion errors come unwrapped.
                Exception error = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Console.WriteLine("ERROR: " + error.Message);
                failures++;
            }
        }
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Splits the arguments at each "--" into one list per call, name first; empty groups are
    /// dropped, so A 1 -- -- B yields [A, 1] and [B].
    /// </summary>
    private static IEnumerable<List<string>> Calls(IEnumerable<string> args)
    {
        var call = new List<string>();
        foreach (string arg in args)
        {
            if (arg == "--")
            {
                if (call.Count > 0)
                    yield return call;
                call = new List<string>();
            }
            else
            {
                call.Add(arg);
            }
        }
        if (call.Count > 0)
            yield return call;
    }

    /// <summary>
    /// Takes the first declared public method with that exact name and args.Length parameters, then
    /// converts each string with the invariant culture. DateTime goes through DateTime.Parse and
    /// the rest through Convert.ChangeType, so "3.5" for an int parameter throws FormatException.
    /// </summary>
    private static object Invoke(SylelinConnection connection, string name, string[] args)
    {
        MethodInfo method = typeof(SylelinConnection)
            .GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
            .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
        if (method == null)
            throw new MissingMethodException("SylelinConnection has no public method " + name + " with " + args.Length + " arguments");
        object[] values = method.GetParameters()
            .Select((p, i) => p.ParameterType == typeof(DateTime)
                ? DateTime.Parse(args[i], CultureInfo.InvariantCulture)
                : Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture))
            .ToArray();
        return method.Invoke(method.IsStatic ? null : connection, values);
    }

    private static void Print(object result)
    {
        if (result == null)
            return;
        if (result is DataTable table)
        {
            foreach (DataRow row in table.Rows)
                Console.WriteLine(string.Join("\t", row.ItemArray.Select(Text)));
        }
        else if (result is NameKeyRow key)
        {
            Console.WriteLine(string.Join("\t", key.description, key.tablename, key.colname, key.colindex));
        }
        else if (result is byte[] bytes)
        {
            // Lowercase hex without separators, so the bytes 0x0A and 0xFF print as 0aff.
            Console.WriteLine(BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant());
        }
        else if (result is IEnumerable items && !(result is string))
        {
            foreach (object item in items)
                Print(item);
        }
        else
        {
            Console.WriteLine(Text(result));
        }
    }

    private static string Text(object value)
    {
        // The invariant culture prints 1.5 with a dot whatever the locale, and a DBNull cell
        // prints as an empty string.
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
