/*
 * Exception carrying a text message; FSEMessageDecoder catches it to drop fields that a message
 * rejects.
 */
using System;

namespace Messaging {

	public class UnknownFieldException: Exception {
		public UnknownFieldException(string s): base(s) {
		}
	}

}
