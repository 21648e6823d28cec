using System.Collections.Generic;

namespace Messaging {
	public static class MessageHelper {
		/// <summary>
		/// Type names whose traffic is not traced (frequent polls and the like).
		/// </summary>
		public static readonly HashSet<string> MutedTypes = new HashSet<string>();

		public static bool IsMuted(IMessage m) {
			lock(MutedTypes) {
				return m.MessageTypeName != null && MutedTypes.Contains(m.MessageTypeName);
			}
		}
	}
}
