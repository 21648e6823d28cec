/*
 * Tokenises protocol replies and splits key:value pairs. SmartSplit breaks a line on spaces, tabs
 * and newlines, treating text inside ", ' or ` quotes as one token with the quotes removed.
 * KeyValueSplit separates the text at the first colon and strips double quotes from the value.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ControlBLE
{
    public class StringParser
    {
        /// <summary>
        /// Worked case: 1 "My Phone" 0 gives ["1", "My Phone", "0"], and an empty line gives an
        /// empty array. wordStart is -1 between tokens; otherwise it marks where the current token
        /// began.
        /// </summary>
        public string[] SmartSplit(string line)
        {
            var words = new List<string>();
            var linepos = 0;
            var inQuotes = false;
            var quoteChar = '"';
            var wordStart = -1;
            while (linepos < line.Length)
            {
                if (!inQuotes)
                {
                    if (wordStart == -1)
                    {
                        if (line[linepos] == ' ' || line[linepos] == '\t' || line[linepos] == '\n')
                        {
                            linepos += 1;
                            continue;
                        }

                        // A quote starts quoting only at the beginning of a token; inside an
                        // unquoted token such as ab"c it is an ordinary character.
                        if (line[linepos] == '"' || line[linepos] == '\'' || line[linepos] == '`')
                        {
                            quoteChar = line[linepos];
                            wordStart = ++linepos;
                            inQuotes = true;
                            continue;
                        }

                        wordStart = linepos++;
                        continue;
                    }

                    if (line[linepos] == ' ' || line[linepos] == '\t' || line[linepos] == '\n')
                    {
                        words.Add(line.Substring(wordStart, linepos - wordStart));
                        wordStart = -1;
                        linepos += 1;
                        continue;
                    }

                    linepos += 1;
                    continue;
                }

                // Inside quotes a backslash skips the next character, so an escaped quote does not
                // close the token. The backslash stays in the output, so "a\"b" yields a\"b, and
                // Math.Min stops the skip at the end of the line.
                if (line[linepos] == '\\')
                {
                    linepos = Math.Min(linepos + 2, line.Length);
                    continue;
                }

                // Only the character that opened the quote can close it, so 'it"s' stays one
                // token, it"s.
                if (line[linepos] == quoteChar)
                {
                    words.Add(line.Substring(wordStart, linepos - wordStart));
                    wordStart = -1;
                    inQuotes = false;
                }

                linepos += 1;
            }

            // Flushes a trailing unquoted token, or the rest of an unterminated quote; for
            // example, "abc yields abc.
            if (wordStart != -1)
                words.Add(line.Substring(wordStart, linepos - wordStart));
            return words.ToArray();
        }

        /// <summary>
        /// Example: name:"Living Room" gives (name, Living Room), and a:b:c gives (a, b:c). Input
        /// with no key before the first colon or nothing after it, such as name or :x, returns a
        /// pair of empty strings.
        /// </summary>
        public KeyValuePair<string, string> KeyValueSplit(string param)
        {
            var keyMatch = Regex.Match(param, "^([^:]+)");
            var valueMatch = Regex.Match(param, ":(.*)");

            var key = keyMatch.Groups[1].Value;
            var value = valueMatch.Groups[1].Value.Replace("\"", "");

            if (String.IsNullOrEmpty(key) || String.IsNullOrEmpty(value))
            {
                return new KeyValuePair<string, string>("", "");
            }

            var pair = new KeyValuePair<string, string>(key, value);

            return pair;
        }
    }
}
