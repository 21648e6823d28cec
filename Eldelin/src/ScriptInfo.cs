/*
 * Probes candidate paths in order and keeps the first existing one; Found reports success, while
 * Exe and Dir throw if nothing matched.
 */
using System;
using System.IO;

namespace Eldelin {

internal class ScriptInfo {

    public string Exe { get { _Check(); return _exe; }} string _exe;
    public string Dir { get { _Check(); return _dir; }} string _dir;
    public bool Found { get { return _exe != null && _dir != null; }}

    private void _Check() { 
        if(_exe == null || _dir == null) 
            throw new Exception("External tool binary not found: "+_exename);
    }
    
    string _exename; 
    
    public ScriptInfo(params string[] paths) {
        try {
            foreach(string path in paths) {
                _exename = Path.GetFileName(paths[0]);
                // The first existing path wins and sets both fields together, so Found is true
                // only after a hit.
                if(File.Exists(path)) { _dir = Path.GetDirectoryName(path); _exe = path; break; }
                }
        } catch(Exception ex) { try { Debug.WriteError("While trying to find: "+paths[0]+" (or similar): "+ex); } catch {} }
    }
}
}
