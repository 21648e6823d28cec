/*
 * Routes warnings, errors and trace lines to a replaceable IMessagingDebugWriter. Until
 * DebugWriter is assigned, _DefaultDebugWriter discards everything and reports no truncation.
 * After null is assigned, every call here throws NullReferenceException.
 */
namespace Messaging {
	public static class MessagingDebug {
		public static IMessagingDebugWriter DebugWriter {
			set {
				_w = value;
			}
		}

		public static void WriteWarning(string s) {
			_w.WriteWarning(s);
		}

		public static void WriteError(string s) {
			_w.WriteError(s);
		}

		public static void WriteTrace(string s) {
			_w.WriteTrace(s);
		}

		private class _DefaultDebugWriter: IMessagingDebugWriter {
			public bool ShouldTruncateLog {
				get { return false; }
			}

			public void WriteWarning(string s) {
			}
			public void WriteError(string s) {
			}
			public void WriteTrace(string s) {
			}
		}

		private static IMessagingDebugWriter _w = new _DefaultDebugWriter();
		
		public static bool ShouldTruncateLog {
			get { return _w.ShouldTruncateLog; }
		}
	}
}
