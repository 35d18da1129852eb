// Stand-in for the outside namespace ManagedInternal.
using System;
using System.Collections.Generic;
using System.Globalization;
using OSGeo.FDO.Expression;

namespace ManagedInternal
{
    public static class DwgEnablerHelper
    {
        public static class DwgEnabler
        {
            // The provider of the connections the enabler makes. Reading drawings needs the CAD
            // system, so here a drawing file is a SQLite file with a table per layer, served by
            // the SQLite store under this provider name.
            internal const string ProviderName = "Autodesk.DesignService";

            // The handles given out and not yet taken over by a connection.
            private static readonly HashSet<long> Handles = new HashSet<long>();

            private static long lastHandle;

            // Gives the handle of a new drawing connection, for IConnectionImp(IntPtr, bool).
            public static long CreateFdoConnection()
            {
                lock (Handles)
                {
                    long handle = ++lastHandle;
                    Handles.Add(handle);
                    return handle;
                }
            }

            // Checks a handle for a connection wrapping it and gives its provider; a connection
            // that owns the handle (autoDelete) releases it.
            internal static string TakeHandle(IntPtr handle, bool autoDelete)
            {
                lock (Handles)
                {
                    if (!Handles.Contains(handle.ToInt64()))
                    {
                        throw new ArgumentException("Not a drawing connection handle.", "handle");
                    }
                    if (autoDelete)
                    {
                        Handles.Remove(handle.ToInt64());
                    }
                    return ProviderName;
                }
            }
        }
    }

    public static class UserDefinedFunctionsHelper
    {
        public static class UserFunctions
        {
            private static bool registered;

            // Registers ToDouble and RangeTable with the expression registry, once per process: a
            // second registration is an error.
            public static void RegisterFunctions()
            {
                if (registered)
                {
                    throw new InvalidOperationException("The user-defined functions ToDouble and RangeTable are already registered.");
                }

                ExpressionEngine.RegisterFunction("ToDouble", args => ToDouble(args[0]));
                ExpressionEngine.RegisterFunction("RangeTable", RangeTable);
                registered = true;
            }

            // ToDouble(value): the number as a double; text that is no number, and NULL, give NULL.
            private static object ToDouble(object value)
            {
                if (value == null || value is byte[] || value is DateTime)
                {
                    return null;
                }

                if (value is string)
                {
                    double parsed;
                    return double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? (object)parsed : null;
                }

                if (value is bool)
                {
                    return (bool)value ? 1.0 : 0.0;
                }

                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }

            // RangeTable(value, source1, target1, source2, target2, ..., default): the target of the
            // first source equal to the value, else the default. Numbers (and numeric text against a
            // number) compare by value, text against text as written.
            private static object RangeTable(object[] args)
            {
                if (args.Length < 2 || args.Length % 2 != 0)
                {
                    throw new ArgumentException("RangeTable takes a value, pairs of source and target values and a default value.");
                }

                for (int i = 1; i < args.Length - 1; i += 2)
                {
                    if (AreEqual(args[0], args[i]))
                    {
                        return args[i + 1];
                    }
                }

                return args[args.Length - 1];
            }

            private static bool AreEqual(object value, object source)
            {
                if (value == null || source == null)
                {
                    return value == null && source == null;
                }

                if (value is string && source is string)
                {
                    return string.Equals((string)value, (string)source, StringComparison.Ordinal);
                }

                object left = ToDouble(value);
                object right = ToDouble(source);
                return left != null && right != null ? (double)left == (double)right : value.Equals(source);
            }
        }
    }
}
