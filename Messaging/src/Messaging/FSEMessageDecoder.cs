/*
 * Reads FSE data from an FSE.IReader and builds IMessage objects from it. DecodeCommon scans for
 * the first top-level element list whose name MessageTypeManager can instantiate, then lets
 * DecodeOneMessage fill that list's contents, recursing for nested lists. The reserved entries
 * __nonFinal and __requestId, written by FSEMessageWriter.BeginMessage, set the out values rather
 * than fields. Fields that a message rejects with UnknownFieldException are dropped, and nested
 * lists that cannot be built are read through and discarded, so decoding continues past them.
 */
using System;

namespace Messaging {
	public class FSEMessageDecoder: IMessageDecoder {

		private FSE.IReader _r;

		public FSEMessageDecoder(FSE.IReader reader) {
			_r = reader;
		}

		/// <summary>
		/// Every call site calls _r.Mark() on entering a list before calling this method, and the
		/// loop reads with ReadUntilMarker until it returns false.
		/// </summary>
		private void DecodeOneMessage(IMessage m, out int requestId, out bool isFinal) {
			isFinal = true;
			requestId = 0;
			while(_r.ReadUntilMarker()) {
				switch(_r.DataType) {
				case FSE.DataType.ElementList:{
					// A colon marks the name:TypeName form written by WriteMessage; without one,
					// the list is a plain object field as written by WriteObject. For example,
					// "child:Foo" yields field "child" and type "Foo".
					int colon = _r.Name.IndexOf(':');
					IMessage mx = null;
					if(colon == -1) {
						try {
							// The parent creates the child itself. If it rejects the name, the
							// whole nested list is drained so its entries are not read as fields
							// of m.
							mx = m.MakeObjectField(_r.Name);
						} catch(UnknownFieldException) {
							_r.Mark();
							while(_r.ReadUntilMarker()) {
								;
							}
							continue;
						}
						_r.Mark();
						// The nested list's request id and final flag are discarded; only the
						// outermost list reports them.
						DecodeOneMessage(mx, out int reqId1, out bool isFinal1);
					} else {
						string name = _r.Name.Substring(0, colon);
						// Here the child is created by type name and attached to m only after it
						// has been fully decoded.
						mx = MessageTypeManager.GetInstance(_r.Name.Substring(colon+1));
						if(mx == null) {
							MessagingDebug.WriteError("Couldn't create message of type: "+_r.Name);
							_r.Mark();
							while(_r.ReadUntilMarker()) {
								;
							}
							continue;
						}
						_r.Mark();
						DecodeOneMessage(mx, out int reqId2, out bool isFinal2);
						m.SetField(name, mx);
					}
				}
					break;
				case FSE.DataType.Boolean:{
					// Any __nonFinal entry clears isFinal; the boolean it carries is not read.
					if(_r.Name == "__nonFinal") {
						isFinal = false;
					} else {
						try {
							m.SetField(_r.Name, _r.Boolean);
						} catch(UnknownFieldException) {
						}
					}
				}
					break;
				case FSE.DataType.Double:{
					try {
						m.SetField(_r.Name, _r.Double);
					} catch(UnknownFieldException) {
					}
				}
					break;
				case FSE.DataType.Guid:{
					try {
						m.SetField(_r.Name, _r.Guid);
					} catch(UnknownFieldException) {
					}
				}
					break;
				case FSE.DataType.Int32: {
					// A __requestId entry is returned through requestId instead of being stored as
					// a field.
					if(_r.Name == "__requestId") {
						requestId = _r.Int32;
					} else {
						try {
							m.SetField(_r.Name, _r.Int32);
						} catch(UnknownFieldException) {
						}
					}
				}
					break;
				case FSE.DataType.Int64:{
					try {
						m.SetField(_r.Name, _r.Int64);
					} catch(UnknownFieldException) {
					}
				}
					break;
				case FSE.DataType.String:{
					try {
						m.SetField(_r.Name, _r.String);
					} catch(UnknownFieldException) {
					}
				}
					break;
				case FSE.DataType.ByteStream:{
					try {
						m.SetField(_r.Name, _r.Bytes);
					} catch(UnknownFieldException) {
					}
				}
					break;
					case FSE.DataType.Sooid: {
					try {
						m.SetField(_r.Name, _r.Sooid);
					} catch(UnknownFieldException) {
					}
				}
					break;
				// Data types not listed here are ignored inside a message.
				default:
					break;
				}
			}
		}
		
		/// <summary>
		/// Returns the first top-level message that can be created, or null when the reader runs
		/// out. Unknown or uninstantiable lists are drained with a warning, and the scan continues.
		/// Each call consumes one message, so repeated calls read successive messages.
		/// </summary>
		private IMessage DecodeCommon(out int requestId, out bool isFinal) {
			requestId = 0;
			isFinal = true;
			while(_r.Read()) {
				switch(_r.DataType) {
				case FSE.DataType.ElementList: {
					// Marking before the type checks lets both skip paths drain exactly this list.
					_r.Mark();
					if(MessageTypeManager.GetType(_r.Name) == null) {
						MessagingDebug.WriteWarning(string.Format("Unknown Type while decoding message: {0}", _r.Name));
						while(_r.ReadUntilMarker()) {
							;
						}
						continue;
					}
					IMessage m = MessageTypeManager.GetInstance(_r.Name);
					if(m == null) {
						MessagingDebug.WriteWarning(string.Format("Invalid Type while decoding message: {0}", _r.Name));
						while(_r.ReadUntilMarker()) {
							;
						}
						continue;
					}
					DecodeOneMessage(m, out requestId, out isFinal);
					return m;
				}
				case FSE.DataType.Document:
				default:
					break;
				}
			}
			return null;
		}

		public IMessage DecodeResponse(out int requestId, out bool isFinal) {
			return DecodeCommon(out requestId, out isFinal);
		}

		public IMessage DecodeRequest(out int requestId) {
			// Requests carry no final flag of interest, so isFinal is discarded.
			return DecodeCommon(out requestId, out bool isFinal);
		}

		public IMessage DecodeMessage() {
			return DecodeCommon(out int requestId, out bool isFinal);
		}
	}
}
