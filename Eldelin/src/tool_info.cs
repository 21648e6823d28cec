/*
 * Gives each external helper program a static class that exposes its path, its directory and a
 * found flag. Most wrap a ToolInfo built from a name and an executable kind (managed, native or
 * shell). GrabUpdateInfo and PromoteStagingInfo instead wrap a ScriptInfo that probes fixed
 * absolute paths. Each wrapper's field is initialized once, before its first member access, and
 * every property forwards to it. The two adapter classes offer Initialize instead of Exe and Dir,
 * filling a ChildProcessStartInfo so callers need not know how the binary is run.
 */
namespace Eldelin {
/// <summary>
/// Managed kind, as are the ct, AudioPlayer and TidalAdapter entries; the later wrappers are native
/// apart from one shell entry.
/// </summary>
public static class NASDiskServerInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	/// <summary>
	/// Constructed once, before the first property read, and shared by all three properties.
	/// </summary>
	static ToolInfo __info = new ToolInfo("NASDiskServer", ToolInfo.ExecutableType.Managed); }

public static class CollectionToolInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("ct", ToolInfo.ExecutableType.Managed); }

public static class AudioPlayerInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("AudioPlayer", ToolInfo.ExecutableType.Managed); }


/// <summary>
/// Native kind; the native wrappers that follow all use this same three-property pattern.
/// </summary>
public static class ProcessReaperInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("processreaper", ToolInfo.ExecutableType.Native); }

public static class StdIOWrapperInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("stdiowrapper", ToolInfo.ExecutableType.Native);   }

public static class FFmpegInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("ffmpeg", ToolInfo.ExecutableType.Native);   }

/// <summary>
/// Kept separate from FFmpegInfo with its own name, so the two binaries are resolved independently.
/// </summary>
public static class FFmpegInfoNew { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("ffmpeg_new", ToolInfo.ExecutableType.Native);   }

public static class MPlayerInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("mplayer", ToolInfo.ExecutableType.Native);  }

/// <summary>
/// Exposes no Exe or Dir, so callers configure a process through Initialize and can check Found
/// first.
/// </summary>
public static class TidalAdapterInfo { 

    static ToolInfo __info = new ToolInfo("TidalAdapter", ToolInfo.ExecutableType.Managed);
    
    public static bool Found { get { return __info.Found; }}
    
    /// <summary>
    /// Sets the file name and arguments and marks the process managed, matching the Managed kind
    /// given to ToolInfo.
    /// </summary>
    public static void Initialize(ChildProcessStartInfo startinfo, string args)
    {     // Managed binary -mono
    startinfo.FileName = __info.Exe;
    startinfo.Arguments = args;
    startinfo.IsManaged = true; 
    }
}

public static class RhapsodyAdapterInfo { 
    /// <summary>
    /// The loader is chosen only with a real serial when the loader is not disabled; a development
    /// serial always gets the managed adapter.
    /// </summary>
    static bool bUseLoader = Debug.IsRealSerialNumber &&!Debug.DisableRhapsodyLoader;
    
    /// <summary>
    /// Static initializers run in textual order, so bUseLoader is already set here; moving this
    /// field above it would read false and always pick the managed adapter.
    /// </summary>
    static ToolInfo __info = 
       bUseLoader ? new ToolInfo("rhapsodyloader", ToolInfo.ExecutableType.Native) 
                  : new ToolInfo("RhapsodyAdapter", ToolInfo.ExecutableType.Managed);
    
    public static bool Found { get { return __info.Found; }}
    
    public static void Initialize(ChildProcessStartInfo startinfo, string args)
    {
    // Only the managed branch sets IsManaged; the native loader runs with whatever IsManaged value
    // the start info already holds.
    if(bUseLoader) {
        startinfo.FileName = __info.Exe; startinfo.Arguments = args; }
    else { // Managed binary - mono
        startinfo.FileName = __info.Exe; startinfo.Arguments = args; startinfo.IsManaged = true; }
    } 
}


public static class StreamToolInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("streamtool", ToolInfo.ExecutableType.Native);   }

public static class MediaToolLightInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("mediatoollight", ToolInfo.ExecutableType.Native);   }
    
public static class MediaToolInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("mediatool", ToolInfo.ExecutableType.Native);   }

public static class FlacInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("flac", ToolInfo.ExecutableType.Native);  }

public static class ImgResizeInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("imgresize", ToolInfo.ExecutableType.Native); }

public static class NotLameInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("notlame", ToolInfo.ExecutableType.Native);   }

public static class MonoInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("mono", ToolInfo.ExecutableType.Native);   }

public static class LameInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("lame", ToolInfo.ExecutableType.Native);  }

public static class AnalyzerInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("analyzer", ToolInfo.ExecutableType.Native);  }

public static class CdParanoiaInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("cdparanoia", ToolInfo.ExecutableType.Native);   }

public static class TagToolInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("tagtool", ToolInfo.ExecutableType.Native);   }

public static class EacRipperInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("eacripper", ToolInfo.ExecutableType.Native);    }

public static class CdRipperFlacInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("cdripper-flac", ToolInfo.ExecutableType.Native); }

public static class SyncCompanionInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	static ToolInfo __info = new ToolInfo("SyncCompanion", ToolInfo.ExecutableType.Native);   }

public static class EldelinGrabUpdateInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	/// <summary>
	/// Has the same name as the GrabUpdateInfo script, but is resolved through ToolInfo as a shell
	/// executable.
	/// </summary>
	static ToolInfo __info = new ToolInfo("eldelin-grabupdate", ToolInfo.ExecutableType.Shell); }

/// <summary>
/// Resolved by ScriptInfo, so the first listed path that exists on disk wins, and Exe or Dir throw
/// when none does.
/// </summary>
public static class GrabUpdateInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	/// <summary>
	/// Order matters: the /opt path is preferred over the second directory, and the /usr/local
	/// script is the last fallback.
	/// </summary>
	static ScriptInfo __info = new ScriptInfo("/opt/eldelin/eldelin-grabupdate", "/eldelin/eldelin/eldelin-grabupdate", "/usr/local/grabupdate.sh"); }

public static class PromoteStagingInfo { 
    public static string Exe { get { return __info.Exe; }} 
    public static string Dir { get { return __info.Dir; }}
    public static bool Found { get { return __info.Found; }}

	/// <summary>
	/// Uses the same three-location probe as GrabUpdateInfo, for the promotestaging script.
	/// </summary>
	static ScriptInfo __info = new ScriptInfo("/opt/eldelin/eldelin-promotestaging", "/eldelin/eldelin/eldelin-promotestaging", "/usr/local/promotestaging.sh"); }

}
