using System;
using System.Collections.Generic;
using System.Reflection;

namespace Messaging {
	/// <summary>
	/// Finds message classes by type name: every concrete IMessage class with a public
	/// parameterless constructor in the loaded assemblies, under its class name and its full name.
	/// </summary>
	public static class MessageTypeManager {
		private static Dictionary<string, Type> _types;
		private static int _scanned;
		private static object _lock = new object();

		public static Type GetType(string typeName) {
			if(typeName == null) return null;
			lock(_lock) {
				Type t;
				if(_types != null && _types.TryGetValue(typeName, out t)) return t;
				// Assemblies loaded since the last scan may hold the type.
				Assembly[] all = AppDomain.CurrentDomain.GetAssemblies();
				if(_types != null && all.Length == _scanned) return null;
				_types = new Dictionary<string, Type>();
				_scanned = all.Length;
				foreach(Assembly a in all) {
					Type[] types;
					try {
						types = a.GetTypes();
					} catch(ReflectionTypeLoadException e) {
						types = e.Types;
					}
					foreach(Type x in types) {
						if(x == null || !x.IsClass || x.IsAbstract || x.IsGenericTypeDefinition || !typeof(IMessage).IsAssignableFrom(x) || x.GetConstructor(Type.EmptyTypes) == null) continue;
						if(!_types.ContainsKey(x.Name)) _types[x.Name] = x;
						if(!_types.ContainsKey(x.FullName)) _types[x.FullName] = x;
					}
				}
				return _types.TryGetValue(typeName, out t) ? t : null;
			}
		}

		/// <summary>
		/// A new message of the named type, or null when no such type is known.
		/// </summary>
		public static IMessage GetInstance(string typeName) {
			Type t = GetType(typeName);
			if(t == null) return null;
			return (IMessage)Activator.CreateInstance(t);
		}
	}
}
