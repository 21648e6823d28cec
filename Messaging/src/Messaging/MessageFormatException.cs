/*
 * Declares an exception with no message text and no members of its own.
 */
using System;

namespace Messaging {

	public class MessageFormatException: Exception {
		public MessageFormatException() {
		}
	}

}
