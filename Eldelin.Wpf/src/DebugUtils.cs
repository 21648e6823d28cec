/*
 * Writes the given string to standard output as one line.
 */
using System;
namespace Eldelin {
    public class DebugUtils {
        public void print(string s) {
            Console.WriteLine ("{0}",s);
        }
    }
}
