/*
 * Lists the kinds of value that a message field can hold.
 */
namespace Messaging {
	public enum SchemaFieldType {
		Boolean,
		ByteStream,
		Guid,
		Sooid,
		Integer,
		Integer64,
		Message,
		Object,
		Real,
		String
	}
}
