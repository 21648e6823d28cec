/*
 * Returns the first Sooid, in sequence order, whose Type byte equals the given type, or null if
 * none does.
 */
using System;
using System.Collections.Generic;

namespace Eldelin {
public static class SooidUtil {
	public static Sooid? TryFind(IEnumerable<Sooid> sooids, SooidType type) {
		foreach (Sooid sooid in sooids) {
			if (sooid.Type == (byte) type) {
				return sooid;
			}
		}
		return null;
	}
}
}
