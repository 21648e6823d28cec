/*
 * Holds a message whose fields are not fixed in advance. SetField and MakeObjectField append typed
 * values under a field name, and Serialize hands each stored value to an IMessageWriter using the
 * write call that matches its recorded type. A name maps to a list, so setting the same name twice
 * keeps both values, and both are written in the order they were added. Clone gives the copy its
 * own lists, so fields added afterwards stay separate.
 */
using System;
using System.Collections.Generic;

namespace Messaging {
	public class DynamicMessage: IMessage, ICloneable {

		public DynamicMessage() {
		}

		private string _mtn;
		public string MessageTypeName {
			get {
				return _mtn;
			}
			set {
				_mtn = value;
			}
		}

		/// <summary>
		/// Tagged value: Type says which one member carries the data, and the remaining members
		/// keep their default values.
		/// </summary>
		private struct _Variant {
			public SchemaFieldType Type;
			public bool BooleanValue;
			public int IntegerValue;
			public double RealValue;
			public string StringValue;
			public Int64 Integer64Value;
			public byte[] BytesValue;
			public IMessage ObjectValue;
			public Guid GuidValue;
			public Sooid SooidValue;
		}

		/// <summary>
		/// Key order across different names follows Dictionary enumeration, which .NET does not
		/// define, so fields set under different names may be written in a different order than
		/// they were set.
		/// </summary>
		private Dictionary<string, IList<_Variant>> _data = new Dictionary<string, IList<_Variant>>();

		/// <summary>
		/// Always true, and Validate likewise performs no checks.
		/// </summary>
		public bool IsValid {
			get { return true; }
		}

		public void Validate(string prefix) {
		}
		
		public void Serialize(IMessageWriter writer) {
			foreach(KeyValuePair<string, IList<_Variant>> de in _data) {
				string propname = de.Key;
				foreach(_Variant v in de.Value) {
					// Message values go through WriteMessage, which records their type name.
					// Object values, created by MakeObjectField, go through WriteObject, which
					// does not. A Type not listed here is skipped without output.
					switch(v.Type) {
					case SchemaFieldType.Boolean:
						writer.WriteField(propname, v.BooleanValue);
						break;
					case SchemaFieldType.ByteStream:
						writer.WriteField(propname, v.BytesValue);
						break;
					case SchemaFieldType.Guid:
						writer.WriteField(propname, v.GuidValue);
						break;
					case SchemaFieldType.Sooid:
						writer.WriteField(propname, v.SooidValue);
						break;
					case SchemaFieldType.Integer:
						writer.WriteField(propname, v.IntegerValue);
						break;
					case SchemaFieldType.Integer64:
						writer.WriteField(propname, v.Integer64Value);
						break;
					case SchemaFieldType.Message:
						writer.WriteMessage(propname, v.ObjectValue);
						break;
					case SchemaFieldType.Object:
						writer.WriteObject(propname, v.ObjectValue);
						break;
					case SchemaFieldType.Real:
						writer.WriteField(propname, v.RealValue);
						break;
					case SchemaFieldType.String:
						writer.WriteField(propname, v.StringValue);
						break;
						default:
						break;
					}
				}
			}
		}

		/// <summary>
		/// Chooses the variant from the runtime type of value. A null value, or a type not tested
		/// here such as float, stores nothing, but the name is still created with an empty list,
		/// which later serializes as nothing.
		/// </summary>
		public void SetField(string name, object value) {
			IList<_Variant> l;
			if(!_data.TryGetValue(name, out l)) {
				l = _data[name] = new List<_Variant>();
			}
			if(value is bool) {
				l.Add(new _Variant {Type = SchemaFieldType.Boolean, BooleanValue = (bool)value});
			} else if(value is int) {
				l.Add(new _Variant {Type = SchemaFieldType.Integer, IntegerValue = (int)value});
			} else if(value is Int64) {
				l.Add(new _Variant {Type = SchemaFieldType.Integer64, Integer64Value = (Int64)value});
			} else if(value is double) {
				l.Add(new _Variant {Type = SchemaFieldType.Real, RealValue = (double)value});
			} else if(value is string) {
				l.Add(new _Variant {Type = SchemaFieldType.String, StringValue = value as string});
			} else if(value is byte[]) {
				l.Add(new _Variant {Type = SchemaFieldType.ByteStream, BytesValue = value as byte[]});
			} else if(value is Guid) {
				l.Add(new _Variant {Type = SchemaFieldType.Guid, GuidValue = (Guid)value});
			} else if(value is Sooid) {
				l.Add(new _Variant {Type = SchemaFieldType.Sooid, SooidValue = (Sooid)value});
			} else if(value is IMessage) {
				// The IMessage test comes last, so a DynamicMessage passed in is stored as Message
				// and later written in the name:TypeName form.
				l.Add(new _Variant {Type = SchemaFieldType.Message, ObjectValue = value as IMessage});
			}
		}

		//we always make new messages....
		public IMessage MakeObjectField(string name) {
			IList<_Variant> l;
			if(!_data.TryGetValue(name, out l)) {
				l = _data[name] = new List<_Variant>();
			}
			// The child is stored by reference before it is returned. Fields the caller sets on it
			// afterwards therefore appear when this message is serialized; FSEMessageDecoder
			// relies on this to fill nested lists.
			IMessage ret = new DynamicMessage();
			l.Add(new _Variant {Type = SchemaFieldType.Object, ObjectValue = ret});
			return ret;
		}

		public object Clone() {
			DynamicMessage ret = new DynamicMessage {
				MessageTypeName = MessageTypeName
			};
			foreach(KeyValuePair<string, IList<_Variant>> kv in _data) {
				// Copying into a new list means Add on the clone leaves the original unchanged.
				// The _Variant structs copy by value, but their byte arrays and ObjectValue
				// children remain the same instances in both messages.
				List<_Variant> l = new List<_Variant>();
				foreach(_Variant v in kv.Value) {
					l.Add(v);
				}
				ret._data[kv.Key] = l;
			}
			return ret;
		}
	}
}
