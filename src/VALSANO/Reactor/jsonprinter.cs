/*
 * Writes a ksJSON tree back out as JSON text. Print walks the tree recursively into a single
 * StringBuilder and picks a writer from each node's Type. Objects and arrays recurse with depth +
 * 1, which only affects indentation when pretty is set. A set of the containers currently being
 * printed is passed down the recursion to catch a node that appears inside itself. Floats are
 * written so that JSONParser reads them back as floats.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace VALSANO.Reactor
{
    internal class JSONPrinter
    {
        /// <summary>
        /// Singleton
        /// </summary>
        public static JSONPrinter Instance { get { return m_instance; } }
        private static JSONPrinter m_instance = new JSONPrinter();

        /// <summary>
        /// Constructor
        /// </summary>
        private JSONPrinter()
        {

        }

        public string Print(ksJSON json, bool pretty, bool allowNaN)
        {
            StringBuilder builder = new StringBuilder();
            // parents holds only the containers on the current path: each one is added before its
            // members are printed and removed afterwards. So a node shared by two siblings is
            // printed twice, and only a node that turns up again under itself is reported.
            HashSet<ksJSON> parents = new HashSet<ksJSON>();
            Print(json, builder, parents, 0, pretty, allowNaN);
            return builder.ToString();
        }

        private void Print(ksJSON json, StringBuilder builder, HashSet<ksJSON> parents, int depth, bool pretty, bool allowNaN)
        {
            // A null member is written as the null literal, as is any Type not handled below.
            if (json == null)
            {
                builder.Append(ksJSON.Literals.NULL);
                return;
            }

            switch (json.Type)
            {
                case ksJSON.Types.STRING:
                    PrintString((string)json, builder);
                    break;
                case ksJSON.Types.FLOAT:
                    PrintFloat((float)json, builder, allowNaN);
                    break;
                case ksJSON.Types.INT:
                    builder.Append(json.Long);
                    break;
                case ksJSON.Types.BOOL:
                    builder.Append(json.Bool ? ksJSON.Literals.TRUE : ksJSON.Literals.FALSE);
                    break;
                case ksJSON.Types.OBJECT:
                    PrintObject(json, builder, parents, depth, pretty, allowNaN);
                    break;
                case ksJSON.Types.ARRAY:
                    PrintArray(json, builder, parents, depth, pretty, allowNaN);
                    break;
                default:
                    builder.Append(ksJSON.Literals.NULL);
                    break;
            }
        }

        private void PrintObject(ksJSON json, StringBuilder builder, HashSet<ksJSON> parents, int depth, bool pretty, bool allowNaN)
        {
            // A node already on the path gets a placeholder string in its place and is not added
            // again; the ancestor that first added it removes it later.
            if (CheckCircularReference(json, builder, parents))
            {
                return;
            }

            builder.Append("{");
            // An empty object skips the line breaks and prints {} even when pretty is set.
            if (json.Count > 0)
            {
                // Always print at least one entry
                bool first = true;
                foreach (KeyValuePair<string, ksJSON> pair in json.Fields)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        builder.Append(",");
                    }

                    // Each entry starts on a new line indented depth + 1 tabs, and the closing
                    // brace uses depth - 1, which gives depth tabs. Example: pretty {"a":1} at
                    // depth 0 prints "{", a newline, one tab, "a": 1, a newline, then "}".
                    PrintLine(builder, depth, pretty);
                    PrintString(pair.Key, builder);
                    builder.Append(":");
                    if (pretty)
                    {
                        builder.Append(" ");
                    }

                    Print(pair.Value, builder, parents, depth + 1, pretty, allowNaN);
                }
                PrintLine(builder, depth - 1, pretty);
            }
            builder.Append("}");

            parents.Remove(json);
        }

        private void PrintArray(ksJSON json, StringBuilder builder, HashSet<ksJSON> parents, int depth, bool pretty, bool allowNaN)
        {
            if (CheckCircularReference(json, builder, parents))
            {
                return;
            }

            builder.Append("[");
            if (json.Count > 0)
            {
                for (int i = 0; i < json.Count; i++)
                {
                    if (i != 0)
                    {
                        builder.Append(",");
                    }

                    PrintLine(builder, depth, pretty);

                    Print(json.Array[i], builder, parents, depth + 1, pretty, allowNaN);
                }
                PrintLine(builder, depth - 1, pretty);
            }
            builder.Append("]");

            parents.Remove(json);
        }

        private void PrintFloat(float value, StringBuilder builder, bool allowNaN)
        {
            // NaN and the infinities have no JSON number form. With allowNaN they are written as
            // the literals the parser also accepts; otherwise they become null.
            if (float.IsNaN(value))
            {
                builder.Append(allowNaN ? ksJSON.Literals.NAN : ksJSON.Literals.NULL);
                return;
            }

            if (float.IsPositiveInfinity(value))
            {
                builder.Append(allowNaN ? ksJSON.Literals.INFINITY : ksJSON.Literals.NULL);
                return;
            }

            if (float.IsNegativeInfinity(value))
            {
                builder.Append(allowNaN ? ksJSON.Literals.NEG_INFINITY : ksJSON.Literals.NULL);
                return;
            }

            // The invariant culture writes '.' as the decimal separator on every machine; the
            // precision is ToString's default.
            string stringValue = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Without a '.' or an 'E', the parser would read the text back as an integer. For
            // example, 3f prints "3", which becomes "3.0" so the value stays a float; a value such
            // as 1E+20 already has an exponent and is left as it is.
            if (!stringValue.Contains(".") && !stringValue.Contains("E"))
            {
                stringValue += ".0";
            }
            builder.Append(stringValue);
        }

        private void PrintString(string str, StringBuilder builder)
        {
            builder.Append('"');
            int start = 0;
            // start marks the first character not yet written. A run of plain characters is
            // flushed only just before an escape sequence, and once more at the end.
            for (int i = 0; i < str.Length; i++)
            {
                string escapedString = "";
                switch (str[i])
                {
                    case '"':
                        escapedString = "\\\"";
                        break;
                    case '\\':
                        escapedString = "\\\\";
                        break;
                    case '\n':
                        escapedString = "\\n";
                        break;
                    case '\t':
                        escapedString = "\\t";
                        break;
                    case '\r':
                        escapedString = "\\r";
                        break;
                    case '\b':
                        escapedString = "\\b";
                        break;
                    case '\f':
                        escapedString = "\\f";
                        break;

                    default:
                        int charCode = (int)str[i];
                        if (charCode < 32)
                        {
                            escapedString = "\\u" + charCode.ToString("X4");
                        }
                        break;
                }

                if (escapedString != "")
                {
                    builder.Append(str, start, i - start);
                    builder.Append(escapedString);
                    start = i + 1;
                }
            }
            builder.Append(str, start, str.Length - start);
            builder.Append('"');
        }

        private void PrintLine(StringBuilder builder, int depth, bool pretty)
        {
            if (pretty)
            {
                builder.Append("\n");
                // That is depth + 1 tabs, so top-level entries get one tab and a closing bracket
                // written with depth - 1 at the top level gets none.
                for (int i = 0; i < depth + 1; i++)
                {
                    builder.Append("\t");
                }
            }
        }

        private bool CheckCircularReference(ksJSON json, StringBuilder builder, HashSet<ksJSON> parents)
        {
            if (!parents.Add(json))
            {
                builder.Append("\"Error: circular reference\"");
                ksLog.Warning(this, "Detected circular reference while printing JSON");
                return true;
            }
            return false;
        }
    }
}
