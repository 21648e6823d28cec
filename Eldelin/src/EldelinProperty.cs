/*
 * Reads and writes string settings addressed by product and key. They are kept either in the
 * Windows registry or in a directory tree with a folder per product and one file per key. The
 * static constructor picks the backend once: HKEY_CURRENT_USER or HKEY_LOCAL_MACHINE for the
 * registry, or a file-store root when the registry names one or the platform is not Windows NT.
 * Instances read through GetString and write through SetString, and Double, Int and Bool convert
 * to and from that string.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using System.Security;

namespace Eldelin {

/// <summary>
/// A value is addressed by product and key. It is looked up first on the command line, then in the
/// file store if one is configured or there is no Windows registry, else in the registry under
/// SOFTWARE\Eldelin\&lt;product&gt;.
/// </summary>
public sealed class EldelinProperty {
	public string Product { get; private set; }
	public string Key { get; private set; }

	/// <summary>
	/// Null until the CommandLine setter runs; until then lookups throw inside their try blocks and
	/// fall through to the store.
	/// </summary>
	private static CommandLine commandline;

	/// <summary>
	/// Set only by a successful SetString; once set, String returns it ahead of both the command
	/// line and the store.
	/// </summary>
	private string _value;

	public static string[] CommandLine {
		set {
			commandline = new CommandLine(value);
		}
	}

	/// <summary>
	/// Set when HKEY_LOCAL_MACHINE proves unusable, or when the current user's SOFTWARE\Eldelin has
	/// a serialnumber or a TouchPC Model; every registry helper then uses HKEY_CURRENT_USER.
	/// </summary>
	private static bool UseHKeyCurrentUser = false;

	private static string usefilesystem = null;
	/// <summary>
	/// A non-null value selects the file store. The setter appends a missing trailing separator, so
	/// "/data/eldelin" becomes "/data/eldelin/" and UseFileSystem + product forms a path.
	/// </summary>
	private static string UseFileSystem {
	    get {
		return usefilesystem;
	    }

	    set {
		if (null == value) {
		    usefilesystem = value;
		    return ;
		}
		if (Path.DirectorySeparatorChar != value[value.Length - 1]) {
		    usefilesystem = value + Path.DirectorySeparatorChar;
		    return ;
		}
		usefilesystem = value;
	    }
	}

	/// <summary>
	/// Runs once before first use, and the order of its steps matters. The HKCU check comes first,
	/// then a test create under HKLM that switches to HKCU on any failure, and only then is
	/// usefilesystem read from whichever hive was chosen.
	/// </summary>
	static EldelinProperty() {
		try {
		    using (var eldelin = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Eldelin")) {
				if ((null != eldelin && null != eldelin.GetValue("serialnumber")) ||
				    (null != eldelin && null != eldelin.GetValue("Model") && 0 == String.Compare(eldelin.GetValue("Model").ToString(), "TouchPC", true)))
				{
					UseHKeyCurrentUser = true;
				}
		    }
		}
		catch {}
		try {
		    using (var eldelin = CreateSubKey("SOFTWARE\\Eldelin\\")) {}
		}
		catch {
			UseHKeyCurrentUser = true;
		}
		try {
		   using (var eldelin = OpenSubKey("SOFTWARE\\Eldelin")) {
			// eldelin is null when the key cannot be opened; the resulting exception is swallowed
			// and the file store stays unset.
			var wherestheprops = eldelin.GetValue("usefilesystem");
			if (null != wherestheprops) {
			    UseFileSystem = wherestheprops.ToString();
			}
		    }
		}
		catch {}
		// Without a Windows registry the file store in the user's local data folder holds them.
		if (null == UseFileSystem && Environment.OSVersion.Platform != PlatformID.Win32NT) {
		    UseFileSystem = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Eldelin");
		}
	}

	private EldelinProperty() {}

	/// <summary>
	/// An empty product is allowed and addresses keys directly under the root; a null product, or a
	/// null or empty key, throws ArgumentException.
	/// </summary>
	public EldelinProperty(string product, string key) {
		if (null == product || null == key || "" == key) {
		    throw new ArgumentException();
		}
		Product = product;
		Key = key;
	}
	
	public static EldelinProperty Get(string product, string key) {
		return new EldelinProperty(product, key);
	}
	
    /// <summary>
    /// Registry failures are swallowed and give an empty array; in the file store every
    /// subdirectory of the root counts as a product.
    /// </summary>
    public static string[] GetProducts() {
		var products = new List<string>();
		if (null == UseFileSystem) {
		    try {
				using (var eldelin = OpenSubKey("SOFTWARE\\Eldelin", true)) {
				    foreach (var product in eldelin.GetSubKeyNames()) {
					products.Add(product);
				    }
				}
		    }
		    catch {}
		}
		else {
		    var eldelin = UseFileSystem;
		    if (Directory.Exists(eldelin)) {
				foreach (var productpath in Directory.GetDirectories(eldelin)) {
				    products.Add(Path.GetFileName(productpath));
				}
		    }
		}
		return products.ToArray();
    }

    public static string[] GetProperties(string product) {
		List<string> props = new List<string>();
		if (null == UseFileSystem) {
		    try {
				using (var eldelin = OpenSubKey("SOFTWARE\\Eldelin\\" + product, true)) {
				    foreach (var propname in eldelin.GetValueNames()) {
						props.Add(propname);
				    }
				}
		    }
		    catch {}
		}
		else {
		    var eldelinproduct = UseFileSystem + product;
		    if (Directory.Exists(eldelinproduct)) {
				foreach (var filename in Directory.GetFiles(eldelinproduct)) {
				    props.Add(Path.GetFileName(filename));
				}
		    }
		}
		return props.ToArray();
    }

	/// <summary>
	/// Builds a readable dump of one product path. It writes a header, then one "    + name" line
	/// per child key or folder, then one "    name :: value" line per value; file-store values show
	/// only their first line.
	/// </summary>
	public static string ListProduct(string product) {
		StringBuilder ret = new StringBuilder();
		// Both slash styles map to the platform separator and one leading separator is dropped, so
		// "/a/b" and "\a\b" name the same path.
		product = product.Replace("/", "" + Path.DirectorySeparatorChar);
		product = product.Replace("\\", "" + Path.DirectorySeparatorChar);
		if (product[0] == Path.DirectorySeparatorChar) {
			product = product.Substring(1);
		}
		if (null == UseFileSystem) {
			if (product == "\\") {
				product = "";
			}
	        using (var eldelin = OpenSubKey("SOFTWARE\\Eldelin\\" + product)) {
                if (null == eldelin) {
                    return "";
                }

                ret.AppendFormat("Listing {0}\n", eldelin.Name);
                foreach (var svalue in eldelin.GetSubKeyNames()) {
                    ret.AppendFormat("    + {0}\\\n", svalue);
                }
                foreach (var svalue in eldelin.GetValueNames()) {
                    ret.AppendFormat("    {0} :: {1}\n", svalue, eldelin.GetValue(svalue));
                }
           }
		}
		else {
		    var eldelin = UseFileSystem + product;
		    if (!Directory.Exists(eldelin)) {
				return "";
		    }
		    ret.AppendFormat("Listing {0}\n", eldelin.Substring(UseFileSystem.Length));
		    foreach (var subdir in Directory.GetDirectories(eldelin)) {
				var dirname = subdir.Substring(UseFileSystem.Length);
				ret.AppendFormat("    + {0}{1}\n", dirname, Path.DirectorySeparatorChar);
		    }
		    foreach (var file in Directory.GetFiles(eldelin)) {
				using (var sr = new StreamReader(File.OpenRead(file))) {
				    var content = sr.ReadLine();
				    ret.AppendFormat("    {0} :: {1}\n", Path.GetFileName(file), content);
				}
		    }
		}
		return ret.ToString();
	}
	/// <summary>
	/// Removes the whole product tree, including nested keys or folders; errors are swallowed, so
	/// deleting a missing product does nothing.
	/// </summary>
	public static void DeleteProduct(string product) {
		if (null != UseFileSystem) {
		    try {
				Directory.Delete(UseFileSystem + Path.DirectorySeparatorChar + product, true);
		    }
		    catch {}
		    return ;
		}
	    using (var eldelin = OpenSubKey("SOFTWARE\\Eldelin", true)) {
		try {
		    eldelin.DeleteSubKeyTree(product);
		    eldelin.Flush();
		}
		catch {}
	    }
	}

	public string String {
	    get {
		return GetString();
	    }
	    set {
		SetString(value);
	    }
	}

	/// <summary>
	/// Empty or unparseable strings read as 0.0. Parsing and formatting use the current culture.
	/// </summary>
	public double Double {
	    get {
		double ret = 0.0;
		double.TryParse(String, out ret);
		return ret;
	    }
	    set {
		String = value.ToString();
	    }
	}

	/// <summary>
	/// Empty or unparseable strings, including values outside the int range, read as 0.
	/// </summary>
	public int Int {
	    get {
		int ret = 0;
		int.TryParse(String, out ret);
		return ret;
	    }
	    set {
		String = value.ToString();
	    }
	}

	/// <summary>
	/// Only "true" in any letter case, or a non-zero integer, reads as true: "TRUE" and "-3" give
	/// true, while "yes" and "" give false.
	/// </summary>
	public bool Bool {
	    get {
		var val = String;
		if ("true" == val.ToLower()) {
		    return true;
		}
		int retint;
		return int.TryParse(val, out retint) && 0 != retint;
	    }
	    set {
		String = value ? "1" : "0";
	    }
	}

	/// <summary>
	/// Uses the same order as GetString but ignores the cached _value. In the file store, an empty
	/// file reads as null and so counts as absent.
	/// </summary>
	public bool Exists {
	    get {
		string val = null;
		try {
		    if (null != commandline) {
			val = commandline[Key];
		    }
		}
		catch {}
		if (null != val) {
		    return true;
		}
		if (null != UseFileSystem) {
		    try {
				val = FileSystem_GetString(Product, Key);
		    }
		    catch {}
		}
		else {
		    try {
				using (var eldelin = OpenSubKey("SOFTWARE\\Eldelin\\" + Product)) {
				    if (null == eldelin) {
						return false;
				    }
				    var ret = eldelin.GetValue(Key);
				    if (null == ret) {
						return false;
				    }
				    val = ret.ToString();
				    eldelin.Flush();
				}
		    }
		    catch {}
		}
		return null != val;
	    }
	}

	/// <summary>
	/// Removes only the stored value; _value is left as it is, so String on this same instance
	/// keeps returning what it last set.
	/// </summary>
	public void Delete() {
		if (null != UseFileSystem) {
		    try {
				File.Delete(UseFileSystem + Path.DirectorySeparatorChar + Product + Path.DirectorySeparatorChar + Key);
		    }
		    catch {}
		    return ;
		}
	    using (var eldelin = OpenSubKey("SOFTWARE\\Eldelin\\" + Product, true)) {
		try {
		    eldelin.DeleteValue(Key);
		    eldelin.Flush();
		}
		catch {}
	    }
	}

	////
	////
	////	PRIVATE METHODS
	////
	////

	private string GetString() {
		// Lookup order is the value cached by SetString, then the command line, then the active
		// store. Every miss or error ends in an empty string, never null.
		if (null != _value) {
		    return _value;
		}
		string val = null;
		try {
		    val = commandline[Key];
		}
		catch {}
		if (null != val) {
		    return val;
		}
		if (null != UseFileSystem) {
		    try {
				val = FileSystem_GetString(Product, Key);
		    }
		    catch {}
		}
		else {
		    try {
				using (var eldelin = OpenSubKey("SOFTWARE\\Eldelin\\" + Product)) {
				    if (null == eldelin) {
						return "";
				    }
				    var ret = eldelin.GetValue(Key);
				    if (null == ret) {
						return "";
				    }
				    val = ret.ToString();
				}
		    }
		    catch {}
		}
		if (null == val) {
		    return "";
		}
		return val;
	}

	/// <summary>
	/// Failures are logged through Debug.WriteError and swallowed. _value changes only after the
	/// write succeeds, so after a failed set, reads still go to the store.
	/// </summary>
	private void SetString(string v) {
	    try {
			if (null != UseFileSystem) {
			    FileSystem_SetString(Product, Key, v);
			}
			else {
			    using (var eldelin = CreateSubKey("SOFTWARE\\Eldelin\\" + Product)) {
				    eldelin.SetValue(Key, v);
				    eldelin.Flush();
			    }
			}
			_value = v;
			return ;
	    }
	    catch (Exception ex) {
		Debug.WriteError("could not write key: " + Key + " = " + v + " -- " + ex.Message);
	    }
	}

	/// <summary>
	/// Reads only the first line, so the newline written by FileSystem_SetString is dropped. A
	/// missing file throws, and callers catch that as absent.
	/// </summary>
	private string FileSystem_GetString(string pkg, string key) {
		string ret;
		using (var fs = File.OpenRead(UseFileSystem + Path.DirectorySeparatorChar + pkg + Path.DirectorySeparatorChar + key)) {
		    using (var sr = new StreamReader(fs)) {
				ret = sr.ReadLine();
		    }
		}
		return ret;
	}

	private void FileSystem_SetString(string pkg, string key, string val) {
		var loc = UseFileSystem + Path.DirectorySeparatorChar + pkg;
		try {
		    Utils.MkDir(loc);
		}
		catch {}
		try {
		    // File.OpenWrite does not truncate, so the old file is deleted first; otherwise bytes
		    // of a longer earlier value would remain after the new line.
		    File.Delete(loc + Path.DirectorySeparatorChar + key);
		}
		catch {}
		using (var sw = new StreamWriter(File.OpenWrite(loc + Path.DirectorySeparatorChar + key))) {
		    sw.WriteLine(val);
		}
	}

	/// <summary>
	/// Uses HKLM unless HKCU was already chosen. A SecurityException from HKLM switches the whole
	/// class to HKCU for the rest of the process and retries there once.
	/// </summary>
	private static RegistryKey CreateSubKey(string key) {
		if (UseHKeyCurrentUser) {
		    return Registry.CurrentUser.CreateSubKey(key);
		}
		try {
		    return Registry.LocalMachine.CreateSubKey(key);
		}
		catch (SecurityException) {
		    UseHKeyCurrentUser = true;
		    return CreateSubKey(key);
		}
	}

	/// <summary>
	/// Same HKLM-then-HKCU fallback as CreateSubKey; a key that does not exist comes back as null,
	/// which callers treat as absent.
	/// </summary>
	private static RegistryKey OpenSubKey(string key, bool write) {
		if (UseHKeyCurrentUser) {
		    return Registry.CurrentUser.OpenSubKey(key, write);
		}
		try {
		    return Registry.LocalMachine.OpenSubKey(key, write);
		}
		catch (SecurityException) {
		    UseHKeyCurrentUser = true;
		    return OpenSubKey(key, write);
		}
	}

	private static RegistryKey OpenSubKey(string key) {
		return OpenSubKey(key, false);
	}
}
}
