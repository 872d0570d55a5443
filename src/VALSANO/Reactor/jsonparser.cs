/*
 * Turns JSON text into a ksJSON tree by recursive descent. The public Parse starts a cursor at 0,
 * and every private method takes that same cursor by ref and leaves it just past what it consumed,
 * so each caller carries on where the callee stopped. Parse(str, ref) picks a handler from the
 * first non-whitespace character, and objects and arrays call it again for each member. Any syntax
 * error throws System.Exception with a message that gives the 1-based line of the offending
 * position.
 */
using System.Linq;
using System.Text;
using System.Globalization;
using System;

namespace VALSANO.Reactor
{
    internal class JSONParser
    {
        /// <summary>
        /// Only these four characters count as whitespace; any other space character is read as an
        /// ordinary character.
        /// </summary>
        static private readonly char[] WHITE_SPACE = { ' ', '\n', '\t', '\r' };
        /// <summary>
        /// These characters end a bare value token; a colon or a quote does not, so either one
        /// stays inside the token.
        /// </summary>
        static private readonly char[] DELIMITERS = { ',', '}', ']' };
        /// <summary>
        /// Singleton
        /// </summary>
        public static JSONParser Instance { get { return m_instance; } }
        private static JSONParser m_instance = new JSONParser();

        /// <summary>
        /// Constructor
        /// </summary>
        private JSONParser()
        {

        }

        public ksJSON Parse(string str)
        {
            // If we got a null string just return without much processing
            if (str == null)
            {
                return new ksJSON();
            }

            int i = 0;
            // An empty or whitespace-only string also yields an empty ksJSON, because the inner
            // Parse reaches the end without finding a value.
            ksJSON json = Parse(str, ref i);

            // Only whitespace may follow the root value. For "1 2", the 1 is parsed, the space is
            // skipped, and the '2' that is left throws.
            ConsumeWhiteSpace(str, ref i);

            // If we didn't consume the whole string that is a syntax error.
            if (i < str.Length)
            {
                ThrowUnexpectedSymbol(str, i);
            }

            return json;
        }

        private ksJSON Parse(string str, ref int index)
        {
            ConsumeWhiteSpace(str, ref index);

            // Running out of input here is not an error by itself; inside an object or array, the
            // caller's own end check reports it.
            if (index >= str.Length)
            {
                return new ksJSON();
            }

            // Consider only the value type of the next token and send off to an appropriate function.
            switch (str[index]) {
                case '{':
                    return ParseObject(str, ref index);
                case '[':
                    return ParseArray(str, ref index);
                case '"':
                    // ParseString returns a plain string, which is converted to ksJSON by the
                    // cast.
                    return (ksJSON)ParseString(str, ref index);
                default:
                    // Anything else is a bare token: a number or one of the literals.
                    return ParseValue(str, ref index);
            }
        }

        private ksJSON ParseObject(string str, ref int index)
        {
            index++; // Move past '{'
            ksJSON json = new ksJSON(ksJSON.Types.OBJECT);

            // Keep track of commas whitespace expectations and other syntax violations
            bool mustHaveKey = false;
            // hasToBeFirst stays true until the first member is read, and mustHaveKey is true
            // right after a comma. Together they allow a key only at the start or after a comma, a
            // comma only after a member, and a closing brace anywhere except right after a comma.
            bool hasToBeFirst = true;

            while (true)
            {
                ConsumeWhiteSpace(str, ref index);

                if (index >= str.Length)
                {
                    throw new System.Exception("Unfinished object. Expected '}'.");
                }

                switch (str[index])
                {
                    case '"':
                        // Example: in {"a":1 "b":2} the second key arrives with both flags false,
                        // so it throws.
                        if (mustHaveKey == false && hasToBeFirst == false)
                        {
                            ThrowUnexpectedSymbol(str, index);
                        }

                        string key = ParseString(str, ref index);
                        // Consume skips whitespace before the colon. Running off the end is
                        // reported as "Unexpected end" with the expected ':'.
                        if (!Consume(':', str, ref index))
                        {
                            ThrowUnexpectedSymbol(str, index, ":");
                        }
                        // Parse skips any whitespace after the colon before it reads the value.
                        json[key] = Parse(str, ref index);

                        mustHaveKey = false;
                        hasToBeFirst = false;
                        break;
                    case ',':
                        if (mustHaveKey || hasToBeFirst)
                        {
                            ThrowUnexpectedSymbol(str, index);
                        }

                        index++;
                        mustHaveKey = true;
                        break;
                    case '}':
                        // So {} and {"a":1} close normally, while {"a":1,} throws at the brace.
                        if (mustHaveKey)
                        {
                            ThrowUnexpectedSymbol(str, index);
                        }

                        index++;
                        return json;
                    default:
                        ThrowUnexpectedSymbol(str, index);
                        break;
                }
            }
        }

        private ksJSON ParseArray(string str, ref int index)
        {
            index++; // Move past '['
            ksJSON json = new ksJSON(ksJSON.Types.ARRAY);

            // Keep track of comma, whitespace expectations, and other syntax violations
            bool mustHaveElement = false;
            // This is the same state machine as ParseObject, except that any character other than
            // a comma or ']' starts an element.
            bool hasToBeFirst = true;

            while (true)
            {
                ConsumeWhiteSpace(str, ref index);

                if (index >= str.Length)
                {
                    throw new Exception("Unfinished array. Expected ']'.");
                }

                switch (str[index])
                {
                    case ',':
                        if (mustHaveElement || hasToBeFirst)
                        {
                            ThrowUnexpectedSymbol(str, index);
                        }

                        index++;
                        mustHaveElement = true;
                        break;
                    case ']':
                        if (mustHaveElement)
                        {
                            ThrowUnexpectedSymbol(str, index);
                        }

                        index++;
                        return json;
                    default:
                        // Example: [1 2] reads 1, then meets '2' with both flags false and throws;
                        // [1,2] passes because the comma set mustHaveElement.
                        if (mustHaveElement == false && hasToBeFirst == false)
                        {
                            ThrowUnexpectedSymbol(str, index);
                        }

                        json.Add(Parse(str, ref index));
                        mustHaveElement = false;
                        hasToBeFirst = false;
                        break;
                }
            }
        }

        private ksJSON ParseValue(string str, ref int index)
        {
            // The token's start is kept so that the error reports the line where the token begins.
            int startIndex = index;
            // Example: for the top-level text "," the token is empty. It matches no literal and
            // fails the long parse, so it is reported as "Invalid token ()".
            string token = GetToken(str, ref index);

            // Parse the token
            switch (token)
            {
                case ksJSON.Literals.INFINITY:
                    return float.PositiveInfinity;
                case ksJSON.Literals.NEG_INFINITY:
                    return float.NegativeInfinity;
                case ksJSON.Literals.NAN:
                    return float.NaN;
                case ksJSON.Literals.TRUE:
                    return true;
                case ksJSON.Literals.FALSE:
                    return false;
                case ksJSON.Literals.NULL:
                    return new ksJSON();
            }

            // A token with a decimal point or an exponent is read as a float, and anything else as
            // a 64-bit integer. So "1e5" becomes a float and "-3" becomes a long.
            if (token.Contains(".") || token.Contains("E") || token.Contains("e"))
            {
                float floatvalue;
                // The invariant culture reads '.' as the decimal point on every machine. If parsing
                // fails, the token falls through to the exception below.
                if (float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out floatvalue))
                {
                    return (ksJSON)floatvalue;
                }
            }
            else
            {
                long longvalue;
                // A value outside the long range, such as 99999999999999999999, fails here and is
                // reported as an invalid token.
                if (long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out longvalue))
                {
                    return (ksJSON)longvalue;
                }
            }
            throw new System.Exception("Invalid token (" + token + ") on line " + GetLineNumber(str, startIndex) + ".");
        }

        private string ParseString(string str, ref int index)
        {
            index++; // Skip '"'
            // start marks where the current run of plain characters begins. Each run is appended
            // in one piece when a backslash or the closing quote is reached, not one character at
            // a time.
            int start = index;
            bool escaped = false;
            StringBuilder result = new StringBuilder();

            while (index < str.Length)
            {
                if (escaped)
                {
                    escaped = false;
                    // The escape letter is consumed here, so the next plain run starts after it.
                    start = index + 1;
                    switch (str[index])
                    {
                        case 'n':
                            result.Append('\n');
                            break;
                        case 'r':
                            result.Append('\r');
                            break;
                        case 't':
                            result.Append('\t');
                            break;
                        case 'f':
                            result.Append('\f');
                            break;
                        case 'b':
                            result.Append('\b');
                            break;
                        case '\\':
                            result.Append('\\');
                            break;
                        case '/':
                            result.Append('/');
                            break;
                        case '"':
                            result.Append('"');
                            break;
                        case 'U':
                        case 'u':
                            int charCode;
                            // index + 4 < str.Length ensures the four hex digits exist at index+1
                            // through index+4. Example: with the 'u' at k and the digits at
                            // k+1..k+4, index and start both move 4 ahead, and the loop's
                            // increment then puts index at k+5, the first character after the
                            // digits.
                            if (index + 4 < str.Length && int.TryParse(str.Substring(index + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out charCode))
                            {
                                result.Append((char)charCode);
                                index += 4;
                                start += 4;
                            }
                            else
                            {
                                throw new System.Exception("Invalid escape character on line " + GetLineNumber(str, index) + ". Expected 4-digit hexidecimal number after \\" + str[index] + ".");
                            }
                            break;
                        default:
                            // Only the escapes listed above are accepted; any other character
                            // after a backslash throws.
                            throw new System.Exception("Invalid escape character (\\" + str[index] + ") on line " + GetLineNumber(str, index) + ".");
                    }
                }
                else
                {
                    switch (str[index])
                    {
                        case '"':
                            result.Append(str.Substring(start, index - start));
                            index++; // step past '"'
                            return result.ToString();
                        case '\\':
                            // The backslash itself is not copied; the next pass handles the
                            // escaped character.
                            escaped = true;
                            result.Append(str.Substring(start, index - start));
                            break;
                    }
                }
                index++;
            }
            // This is also reached when the text ends right after a backslash.
            throw new System.Exception("Unfinished string. Expected '\"'.");
        }

        /// <summary>
        /// Returns the characters from index up to the first whitespace or delimiter and leaves
        /// index on that stop character, or returns the rest of the string if there is no stop. The
        /// result is empty when index already sits on a stop character.
        /// </summary>
        private string GetToken(string str, ref int index)
        {
            int start = index;
            while (index < str.Length)
            {
                if (IsWhiteSpace(str[index]) || IsDelimiter(str[index]))
                {
                    return str.Substring(start, index - start);
                }
                index++;
            }
            return str.Substring(start);
        }

        /// <summary>
        /// Skips whitespace and steps past character if it comes next, returning true. Otherwise it
        /// returns false, with index on the first other character or at the end.
        /// </summary>
        private bool Consume(char character, string str, ref int index)
        {
            while (index < str.Length)
            {
                if (str[index] == character)
                {
                    index++;
                    return true;
                }
                else if (!IsWhiteSpace(str[index]))
                {
                    return false;
                }
                index++;
            }
            return false;
        }

        private void ConsumeWhiteSpace(string str, ref int index)
        {
            while (index < str.Length)
            {
                if (!IsWhiteSpace(str[index]))
                {
                    return;
                }
                index++;
            }
        }

        private bool IsWhiteSpace(char character)
        {
            return WHITE_SPACE.Contains(character);
        }

        private bool IsDelimiter(char character)
        {
            return DELIMITERS.Contains(character);
        }

        private void ThrowUnexpectedSymbol(string str, int index, string expected = null)
        {
            // A position at or past the end becomes "Unexpected end" instead of an out-of-range
            // index.
            string message = (index < str.Length ? "Unexpected symbol '" + str[index] + "'" : "Unexpected end") + " on line " + GetLineNumber(str, index) + ".";
            if (expected != null)
            {
                message += " Expected '" + expected + "'.";
            }
            throw new System.Exception(message);
        }

        private int GetLineNumber(string str, int index)
        {
            index = System.Math.Min(index, str.Length);

            int count = 1;
            for (int i = 0; i < index; i++)
            {
                if (str[i] == '\n')
                {
                    count++;
                }
            }
            return count;
        }
    }
}
