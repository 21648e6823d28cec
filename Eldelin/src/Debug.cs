/*
 * Provides process-wide logging and device configuration that the rest of the program reads
 * through static members of Debug, with several DebugWriter implementations that decide where log
 * lines go. An Init overload is meant to run first: it sets the default web proxy and bit flags,
 * picks a writer from the logging properties, and builds the single Debug instance, whose
 * constructor also resolves the serial number. After that, every static Write* call forwards to
 * that instance's writer. Model, version, proxy and feature flags are read from EldelinProperty
 * values or from the VERSION and SYSVERSION files, and most are cached in static fields after the
 * first read.
 */
using System;
using System.Reflection;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Text;
using System.Resources;

using C5;
using Eldelin.IPNP;
using Eldelin.UnhandledExceptions;

namespace Eldelin
{
public class Debug
{
  public const int ValbedorSourceStandbyIndex = 16;
  public static string[] ValbedorSources = new string[12] { "CD", "RD", "LP", "TV", "T1", "T2", "DC", "CB", "DV", "V1", "V2", "LD" };
  /// <summary>
  /// Returns 16 for "SB", the position in ValbedorSources for any other listed name, and -1 when
  /// nothing matches; the match is case-sensitive, so "cd" gives -1.
  /// </summary>
  public static int ValbedorSourceIndex(string sName)
  {
    // The standby index 16 lies past the 12-entry array, so callers must not use it to index
    // ValbedorSources.
    if (sName == "SB") return ValbedorSourceStandbyIndex;
    for (int i = 0; i < ValbedorSources.Length; i++)
      if (ValbedorSources[i] == sName) return i;
    return -1;
  }

  private static Debug _instance = null;
  private string _serial = "";
  private static bool __doesntneedserial = false;
  private static bool __forcerealserial  = false;

    private static EldelinProperty _prop_local = null;
    private static EldelinProperty _prop_model = null;
  private static bool _local = false;
  private static Bits _bits = new Bits();
  private static string _model = null;
  private static bool _islogtoconsole = false;

  #region Singleton ----------------------------------------------------------------------------------------
  /// <summary>
  /// Creates a console-logging instance on first use if no Init overload has run yet, so early
  /// Write* calls still produce output.
  /// </summary>
  public static Debug Instance
  {
    get
    {
      if (_instance == null)
      {
        System.Console.WriteLine("!!! LOGGING TO CONSOLE !!!");
        _instance = new Debug(GetConsoleDebugWriter("<unknown>"));
      }
      return _instance;
    }
  }

  /// <summary>
  /// Whether the "consolecolors" property exists picks the writer: ColorConsoleDebugWriter with
  /// escape-code colors, or a plain timestamped StreamDebugWriter on standard output.
  /// </summary>
  public static DebugWriter GetConsoleDebugWriter(string source)
  {
    if ((new EldelinProperty("", "consolecolors")).Exists)
      return new ColorConsoleDebugWriter(source);
    else
      return new StreamDebugWriter(System.Console.Out);
  }

  /// <summary>
  /// Wires the writer and messaging logs first, then resolves _serial; DoesntNeedSerialNumber and
  /// ForceRealSerialNumber must be set before this runs, because they are read only here.
  /// </summary>
  private Debug(DebugWriter dw)
  {
    _dw = dw;
    Messaging.MessagingDebug.DebugWriter = new _MessagingDebugWriter();

    EldelinProperty serialProp = new EldelinProperty("", "serialnumber");

    if (Debug.__forcerealserial)
    {
      // With a forced real serial, the MAC address string becomes the serial and the process exits
      // if it cannot be read.
      _serial = _GetMacAddress();
      if (_serial == null)
      {
        System.Console.WriteLine("could not determine MAC address");
        System.Environment.Exit(1);
        return;
      }
    }
    else if (serialProp.Exists)
    {
      _serial = serialProp.String.ToUpper();
      // An empty stored serial ends the process unless DoesntNeedSerialNumber was set; the
      // unhandled-exception handler is installed only on this stored-serial branch.
      if (_serial == "" && __doesntneedserial == false)
      {
        _serial = "";
        System.Console.WriteLine("invalid serial number");
        System.Environment.Exit(1);
      }
      UnhandledExceptionManager.AddHandler();
    }
    else if (__doesntneedserial == false)
    {
        // With no serial property and a serial required, this only prints a warning, so _serial
        // stays "" and IsDevSerialNumber reports true.
        System.Console.WriteLine("could not find serial number");
    }
  }
  
  private static bool? _isdev = null; 

  /// <summary>
  /// Computed once: true unless a VERSION or SYSVERSION file sits beside the executing assembly.
  /// </summary>
  public static bool IsDev
  {
    get
    {
      if (_isdev == null)
      {
        _isdev = true;
        string dir = AssemblyDirectory;
        if (File.Exists(Path.Combine(dir, "VERSION")) ||
            File.Exists(Path.Combine(dir, "SYSVERSION")))
          _isdev = false;
      }
      
      return (bool)_isdev;
    }
  }

  public static string AssemblyDirectory
  {
    get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
  }

    /// <summary>
    /// Both checks depend only on length: a 12-character serial counts as real and any other
    /// length, including "", counts as dev.
    /// </summary>
    public static bool IsDevSerialNumber
    { get { return Instance._serial.Length != 12; } }

    public static bool IsRealSerialNumber
    { get { return Instance._serial.Length == 12;  } }

    public static string SerialNumber
  { get { return Instance._serial; } }

  /// <summary>
  /// Builds a new Serial object on each read from the current serial string, and touches Instance,
  /// so it can create the console fallback instance.
  /// </summary>
  public static Serial Serial
  { get { return new Serial(Utils.SerialToGuid(Debug.SerialNumber)); } }

  public static bool DoesntNeedSerialNumber
  { set { __doesntneedserial = value; } }

  public static bool ForceRealSerialNumber
  { set { __forcerealserial = value; } }

  /// <summary>
  /// InitCommon runs before the instance is built, so the proxy and global bits are in place first;
  /// a true "logtoconsole" property replaces dw unless forcedw is set.
  /// </summary>
  public static void Init(DebugWriter dw, bool forcedw)
  {
    EldelinProperty IsLogToConsole = new EldelinProperty("", "logtoconsole");

    Debug.InitCommon();

    // This overload never sets _islogtoconsole, so IsLogToConsole stays false here even when the
    // console writer is chosen; only Init(string) sets the flag.
    if (!forcedw && IsLogToConsole.Exists && IsLogToConsole.Bool)
      _instance = new Debug(GetConsoleDebugWriter("<unknown>"));
    else
     _instance = new Debug(dw);
  }

  public static void Init(DebugWriter dw)
  {
    Init(dw, false);
  }

  public static bool IsLogToConsole
  {
    get { return _islogtoconsole; }
  }

  /// <summary>
  /// Picks the writer in priority order: console when "logtoconsole" is true, then a rolling file
  /// when "logtodisk" is true, otherwise IshiLog; any failure while building it prints the reason
  /// and exits with code 1.
  /// </summary>
  public static void Init(string source)
  {
    EldelinProperty logToDisk = new EldelinProperty("", "logtodisk");
    EldelinProperty logToDiskTempDir = new EldelinProperty("", "logtodisktempdir");
    EldelinProperty logToConsole = new EldelinProperty("", "logtoconsole");

    Debug.InitCommon();
    try
    {
      bool b_ltd   = logToDisk.Exists && logToDisk.Bool;
      // The "logtodisktempdir" property only needs to exist to switch the log file into the system
      // temp folder instead of the startup directory.
      string s_ltd = logToDiskTempDir.Exists ? Path.GetTempPath() : _GetApplicationStartupPath();

      if (logToConsole.Exists && logToConsole.Bool)
      {
        _islogtoconsole = true;
        _instance = new Debug(GetConsoleDebugWriter(source));
      }
      else if (b_ltd)
        _instance = new Debug(new FileDebugWriter(source, s_ltd));
      else
        _instance = new Debug(new IshiLogDebugWriter(source));
    }
    catch (Exception ex)
    {
      if (logToDisk.Exists && logToDisk.Bool)
        System.Console.WriteLine("could not open log (app may be open already):" + ex.ToString());
      else
        System.Console.WriteLine("could not open logging connection: " + ex.ToString());
      System.Environment.Exit(1);
    }
    // Per-source bits are applied after the global ones from InitCommon, so values for this source
    // go on top of them.
    _bits.ApplyBitString((new EldelinProperty(source, "bits")).String);
    // Building this line reads Serial, Model, SystemVersion and Version, so it also fills their
    // caches.
    WriteInfo("Starting " + source + 
              ": serial=" + Serial.ToString() + 
              " model=" + Model + 
              " sysversion=" + SystemVersion.ToString() + 
              " version=" + Version.ToString() + 
              " islogtoconsole=" + IsLogToConsole.ToString() + 
              " isrealserial=" + IsRealSerialNumber.ToString() + 
              (_bits.ToString() != "" ? " bits=" + _bits.ToString() : ""));
  }

  private static void InitCommon()
  {
    // The proxy may be null when no "proxy" property exists, and that null becomes the default for
    // every WebRequest.
    WebRequest.DefaultWebProxy = Debug.WebProxy;

    _bits.ApplyBitString((new EldelinProperty("", "bits")).String);
  }
  #endregion

  #region Model ----------------------------------------------------------------------------------------
  private static EldelinProperty _prop_proxy;

  /// <summary>
  /// A value set here overrides the property; otherwise the first read stores the trimmed "model"
  /// property, or "DevelopmentBox" when it is absent, and keeps it for later reads.
  /// </summary>
  public static string Model
  {
    set
    {
      _model = value;
    }
    get
    {
      if (_model == null)
      {
        if (_prop_model == null)
          _prop_model = new EldelinProperty("", "model");

        if (_prop_model.Exists)
          _model = _prop_model.String.Trim();
        else
          _model = "DevelopmentBox";
      }
      return _model;
    }
  }

    private static bool? _IsTouchPC = null;

  /// <summary>
  /// Compares case-insensitively and caches the answer, so changing Model afterwards does not
  /// change this result.
  /// </summary>
  public static bool IsTouchPC
  {
    get
    {
      if (_IsTouchPC == null)
        _IsTouchPC = (String.Compare(Model, "TouchPC", true) == 0);

      return (bool)_IsTouchPC;
    }
  }

  public static bool UseLocalProxyForTidal
  {
    get
    {
      // Unlike IsTouchPC, this is an exact, case-sensitive comparison made again on every call,
      // and a "Server" property named disablelocalproxyfortidal turns the proxy off.
      if (Debug.Model == "TouchPC") return false;

      EldelinProperty disableproxy = new EldelinProperty("Server", "disablelocalproxyfortidal");
      return (!disableproxy.Exists);
    }
  }

  public static bool UseLocalProxyForRhapsody
  {
    get
    {
      if (Debug.Model == "TouchPC") return false;

      EldelinProperty disableproxy = new EldelinProperty("Server", "disablelocalproxyforrhapsody");
      return (!disableproxy.Exists);
    }
  }

  private static bool? bAirPlayReceiver = null;
  /// <summary>
  /// Only the property's existence matters, not its value, and the answer is cached after the first
  /// read.
  /// </summary>
  public static bool AirPlayReceiver
  {
    get 
    {
      if(bAirPlayReceiver == null)
        bAirPlayReceiver = (new EldelinProperty("", "airplayreceiver").Exists);

      return (bool)bAirPlayReceiver;
    }
  }

  public static bool MSR
  {
    get { return true; }
  }

  public static bool RhapsodyHD
  {
    get { return true; }
  }

  /// <summary>
  /// Unlike AirPlayReceiver, this and the next two flags re-read the property on every access, so
  /// changes take effect at once.
  /// </summary>
  public static bool TidalHD
  {
    get
    {
      EldelinProperty prop = new EldelinProperty("Server", "tidalhd");
      return prop.Exists;
    }
  }

  public static bool DisableRhapsodyLoader
  {
    get
    {
      EldelinProperty prop = new EldelinProperty("", "disablerhapsodyloader");
      return prop.Exists;
    }
  }

  public static bool TouchPcAdvancedMode
  {
    get
    {
      EldelinProperty prop = new EldelinProperty("", "touchpcadvancedmode");
      return prop.Exists;
    }
  }

  #endregion

  #region Internals ----------------------------------------------------------------------------------------
  /// <summary>
  /// Looks up WinForms' Application.StartupPath only if System.Windows.Forms is already loaded into
  /// the AppDomain; in every other case, including a null result or an exception, it returns ".".
  /// </summary>
  private static string _GetApplicationStartupPath()
  {
    try
    {
      Assembly[] arAssembly = AppDomain.CurrentDomain.GetAssemblies();
      for (int i = 0; i < arAssembly.Length; i++)
        if (arAssembly[i].GetName().Name == "System.Windows.Forms")
        {
          Type typApplication = arAssembly[i].GetType("System.Windows.Forms.Application");
          if (typApplication != null)
          {
            PropertyInfo piProperty = typApplication.GetProperty("StartupPath");
            if (piProperty != null)
              return piProperty.GetGetMethod().Invoke(null, null) as string ?? ".";
          }
        }
    }
    catch { }
    return ".";
  }

  /// <summary>
  /// Returns true only if a WinForms message box was actually shown; it stops at the first loaded
  /// System.Windows.Forms assembly, and false lets callers fall back to the console.
  /// </summary>
  private static bool _ShowMessageBox(string text, string caption)
  {
    try
    {
      Assembly[] arAssembly = AppDomain.CurrentDomain.GetAssemblies();
      for (int i = 0; i < arAssembly.Length; i++)
        if (arAssembly[i].GetName().Name == "System.Windows.Forms")
        {
          Type typMessageBox = arAssembly[i].GetType("System.Windows.Forms.MessageBox");
          if (typMessageBox != null)
          {
            MethodInfo miMethod = typMessageBox.GetMethod("Show", new Type[] { typeof(string), typeof(string) });
            if (miMethod != null)
            {
              miMethod.Invoke(null, new object[] { text, caption });
              return true;
            }
          }
          return false;
        }
      return false;
    }
    catch { return false; }
  }

  /// <summary>
  /// Returns null on failure after reporting the exception, and the caller decides whether that is
  /// fatal.
  /// </summary>
  private static string _GetMacAddress()
  {
    try
    {
      return MACAddress.GetAsString();
    }
    catch (Exception ex)
    {
      if (!_ShowMessageBox(ex.ToString(), "Could not determine serial number"))
        System.Console.WriteLine("Could not determine serial number:\n{0}", ex.ToString());
    }
    return null;
  }
  #endregion

  #region File Logging ----------------------------------------------------------------------------------------
  /// <summary>
  /// Stores the MAC address as the serial only when no "serialnumber" property exists yet, so an
  /// existing serial is never overwritten.
  /// </summary>
  public static void WriteSerialNumberForPcApps()
  {
    EldelinProperty serialProp = new EldelinProperty("", "serialnumber");

    if (serialProp.Exists == false)
    {
      string sMACByAddr = Debug._GetMacAddress();
      if (sMACByAddr != null)
        Debug.WriteSerialNumber(sMACByAddr);
      else
        System.Console.WriteLine("could not determine MAC address");
    }
  }

  public static void WriteSerialNumber(string serial)
  {
    EldelinProperty serialProp = new EldelinProperty("", "serialnumber");
    serialProp.String = serial;
  }
  #endregion

  #region System Versions ----------------------------------------------------------------------------------------
  private static int _targetsysversion = -1;

  /// <summary>
  /// Returns the larger of the set target and SystemVersion: with a target of 3 and SystemVersion 5
  /// it gives 5, and with no target set (-1) it always gives SystemVersion.
  /// </summary>
  public static int TargetSystemVersion
  {
    get
    {
      return Math.Max(_targetsysversion, SystemVersion);
    }
    set
    {
      _targetsysversion = value;
    }
  }

  private static int _sysversion = -1;

  /// <summary>
  /// -1 means not read yet; the first line of /SYSVERSION is parsed as an integer, and a missing
  /// file or a parse failure caches 0, so the file is not read again unless -1 is set.
  /// </summary>
  public static int SystemVersion
  {
    get
    {
      if (_sysversion == -1)
        try
        {
          string file = "/SYSVERSION";
          if (File.Exists(file))
          {
            using (StreamReader sr = new StreamReader(file))
              _sysversion = Convert.ToInt32(sr.ReadLine());
          }
          else
            _sysversion = 0;
        }
        catch
        {
          _sysversion = 0;
        }
      return _sysversion;
    }
    set
    {
      _sysversion = value;
    }
  }

  private static int _version = -1;

  /// <summary>
  /// Same lazy read as SystemVersion but from /VERSION at the filesystem root, which differs from
  /// the assembly directory that IsDev checks.
  /// </summary>
  public static int Version
  {
    get
    {
      if (_version == -1)
        try
        {
          string file = "/VERSION";
          if (File.Exists(file))
          {
            using (StreamReader sr = new StreamReader(file))
              _version = Convert.ToInt32(sr.ReadLine());
          }
          else
            _version = 0;
        }
        catch
        {
          _version = 0;
        }
      return _version;
    }
    set
    {
      _version = value;
    }
  }

  /// <summary>
  /// For example, Version 7 with SystemVersion 6 gives true; two missing files give 0 &gt; 0, which
  /// is false.
  /// </summary>
  public static bool IsSystemUpdateAvailable()
  {
    return (Version > SystemVersion);
  }
  #endregion
  
  #region Properties ----------------------------------------------------------------------------------------
  /// <summary>
  /// Deletes every product's properties and all global properties except "model" and
  /// "serialnumber", so device identity survives the reset.
  /// </summary>
  public static void CleanProperties()
  {
    string[] prods = EldelinProperty.GetProducts();
    foreach (string p in prods)
      EldelinProperty.DeleteProduct(p);

    string[] globals = EldelinProperty.GetProperties("");
    foreach (string p in globals)
      if (p != "model" && p != "serialnumber")
        EldelinProperty.Get("", p).Delete();
  }
  #endregion

  #region Writer interface ----------------------------------------------------------------------------------------
  public static Bits Bits { get { return _bits; } }

  /// <summary>
  /// Reads whether the "local" property exists once and caches the answer in _local.
  /// </summary>
  public static bool OnlyConnectToLocalDevices {
    get {
        if (_prop_local == null)
        {
            _prop_local = new EldelinProperty("", "local");
            _local = _prop_local.Exists;
        }
        return _local;
    }
  }

  private DebugWriter _dw;

  public static DebugWriter DebugWriter { get { return Instance._dw; } }

  /// <summary>
  /// Writes bytes as lowercase two-digit hex separated by spaces, so {0x0A, 0xFF} becomes "0a ff"
  /// after the trailing space is trimmed.
  /// </summary>
  public static void WriteDebug(byte[] ba)
  {
    StringBuilder sb = new StringBuilder();
    foreach (byte b in ba)
      sb.AppendFormat("{0:x2} ", b);

    Instance._dw.WriteDebug(sb.ToString().Trim());
  }

  public static void WriteDebug(string s) { Instance._dw.WriteDebug(s); }
  public static void WriteTrace(string s) { Instance._dw.WriteTrace(s); }
  public static void WriteInfo(string s) { Instance._dw.WriteInfo(s); }
  public static void WriteWarning(string s) { Instance._dw.WriteWarning(s); }
  public static void WriteError(string s) { Instance._dw.WriteError(s); }
  public static void WriteCritical(string s) { Instance._dw.WriteCritical(s); }

  /// <summary>
  /// Formatting happens only when arguments are passed, so a message with literal braces and no
  /// arguments is logged as-is instead of being rejected by string.Format.
  /// </summary>
  public static void WriteDebug(string s, params object[] objs)
  {
    if (objs.Length > 0)
      s = string.Format(s, objs);

    WriteDebug(s);
  }

  public static void WriteTrace(string s, params object[] objs)
  {
    if (objs.Length > 0)
      s = string.Format(s, objs);

    WriteTrace(s);
  }

  public static void WriteInfo(string s, params object[] objs)
  {
    if (objs.Length > 0)
      s = string.Format(s, objs);

    WriteInfo(s);
  }

  public static void WriteWarning(string s, params object[] objs)
  {
    if (objs.Length > 0)
      s = string.Format(s, objs);

    WriteWarning(s);
  }

  public static void WriteError(string s, params object[] objs)
  {
    if (objs.Length > 0)
      s = string.Format(s, objs);

    WriteError(s);
  }

  public static void WriteCritical(string s, params object[] objs)
  {
    if (objs.Length > 0)
      s = string.Format(s, objs);

    WriteCritical(s);
  }

  private static IWebProxy _proxy = null;
  /// <summary>
  /// Routes Messaging's log output into this logger, and asks it to truncate messages except when
  /// logging goes to the console.
  /// </summary>
  private class _MessagingDebugWriter : Messaging.IMessagingDebugWriter
  {
    public bool ShouldTruncateLog {
        get { return !Debug.IsLogToConsole; }
    }
    public void WriteWarning(string s) { Debug.WriteWarning(s); }
    public void WriteError(string s) { Debug.WriteError(s); }
    public void WriteTrace(string s) { Debug.WriteTrace(s); }
  }

  /// <summary>
  /// Reads the "proxy" property once; when it exists, a WebProxy is built and that address's
  /// service point is allowed 100 connections. Otherwise null is cached, because _prop_proxy is
  /// already non-null.
  /// </summary>
  public static IWebProxy WebProxy
  {
    get
    {
      if (_prop_proxy == null)
      {
        _prop_proxy = new EldelinProperty("", "proxy");
        if (_prop_proxy.Exists)
        {
          _proxy = new WebProxy(_prop_proxy.String);
          ServicePoint sp = ServicePointManager.FindServicePoint(new Uri(_prop_proxy.String));
          sp.ConnectionLimit = 100;
        }
      }
      return _proxy;
    }
  }
  #endregion
}

/// <summary>
/// Writes level-prefixed lines without timestamps, in the same "Level: " format that
/// PassThroughToDebugLog parses back.
/// </summary>
public class PassThroughDebugWriter : DebugWriter
{
  private TextWriter _tw;
  public PassThroughDebugWriter(TextWriter tw) { _tw = tw; }
  public void WriteDebug(string s) { _tw.WriteLine("Debug: " + s); }
  public void WriteTrace(string s) { _tw.WriteLine("Trace: " + s); }
  public void WriteInfo(string s) { _tw.WriteLine("Info: " + s); }
  public void WriteWarning(string s) { _tw.WriteLine("Warn: " + s); }
  public void WriteError(string s) { _tw.WriteLine("Error: " + s); }
  public void WriteCritical(string s) { _tw.WriteLine("Critical: " + s); }
  
  private delegate void _logger(string s);
  
  /// <summary>
  /// Logs through the chosen level and remembers it, so the untagged lines that follow go out at
  /// that same level.
  /// </summary>
  private static void _Do(ref _logger lastlogger, _logger logger, string str)
  {
    logger(str);
    lastlogger = logger;
  }
  
  /// <summary>
  /// Relays each line of another process's output into this log at the level its prefix names, with
  /// the prefix argument in front.
  /// </summary>
  public static void PassThroughToDebugLog(string prefix, Stream stream)
  {
    _logger lastlogger = new _logger(Debug.WriteTrace);
    
    Utils.DumpProcessStream(stream, new Callback<string>((line) =>
    {
      // Trimming comes before prefix matching, so leading spaces do not stop a tag from being
      // recognized, and blank lines are dropped.
      line = line.Trim();
      if (line == "")
        return;
      
      if (line.StartsWith("Trace: "))
        _Do(ref lastlogger, new _logger(Debug.WriteTrace), prefix + " " + line.Substring("Trace: ".Length));
      
      else if (line.StartsWith("Debug: "))
        _Do(ref lastlogger, new _logger(Debug.WriteDebug), prefix + " " + line.Substring("Debug: ".Length));
        
      else if (line.StartsWith("Info: "))
        _Do(ref lastlogger, new _logger(Debug.WriteInfo), prefix + " " + line.Substring("Info: ".Length));
      
      else if (line.StartsWith("Warn: "))
        _Do(ref lastlogger, new _logger(Debug.WriteWarning), prefix + " " + line.Substring("Warn: ".Length));
      
      else if (line.StartsWith("Error: "))
        _Do(ref lastlogger, new _logger(Debug.WriteError), prefix + " " + line.Substring("Error: ".Length));
      
      else if (line.StartsWith("Critical: "))
        _Do(ref lastlogger, new _logger(Debug.WriteCritical), prefix + " " + line.Substring("Critical: ".Length));
      
      else
        lastlogger(prefix + " " + line);
    }));
  }
}

public class ColorConsoleDebugWriter : DebugWriter
{
  string _source;
  /// <summary>
  /// Fixes the source column at 11 characters plus a space: "srv" is padded with spaces, and
  /// "mediaserver1" is cut to "mediaserver".
  /// </summary>
  public ColorConsoleDebugWriter(string source)
  {
    _source = source;
    
    while (_source.Length < 11)
      _source = _source + " ";
    
    if (_source.Length > 11)
      _source = _source.Substring(0, 11);
    
    _source = _source + " ";
  }
    
  public void WriteDebug(string s)    { _Write(ConsoleColor.Green, "Debug: ", s);     }
  public void WriteTrace(string s)    { _Write(ConsoleColor.DarkCyan, "Trace: ", s);  }
  public void WriteInfo(string s)     { _Write(ConsoleColor.White, "Info: ", s);      }
  public void WriteWarning(string s)  { _Write(ConsoleColor.DarkRed, "Warn: ", s);    }
  public void WriteError(string s)    { _Write(ConsoleColor.Red, "Error: ", s);       }
  public void WriteCritical(string s) { _Write(ConsoleColor.Red, "Critical: ", s);   }
    
  private string _FormatTime()
  {
    DateTime n = DateTime.Now;
    return String.Format("{0:00}/{1:00} {2:00}:{3:00}:{4:00} ", n.Month, n.Day, n.Hour, n.Minute, n.Second);
  }

  /// <summary>
  /// Prints the source in bold white, a MM/dd HH:mm:ss timestamp, then the level tag and message in
  /// the level's color, and resets the color after each part; output errors are swallowed.
  /// </summary>
  public void _Write(ConsoleColor color, string prefix, string s)
  {
    try
    {
      System.Console.WriteLine(
        _Color(ConsoleColor.White) +
        _source +
        _ResetColor() + 
        _FormatTime() +
        _Color(color) +
        prefix +
        s +
        _ResetColor()
      );
      System.Console.Out.Flush();
    }
    catch
    {
    }
  }
  
  /// <summary>
  /// Maps the colors used by the Write* methods to ANSI terminal escape sequences; any other color
  /// falls back to the reset sequence.
  /// </summary>
  string _Color(ConsoleColor color)
  {
    switch (color)
    {
      case ConsoleColor.DarkCyan:
        return "\u001b[0;36m";
      case ConsoleColor.Red:
        return "\u001b[0;31;1m";
      case ConsoleColor.DarkRed:
        return "\u001b[0;31m";
      case ConsoleColor.White:
        return "\u001b[0;37;1m";
      case ConsoleColor.Green:
        return "\u001b[0;32m";
    }
    return _ResetColor();
  }
  
  string _ResetColor()
  {
    return "\u001b[0;0m";
  }
}

/// <summary>
/// Timestamps every line and flushes after each write; any exception, including writing before Init
/// or after Close, is swallowed, so the message is lost without an error.
/// </summary>
public class StreamDebugWriter : DebugWriter
{
  private TextWriter sw = null;
  private Stream _stream = null;

  public StreamDebugWriter() { }

  public StreamDebugWriter(Stream outstream)
  {
    Init(outstream);
  }
  
  public StreamDebugWriter(TextWriter otw)
  {
    Init(otw);
  }

  public void Init(TextWriter otw)
  {
    sw = otw;
  }

  /// <summary>
  /// Only this overload records the Stream, so after Init(TextWriter) the Stream property stays
  /// null.
  /// </summary>
  public void Init(Stream outstream)
  {
    _stream = outstream;
    sw = new StreamWriter(outstream);
  }

  /// <summary>
  /// Sets sw to null after closing, so later writes throw inside their try blocks and are silently
  /// dropped.
  /// </summary>
  public void Close()
  {
    if (sw != null)
      sw.Close();

    sw = null;
  }

  ~StreamDebugWriter()
  {
  }

  public Stream Stream { get { return _stream;  } }

  private void WriteTime()
  {
    DateTime n = DateTime.Now;
    sw.Write("{0:00}/{1:00} {2:00}:{3:00}:{4:00} ", n.Month, n.Day, n.Hour, n.Minute, n.Second);
  }

  public void WriteDebug(string s)
  {
    try
    {
      WriteTime(); sw.WriteLine("Debug: " + s);
      sw.Flush();
    }
    catch { }
  }

  public void WriteTrace(string s)
  {
    try
    {
      WriteTime(); sw.WriteLine("Trace: " + s);
      sw.Flush();
    }
    catch { }
  }

  public void WriteInfo(string s)
  {
    try
    {
      WriteTime(); sw.WriteLine("Info: " + s);
      sw.Flush();
    }
    catch { }
  }

  public void WriteWarning(string s)
  {
    try
    {
      WriteTime(); sw.WriteLine("Warn: " + s);
      sw.Flush();
    }
    catch { }
  }

  public void WriteError(string s)
  {
    try
    {
      WriteTime(); sw.WriteLine("Error: " + s);
      sw.Flush();
    }
    catch { }
  }

  public void WriteCritical(string s)
  {
    try
    {
      WriteTime(); sw.WriteLine("Critical: " + s);
      sw.Flush();
    }
    catch { }
  }
}

/// <summary>
/// Discards every message, for use when no log output is wanted.
/// </summary>
public class NullDebugWriter : DebugWriter
{
  public void WriteDebug(string s) { }
  public void WriteTrace(string s) { }
  public void WriteInfo(string s) { }
  public void WriteWarning(string s) { }
  public void WriteError(string s) { }
  public void WriteCritical(string s) { }
}

public class FileDebugWriter : StreamDebugWriter, IFileDebugWriter
{
  private string _path;

  public FileDebugWriter(string source, string directory)
    : this(source, directory, true)
  { }

  /// <summary>
  /// Opens "&lt;source&gt;_log.txt" in append mode; when roll is true and the file is non-empty,
  /// the old logs are first shifted so that up to 20 numbered backups are kept.
  /// </summary>
  public FileDebugWriter(string source, string directory, bool roll)
  {
    _path = Path.Combine(directory, source + "_log.txt");
    if (File.Exists(_path))
    {
      FileInfo fi = new FileInfo(_path);
      if (roll && fi.Length != 0)
      {
        // Works from oldest to newest: with i=20, .20 is deleted and .19 becomes .20, down to i=2,
        // where .01 becomes .02; a missing file or a failed move is ignored.
        for (int i = 20; i >= 2; i--)
        {
          string f0 = _path + "." + i.ToString("00");
          string f1 = _path + "." + (i-1).ToString("00");
          try
          {
            File.Delete(f0);
          }
          catch { }
          try
          {
            Utils.AtomicFileMove(f1, f0);
          }
          catch { }
        }
        try
        {
          File.Delete(_path + ".01");
        }
        catch { }
        try
        {
          // The current log becomes .01, so the file opened next starts empty; if the move fails,
          // new lines are appended to the old file.
          Utils.AtomicFileMove(_path, _path + ".01");
        }
        catch { }
      }
    }
    
    // FileShare.ReadWrite lets other processes read, or even write, the log while this writer
    // holds it open.
    Init(File.Open(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
  }

  public string FileName { get { return _path; } }
}

/// <summary>
/// Passes each message to an IshiLog created for the source, at the level that matches the method.
/// </summary>
public class IshiLogDebugWriter : DebugWriter
{
  private IshiLog _il;

  public IshiLogDebugWriter(string source)
  {
    _il = new IshiLog(source);
  }

  public void WriteDebug(string s) { _il.Write(IshiLogLevel.Debug, s); }
  public void WriteTrace(string s) { _il.Write(IshiLogLevel.Trace, s); }
  public void WriteInfo(string s) { _il.Write(IshiLogLevel.Info, s); }
  public void WriteWarning(string s) { _il.Write(IshiLogLevel.Warning, s); }
  public void WriteError(string s) { _il.Write(IshiLogLevel.Error, s); }
  public void WriteCritical(string s) { _il.Write(IshiLogLevel.Critical, s); }
}

}
