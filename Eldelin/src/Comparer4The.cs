/*
 * Orders strings ordinally and case-insensitively while skipping a leading "the " on either side,
 * so "The Cat" and "cat" compare equal. The static instance and both interface implementations all
 * route to the static two-argument Compare.
 */
using System;
using System.Collections.Generic;

namespace Eldelin {
    public class Comparer4The : IComparer<string>, System.Collections.IComparer {
        public static Comparer4The Instance = new Comparer4The();
        public static int Compare(string x, string y) {
            int m=0, n=0;
            // Only "the" followed by a space, in any case, counts as the prefix: "Theory" and a
            // bare "the" keep offset 0.
            if (String.Compare("the ", 0, x, 0, 4, StringComparison.OrdinalIgnoreCase) == 0) {
                m = 4;
            }
            if (String.Compare("the ", 0, y, 0, 4, StringComparison.OrdinalIgnoreCase) == 0) {
                n = 4;
            }
            // Compares at most 1000 characters after the prefixes; characters beyond that are
            // ignored. For "The Cat" against "cat", m is 4 and n is 0, so "Cat" is compared with
            // "cat" and the result is 0.
            return String.Compare(x, m, y, n, 1000, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Works like the two-argument form, but the caller sets how many characters after the
        /// prefixes are compared.
        /// </summary>
        public static int Compare(string x, string y, int len) {
            int m = 0, n = 0;
            if (String.Compare("the ", 0, x, 0, 4, StringComparison.OrdinalIgnoreCase) == 0) {
                m = 4;
            }
            if (String.Compare("the ", 0, y, 0, 4, StringComparison.OrdinalIgnoreCase) == 0) {
                n = 4;
            }
            return String.Compare(x, m, y, n, len, StringComparison.OrdinalIgnoreCase);
        }

        #region IComparer<string> Members
        int IComparer<string>.Compare(string x, string y) {
            return Compare(x, y);
        }
        #endregion

        #region IComparer Members
        int System.Collections.IComparer.Compare(object x, object y) {
            // A non-string argument makes the cast throw InvalidCastException.
            return Compare((string)x, (string)y);
        }
        #endregion
    }
}
