/*
 * Tests whether one string contains another, letting accented, ligature and a few other non-ASCII
 * characters in the outer text stand for plain lowercase ASCII letters in the search text. For
 * example, "Straße" contains "strasse" and "Encyclopædia" contains "encyclopaedia". The search
 * text must already be lowercase: Contains lowercases it, while the MustBeLowercase entry point
 * does not. The outer text is lowercased only for ASCII, through a table filled once by the static
 * constructor. Each non-ASCII outer character is checked against literals and code-point ranges
 * chosen by the search letter it faces. Every start position is tried in turn, so the cost grows
 * with the product of the two lengths.
 */
using System;
using C5;

namespace Eldelin {
    public static class UnicodeSubstringHelper {
        /// <summary>
        /// Passes the search text through unchanged; any uppercase ASCII letter in it can never
        /// match.
        /// </summary>
        public static bool ContainsInnerStringMustBeLowercase(string outerstring, string innerstring) {
            return _Contains(outerstring, innerstring);
        }

        /// <summary>
        /// ToLower follows the current culture. A null search text throws here.
        /// </summary>
        public static bool Contains(string outerstring, string innerstring) {
            return ContainsInnerStringMustBeLowercase(outerstring, innerstring.ToLower());
        }

        /// <summary>
        /// Returns true at the first start position where every search character is matched in
        /// order. A search character outside ASCII never matches, because ASCII outer characters
        /// are compared exactly and non-ASCII ones reach the switch's default.
        /// </summary>
        public static bool _Contains(string outerstring, string innerstring) {
            // An empty search text matches any outer text, including an empty one.
            if (innerstring.Length == 0) {
                return true;
            }
            for(int i=0; i<outerstring.Length; ++i) {
                bool ok=true;
                // The extra search letters ligatures took, less the combining marks skipped; the
                // outer character is at j+i-extra.
                int extra=0;

                for(int j=0;j<innerstring.Length;++j) {
                    // Running out of outer text before the search text is used up fails this start
                    // position.
                    if (j+i-extra>=outerstring.Length) {
                        ok=false;
                        break;
                    }

                    char canonin = innerstring[j];
                    // The lookahead is '\0' at the last search character. A ligature cannot match
                    // there: searching "a" against "æ" fails.
                    char next = (j == innerstring.Length - 1) ? '\0' : innerstring[j + 1];
                    
                    // Only ASCII characters are lowercased, so each case list below must name both
                    // the uppercase and lowercase forms of its accented letters.
                    char outc = _char_ToLower(outerstring[j+i-extra]);
                    // ASCII outer characters must equal the search character exactly after
                    // lowercasing, so "A" matches "a" but nothing else does.
                    if (outc < 128) {
                        if (outc == canonin) {
                            continue;
                        }
                        ok = false;
                        break;
                    }

                    // Combining marks (768 to 879) are skipped: the outer position moves on and
                    // the same search letter is tried against the next outer character.
                    if (outc >= 768 && outc < 880) {
                        //xcombining char, skip
                        --j;
                        --extra;
                        continue;
                    }

                    // Search letters with no variants here (f, p, q, v, x, digits and so on)
                    // match no non-ASCII outer character.
                    switch(canonin) {
                        case 'a':
                            switch(outc) {
                                case 'Æ':
                                case 'æ':
                                case 'Ǽ':
                                case 'ǽ':
                                    // A ligature matches only when the search text has "ae" at
                                    // this point; ++j skips the "e" and ++extra keeps the outer
                                    // position, so the following search letter lines up with the
                                    // next outer character.
                                    if (next == 'e') {
                                        ++j;
                                        ++extra;
                                    } else {
                                        ok = false;
                                    }
                                    break;
                                default:
                                    // Any code point inside these ranges counts as an "a"; any
                                    // other code point fails this start position.
                                    if (outc >= 192 && outc <= 197 || outc >= 224 && outc <= 229 || 
                                        outc >= 256 && outc <= 261 || outc >= 461 && outc <= 462 ||
                                        outc >= 478 && outc <= 481 || outc >= 506 && outc <= 507 || 
                                        outc >= 512 && outc <= 515) {
                                        // good
                                    } else {
                                        ok = false;
                                    }
                                    break;
                            }
                            break;

                        // "ß" is accepted for "b" as well as for "s".
                        case 'b':
                            if (outc == 'ß') {
                                //good
                            } else {
                                ok = false;
                            }
                            break;

                        // Besides the two literals, a range of code points is accepted for "c".
                        case 'c':
                            switch(outc) {
                                case 'Ç':
                                case 'ç':
                                    //good
                                    break;
                                default:
                                    if (outc >= 262 && outc <= 269) {
                                        //good
                                    } else {
                                        ok = false;
                                    }
                                    break;
                            }
                            break;

                        case 'd':
                            if (outc >= 270 && outc <= 273) {
                                //good
                            } else {
                                ok = false;
                            }
                            break;

                        case 'e':
                            if (outc >= 200 && outc <= 203 || outc >= 232 && outc <= 235 ||
                                outc >= 274 && outc <= 283 || outc >= 516 && outc <= 519 ||
                                outc >= 552 && outc <= 553) {
                                //good
                            } else {
                                ok = false;
                            }
                            break;

                        case 'f':
                            ok = false;
                            break;

                        case 'g':
                            if (outc>=284 && outc <=291) {
                                //good
                            } else {
                                ok = false;
                            }
                            break;

                        case 'h':
                            if (outc>=292 && outc<=295) {
                                //good
                            } else {
                                ok = false;
                            }
                            break;

                        // "Ĳ" and "ĳ" work like the "æ" ligature: they match only when the search
                        // text has "ij" at this point, and they take up both letters.
                        case 'i':
                            if (outc == 'Ĳ' || outc == 'ĳ') {
                                if (next == 'j') {
                                    ++j;
                                    ++extra;
                                } else {
                                    ok=false;
                                }
                            } else {
                                if (outc >= 204 && outc <= 207 || outc >= 236 && outc <= 239 ||
                                outc >= 296 && outc <= 305 || outc >= 463 && outc <= 464 ||
                                outc >= 520 && outc <= 523) {
                                    //good
                                } else {
                                    ok = false;
                                }
                            }
                            break;

                        // Only the two literal forms are accepted for "j".
                        case 'j':
                            if (outc == 'Ĵ' || outc == 'ĵ') {
                                //good
                            } else {
                                ok = false;
                            }
                            break;

                        case 'k':
                            if (outc >= 310 && outc <= 312) {
                                //good
                            } else {
                                ok = false;
                            }
                            break;

                        case 'l':
                            if (outc >= 313 && outc <= 322) {
                                //good
                            } else {
                                ok = false;
                            }
                            break;

                        case 'm':
                            // Only µ matches "m", and it needs "mu" in the search text.
                            if (outc == 'µ') {
                                if (next == 'u') {
                                    ++j;
                                    ++extra;
                                } else {
                                    ok = false;
                                }
                            } else {
                                ok = false;
                            }
                            break;

                        case 'n':
                            switch(outc) {
                                case 'Ñ':
                                case 'ñ':
                                    //good
                                    break;
                                default:
                                    if (outc >= 323 && outc <= 331) {
                                        //there
                                    } else {
                                        ok = false;
                                    }
                                break;
                            }
                            break;

                        // "Œ" and "œ" need "oe" in the search text and take up both letters.
                        // Otherwise the "o" ranges and single code points apply.
                        case 'o':
                            if (outc == 'Œ' || outc == 'œ') {
                                if (next == 'e') {
                                    j++;
                                    ++extra;
                                } else {
                                    ok = false;
                                }
                            } else {
                                if (outc >= 210 && outc <= 214 || outc >= 242 && outc <= 246 ||
                                    outc == 186 || outc == 176 || outc == 216 || outc == 248 ||
                                    outc == 186 || outc == 176 || outc >= 332 && outc <= 337 ||
                                    outc >= 465 && outc <= 466 || outc >= 490 && outc <= 491 ||
                                    outc >= 524 && outc <= 527 ||outc >= 554 && outc <= 561) {
                                    //good
                                } else {
                                    ok = false;
                                }
                            }
                            break;

                        case 'p':
                            ok = false;
                            break;

                        case 'q':
                            ok = false;
                            break;

                        case 'r':
                            if (outc >= 340 && outc <= 345) {
                                //good!
                            } else {
                                ok = false;
                            }
                            break;
                        
                        // A "ß" facing "ss" takes up both search letters, so "Straße" contains
                        // "strasse". A "ß" facing a single "s" still matches, so "Straße" also
                        // contains "strase".
                        case 's':
                            if (outc == 'ß' && next == 's') {
                                ++j;
                                ++extra;
                            } else if (outc >= 346 && outc <= 353 || outc == 'ß') {
                                //good!
                            } else {
                                ok=false;
                            }
                            break;

                        case 't':
                            if (outc >= 354 && outc <= 359) {
                                //good!
                            } else {
                                ok=false;
                            }
                            break;

                        // "µ" also matches a lone "u", without needing an "m" before it.
                        case 'u':
                            if (outc >= 217 && outc <= 220 || outc >= 249 && outc <= 252 ||
                                outc == 'µ' || outc >= 360 && outc <= 371 ||
                                outc >= 467 && outc <= 476 || outc >= 532 && outc <= 535) {
                                // good
                            } else {
                                ok = false;
                            }
                            break;

                        case 'v':
                            ok = false;
                            break;

                        case 'w':
                            if (outc >=372 && outc <=373) {
                                //good
                            } else {
                                ok=false;
                            }
                            break;

                        case 'x':
                            ok = false;
                            break;

                        case 'y':
                            if (outc>=374 && outc<=376) {
                                //good
                            } else {
                                ok=false;
                            }
                            break;

                        case 'z':
                            if (outc>=377 && outc<=383) {
                                //good
                            } else {
                                ok=false;
                            }
                            break;

                        // Besides letters, "¿" matches "?" and "¡" matches "!".
                        case '?':
                            if (outc == '¿') {
                                //good
                            } else {
                                ok = false;
                            }
                            break;

                        case '!':
                            if (outc == '¡') {
                                //good
                            } else {
                                ok = false;
                            }
                            break;

                        // Any other search character, such as a digit, space or non-ASCII letter,
                        // fails against a non-ASCII outer character.
                        default:
                            ok = false;
                            break;
                    }

                    // Stops this start position at the first failure; the outer loop then moves
                    // one character on.
                    if (!ok) break;
                }
                if (ok) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Holds the lowercase form of each of the 128 ASCII characters, filled before any method
        /// of the class runs.
        /// </summary>
        static char[] __lowertable;
        static UnicodeSubstringHelper() {
            __lowertable = new char[128];
            for(int i=0;i<__lowertable.Length;++i) {
                __lowertable[i] = char.ToLower((char)i);
            }
        }

        /// <summary>
        /// Returns non-ASCII characters unchanged.
        /// </summary>
        static private char _char_ToLower(char p) {
            if (p<128) {
                return __lowertable[p];
            }
            return p;
        }
    }
}
