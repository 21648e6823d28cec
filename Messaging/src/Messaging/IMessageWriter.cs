/*
 * Sink that IMessage.Serialize writes fields into, one overload per field type; JsonMessageWriter
 * renders it as JSON.
 */
using System;

namespace Messaging {
	public interface IMessageWriter {
		void BeginArray(string name);
		void EndArray(string name);
		void WriteField(string name, int value);
		void WriteField(string name, string value);
		void WriteField(string name, double value);
		void WriteField(string name, byte[] value);
		void WriteField(string name, bool value);
		void WriteField(string name, Sooid value);
		void WriteField(string name, Guid value);
		void WriteField(string name, long value);
		void WriteObject(string name, IMessage value);
		/// <summary>
		/// Unlike WriteObject, JsonMessageWriter also records the value's MessageTypeName here.
		/// </summary>
		void WriteMessage(string name, IMessage value);
	}
}
