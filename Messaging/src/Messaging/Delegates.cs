/*
 * Delegate types for write failures and for generic one-argument callbacks.
 */
using System;

namespace Messaging {
	public delegate void MessageWriteFailure(Exception e);

	public delegate void GenericCallback<T>(T m);
}
