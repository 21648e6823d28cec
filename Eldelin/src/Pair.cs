/*
 * Holds two typed values as an immutable, serializable struct. They are set once in the
 * constructor and read through First and Second.
 */
using System;

namespace Eldelin {
	[Serializable]
	public struct Pair<TFirst, TSecond> {
	 private TFirst _first;
	 private TSecond _second;

	 public Pair(TFirst first, TSecond second) {
		_first = first;
		_second = second;
	 }

	 // These properties expose the private fields
	 public TFirst First { get { return _first; } }
	 public TSecond Second { get { return _second; } }

	 public override string ToString() {
		// Uses each item's own ToString, so a pair of 1 and "x" gives (1, x).
		return "(" + _first.ToString() + ", " + _second.ToString() + ")";
	 }
  }
}
