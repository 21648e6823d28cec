/*
 * Builds a fixed tree of named diagnostic nodes for the HttpDiag server, where each node carries a
 * GetData delegate that produces a plain-text report when invoked. GetRootNode builds the tree
 * once and caches it in _root, and Start hands that same tree to a Server. Reports come from
 * running external tools through _RunProcess, from Process and disk queries, from EldelinProperty
 * values, and from version files read by _PrintUpdateDir and _FileContents. Most reports begin
 * with a timestamp and a dashed rule, then fixed-width columns made with PadRight.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Eldelin.HttpDiag {
    public static class DeviceDiagnostics
    {
        /// <summary>
        /// Cached tree, null until the first GetRootNode call; later calls return the same instance
        /// and its same set of children.
        /// </summary>
        private static Node _root = null;

        private const string ls = @"c:\program files\copssh\bin\ls.exe";

        [DllImport("shell32")]
        private static extern bool SHGetDiskFreeSpace(string pszVolume, out ulong pqwFreeCaller, out ulong pqwTot, out ulong pqwFree);

        /// <summary>
        /// Whole mebibytes by integer division, so 3,000,000 bytes gives 2 and prints "2mb", while
        /// anything under 1,048,576 bytes, including negative values above that, gives 0 and prints
        /// "&lt;1mb".
        /// </summary>
        private static string _FormatMemory(Int64 p) {
            const long onemb = 1048576;
            Int64 mb = p / onemb;

            if (mb == 0) {
                return "<1mb";
            }

            return mb.ToString() + "mb";
        }

        public static Node GetRootNode() {

            // The tree is built only on this first pass, so the directory checks for the ls nodes
            // below reflect the disk as it was at that moment.
            if (_root == null) {

                _root = new Node("root");

                _root.AddChild(new Node("netstat") {
                    GetData = () => {
                        return _RunProcess(@"c:\windows\system32\netstat.exe", "-na");
                    }
                });

                _root.AddChild(new Node("ipconfig") {
                    GetData = () => {
                        return _RunProcess(@"c:\windows\system32\ipconfig.exe");
                    }
                });

                _root.AddChild(new Node("date") {
                    GetData = () => {
                        return DateTime.Now.ToString();
                    }
                });

                _root.AddChild(new Node("ps") {
                    GetData = () => {
                        using (var sw = new StringWriter()) {

                            sw.WriteLine( DateTime.Now.ToString() + " Dumping Process information");
                            sw.WriteLine("-----------------------------------------------------------------------------\n");

                            var l = new List<Process>(Process.GetProcesses());

                            // Comparing y to x rather than x to y sorts by working set in
                            // descending order, so the processes using the most physical memory
                            // are listed first.
                            l.Sort(
                                (Process x, Process y) => {
                                    return y.WorkingSet64.CompareTo(x.WorkingSet64);
                                }
                            );

                        
                            // Header spacing matches the PadRight widths below: ten columns for
                            // the id, forty for the name, and ten for each remaining figure.
                            sw.WriteLine("PID       Name                                    Handles   Threads   Virtual   Physical");
                            foreach (var p in l) {

                                sw.WriteLine(
                                    p.Id.ToString().PadRight(10, ' ')
                                    + p.ProcessName.PadRight(40, ' ') 
                                    + p.HandleCount.ToString().PadRight(10, ' ')
                                    + p.Threads.Count.ToString().PadRight(10, ' ')
                                    + _FormatMemory(p.VirtualMemorySize64).ToString().PadRight(10, ' ')
                                    + _FormatMemory(p.WorkingSet64).ToString().PadRight(10, ' ')
                                );
                            }
                            return sw.ToString();
                        }
                    }
                });

                // drive space is read with a single p/invoke to SHGetDiskFreeSpace

                _root.AddChild(new Node("drives") {
                    GetData = () => {

                        using (var sw = new StringWriter()) {

                            sw.WriteLine(DateTime.Now.ToString() + " Dumping Drive information");
                            sw.WriteLine("-----------------------------------------------------------------------------\n");

                            // Drive letters A through Z are probed in turn, and Directory.Exists
                            // filters out letters with no usable drive before any disk query is
                            // made.
                            for (char c = 'A'; c <= 'Z'; c++) {

                                string drive = c.ToString() + ":";
                                if (Directory.Exists( drive ))
                                {
                                    try {

                                        ulong dwRequested, dwAvailToUser, dwTotal;
                                        // The out arguments go by position, so dwRequested
                                        // receives pqwFreeCaller, dwTotal receives pqwTot and
                                        // dwAvailToUser receives pqwFree.
                                        SHGetDiskFreeSpace(drive, out dwRequested, out dwTotal, out dwAvailToUser);
                                        // Divides by 1,000,000 rather than 1,048,576, so
                                        // 250,000,000,000 bytes prints as 250000MB.
                                        sw.WriteLine( drive + " Total: " + (dwTotal / 1000000).ToString() + "MB Free: " + (dwAvailToUser / 1000000).ToString() + "MB");
                                
                                    } catch (Exception e) {

                                        // Each failing drive writes its own error line, and the
                                        // loop goes on to the remaining letters.
                                        sw.WriteLine(drive + " Error getting diskspace: " + e);
                                    }
                                }
                            }

                            return sw.ToString();
                        }
                    }
                });

                _root.AddChild(new Node("registry") {
                    GetData = () => {

                        using (var sw = new StringWriter()) {

                            sw.WriteLine( DateTime.Now.ToString() + " Dumping Eldelin Registry");
                            sw.WriteLine("-----------------------------------------------------------------------------\n");
                            // Prints a blank line before every product except the first, so
                            // products are separated without leading or trailing gaps.
                            bool first = true;
                            foreach ( string product in EldelinProperty.GetProducts() ) {

                                if (first) {
                                    first = false;
                                } else {
                                    sw.WriteLine();
                                }
                                sw.WriteLine("{0}", product);
                            
                                foreach( string name in EldelinProperty.GetProperties( product ) ) {

                                    string value = new EldelinProperty( product, name ).String;

                                    // Line endings are normalised to "\n" first so that "\r\n"
                                    // does not become two breaks. Each "\n" is then followed by 54
                                    // spaces, the 4-space indent plus the 50-wide name column, so
                                    // continuation lines sit under the value column.
                                    if (value.Contains("\n") || value.Contains("\r")) {
                                        value = value.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\n".PadRight(55, ' '));
                                    }

                                    sw.WriteLine("    {0}{1}", name.PadRight( 50, ' '), value);
                                }
                            }

                            return sw.ToString();
                        }
                    }
                });

                if (Directory.Exists(@"e:\share")) {

                    _root.AddChild(new Node("ls_e_share") {
                        GetData = () => {
                            // Uses the ls executable from the ls constant. This node exists only
                            // when e:\share was present when the tree was built.
                            return _RunProcess(ls, @"-l e:\share");
                        }
                    });
                }

                if (Directory.Exists(@"e:\share\updates")) {

                    _root.AddChild(new Node("ls_e_share_updates") {
                        GetData = () => {
                            return _RunProcess(ls, @"-lR e:\share\updates");
                        }
                    });
                }

                if (Directory.Exists(@"c:\eldelin")) {

                    _root.AddChild(new Node("ls_c_eldelin") {
                        GetData = () => {
                            return _RunProcess(ls, @"-lR c:\eldelin");
                        }
                    });
                }

                _root.AddChild(new Node("updates") {
                    GetData = () => {

                        StringBuilder sb = new StringBuilder();

                        string updateDir = @"e:\share\updates";

                        // Unlike the ls nodes, which are decided once when the tree is built, this
                        // node checks for the directory each time it runs, so the node always
                        // exists but may report no directory.
                        if (!Directory.Exists( updateDir)) {
                            sb.AppendLine("no updates directory found");
                            return sb.ToString();
                        }

                        sb.AppendLine(DateTime.Now.ToString() + " Dumping Version Files from " + updateDir);
                        sb.AppendLine("-----------------------------------------------------------------------------\n");

                        // Four fixed subfolders are reported in this order, and any that are
                        // missing produce a marker line instead of an error.
                        _PrintUpdateDir(sb, updateDir + @"\live");
                        _PrintUpdateDir(sb, updateDir + @"\live.old");
                        _PrintUpdateDir(sb, updateDir + @"\staging");
                        _PrintUpdateDir(sb, updateDir + @"\update");

                        return sb.ToString();
                    }
                });
            }

            return _root;
        }

        /// <summary>
        /// Appends the SYSVERSION file from dir itself and the VERSION file from each immediate
        /// subdirectory. Paths are padded to 50 columns and followed by the file's contents or a
        /// missing-file marker, and a blank line ends each block.
        /// </summary>
        private static void _PrintUpdateDir( StringBuilder sb, string dir ) {

            if (Directory.Exists( dir)) {

                string f = Path.Combine(dir, "SYSVERSION");
                if (File.Exists(f)) {
                    sb.AppendLine(f.PadRight(50, ' ') + _FileContents(f));
                } else {
                    sb.AppendLine(f.PadRight(50, ' ') + "<file doesn't exist>");
                }
                // GetDirectories without a search option lists only one level, so deeper folders
                // are not checked.
                foreach (string subdir in Directory.GetDirectories(dir)) {
                    f = Path.Combine(subdir, "VERSION");
                    if (File.Exists(f)) {
                        sb.AppendLine(f.PadRight(50, ' ') + _FileContents(f));
                    } else {
                        sb.AppendLine(f.PadRight(50, ' ') + "<file doesn't exist>");
                    }
                }
            } else {
                sb.AppendLine(dir + " <directory does not exist>");
            }

            sb.AppendLine();
        }

        private static string _FileContents( string file ) {
            
            // ReadWrite and Delete sharing lets the read proceed while another process has the
            // file open for writing or deletion. The bytes are then decoded as UTF-8.
            using (var stream = System.IO.File.Open(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete)) {
                var ms = new MemoryStream();
                Utils.CopyStream(stream, ms);		
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        private static string _RunProcess(string cmd) {
            return _RunProcess( cmd, "" );
        }

        /// <summary>
        /// Returns a transcript made of a start line, an exit-code line, then stderr and stdout
        /// blocks. Any exception is caught and returned as text, so a failing tool shows up in the
        /// report instead of throwing to the caller.
        /// </summary>
        private static string _RunProcess(string cmd, string args) {

            try {
                StringBuilder sb = new StringBuilder();
                using (ChildProcess proc = new ChildProcess()) {

                    proc.StartInfo.FileName = cmd;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.StartInfo.RedirectStandardError = true;
                    proc.StartInfo.Arguments = args;
    
                    sb.Append(DateTime.Now.ToString() + ": Running Process [" + cmd + " " + args + "]\n");
                    proc.Start();

                    var err = new MemoryStream();
                    var output = new MemoryStream();

                    // Stdout is drained completely, then stderr, and only after both does
                    // WaitForExit run and ExitCode get read.
                    Utils.DumpProcessStream(proc.StandardOutput, output);
                    Utils.DumpProcessStream(proc.StandardError, err);

                    proc.WaitForExit();

                    sb.Append(DateTime.Now.ToString() + ": Process Exited with code " + proc.ExitCode);

                    // A block is appended only when its stream position is past zero, so a stream
                    // that received nothing adds no block. Stderr is placed before stdout.
                    if (err.Position > 0) {
                
                        sb.Append("\n--------[ stderr ]-----------------------------------------------------------\n");                                
                        sb.Append(System.Text.Encoding.UTF8.GetString(err.ToArray()));
                        sb.Append("\n-----------------------------------------------------------------------------\n");
                    }

                    if (output.Position > 0) {
                
                        sb.Append("\n--------[ stdout ]-----------------------------------------------------------\n");                                
                        sb.Append(System.Text.Encoding.UTF8.GetString(output.ToArray()));
                        sb.Append("\n-----------------------------------------------------------------------------\n");
                    }
                }
                return sb.ToString();

            } catch (Exception e) {
                return "Error running process [" + cmd + " " + args + "]\n" + e;
            }
        }

        /// <summary>
        /// Failures while building or starting the server are logged through Debug.WriteError and
        /// not rethrown.
        /// </summary>
        public static void Start() {

            try {
                var server = new Server(GetRootNode());
                server.Start();
            } catch (Exception e) {
                Debug.WriteError("Error starting HttpDiag Server: " + e);
            }
        }
    }
}
