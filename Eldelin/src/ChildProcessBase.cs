 using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Eldelin
{
    /// <summary>
    /// The message names the current state and every state the operation accepts, e.g.
    /// "ChildProcess in state Done. Valid states for this operation: Init Running ".
    /// </summary>
    public class ChildProcessInvalidStateException : InvalidOperationException
    {
        internal ChildProcessInvalidStateException(ChildProcessState[] validstates, ChildProcessState processstate) : base(_BuildMessage(validstates, processstate))
        {
        }

        private static string _BuildMessage(ChildProcessState[] validstates, ChildProcessState processstate)
        {
            StringBuilder msg = new StringBuilder("ChildProcess in state " + processstate.ToString() + ". Valid states for this operation: ");
            foreach (ChildProcessState state in validstates)
            {
                msg.Append(state.ToString() + " ");
            }
            return msg.ToString();
        }
    }

    public static class CommandLineParser
    {
        private enum _State
        {
            WhiteSpace,
            InNonQuote,
            InSingleQuote,
            InDoubleQuote
        };

        /// <summary>
        /// Splits a command line into arguments using single quotes, double quotes and backslash
        /// escapes. For 'b c' "d\"e" the result is ["b c", "d\"e"]. Null or all-whitespace input
        /// gives an empty array, since null + " " is " ".
        /// </summary>
        public static string[] Split(string args)
        {
            int i = 0;
            // The appended space lets a final unquoted argument be closed by the whitespace rule.
            // It also shows up in the FormatException text.
            args += " ";

            var state = _State.WhiteSpace;
            // Set by a backslash so the next character is taken literally. This is how \" inside
            // double quotes, or \ followed by a space outside quotes, is kept instead of ending
            // the argument.
            bool ignorenext = false;
            List<string> result = new List<string>();

            StringBuilder curr = new StringBuilder();

            for (; i < args.Length; i++)
            {
                char ch = args[i];

                switch (state)
                {
                    case _State.WhiteSpace:
                        if (!Char.IsWhiteSpace(ch))
                        {
                            if (ch == '\'')
                            {
                                curr = new StringBuilder();
                                state = _State.InSingleQuote;
                            }
                            else if (ch == '"')
                            {
                                curr = new StringBuilder();
                                state = _State.InDoubleQuote;
                            }
                            else {
                                state = _State.InNonQuote;
                                curr = new StringBuilder();
                                // InNonQuote takes this character too, a backslash as an escape.
                                --i;
                            }
                        }
                        break;

                    case _State.InNonQuote:
                        if (!ignorenext && Char.IsWhiteSpace(ch))
                        {
                            state = _State.WhiteSpace;
                            result.Add(curr.ToString());
                        }
                        else if (!ignorenext && ch == '\\') {
                            ignorenext = true;
                        }
                        else {
                            curr.Append(ch);
                            ignorenext = false;
                        }
                        break;

                    case _State.InSingleQuote:
                        // A closing quote ends the argument at once and returns to WhiteSpace, so
                        // quotes never nest and the other quote character is plain text inside.
                        if (!ignorenext && ch == '\'')
                        {
                            state = _State.WhiteSpace;
                            result.Add(curr.ToString());
                        }
                        else if (!ignorenext && ch == '\\') {
                            ignorenext = true;
                        }
                        else {
                            curr.Append(ch);
                            ignorenext = false;
                        }
                        break;

                    case _State.InDoubleQuote:
                        if (!ignorenext && ch == '"')
                        {
                            state = _State.WhiteSpace;
                            result.Add(curr.ToString());
                        }
                        else if (!ignorenext && ch == '\\') {
                            ignorenext = true;
                        }
                        else {
                            curr.Append(ch);
                            ignorenext = false;
                        }
                        break;

                    default:
                        throw new InvalidOperationException();
                }

            }

            // Ending inside a quote or with an escape still pending means unbalanced input. It is
            // reported as a FormatException rather than returning a partial result.
            if (state != _State.WhiteSpace || ignorenext)
            {
                throw new FormatException("Invalid Argument String [" + args + "] (state=" + state.ToString() + ")");
            }

            return result.ToArray();
        }
    }

    /// <summary>
    /// A class used to control the parameters of a ChildProcess.
    /// </summary>
    /// <remarks>
    /// This is designed to be as close to a superset as the C# ProcessStartInfo class
    /// which is somewhat finnicky to use. None of the fields in this class have any effect until
    /// Start() is called
    /// </remarks>
    public class ChildProcessStartInfo
    {
        /// <summary>
        /// Every setter takes this lock and goes through _CheckLock, so once ChildProcessBase.Start
        /// has called Lock() any change throws. Getters read without the lock.
        /// </summary>
        private object _lock = new object();
        private string _filename;
        private string _arguments;
        private string _workingdirectory;
        private bool _enableprocessreaper;

        // these don't offer a lot of flexibility, but are all we use

        private bool _redirectstderr;
        private bool _redirectstdout;
        private bool _redirectstdin;
        private bool _ismanaged;
        private bool _islocked;

        /// <summary>
        /// The path to the executable to run
        /// </summary>
        public string FileName
        {
            get
            {
                return _filename;
            }
            set
            {
                lock (_lock)
                {
                    _CheckLock();
                    _filename = value;
                }
            }
        }

        /// <summary>
        /// The arguments to use when running 'FilePath'
        /// </summary>
        public string Arguments
        {
            get
            {
                return _arguments;
            }
            set
            {
                lock (_lock)
                {
                    _CheckLock();
                    _arguments = value;
                }
            }
        }

        /// <summary>
        /// The working directory for the executable
        /// </summary>
        public string WorkingDirectory
        {
            get
            {
                return _workingdirectory;
            }
            set
            {
                lock (_lock)
                {
                    _CheckLock();
                    _workingdirectory = value;
                }
            }
        }

        /// <summary>
        /// Tries to ensure that the child process is killed in the event that the owner
        /// dies without releasing resources
        /// </summary>
        public bool EnableProcessReaper
        {
            get
            {
                return _enableprocessreaper;
            }
            set
            {
                lock (_lock)
                {
                    _CheckLock();
                    _enableprocessreaper = value;
                }
            }
        }

        /// <summary>
        /// if managed (default) then the owning process can get error/output/input streams as needed
        /// </summary>
        public bool IsManaged
        {
            get
            {
                return _ismanaged;
            }
            set
            {
                lock (_lock)
                {
                    _CheckLock();
                    _ismanaged = value;
                }
            }
        }

        /// <summary>
        /// Should the error stream be redirected
        /// </summary>
        public bool RedirectStandardError
        {
            get
            {
                return _redirectstderr;
            }
            set
            {
                lock (_lock)
                {
                    _CheckLock();
                    _redirectstderr = value;
                }
            }
        }

        /// <summary>
        /// Should the output stream be redirected
        /// </summary>
        public bool RedirectStandardOutput
        {
            get
            {
                return _redirectstdout;
            }
            set
            {
                lock (_lock)
                {
                    _CheckLock();
                    _redirectstdout = value;
                }
            }
        }

        /// <summary>
        /// Should the input stream be redirected
        /// </summary>
        public bool RedirectStandardInput
        {
            get
            {
                return _redirectstdin;
            }
            set
            {
                lock (_lock)
                {
                    _CheckLock();
                    _redirectstdin = value;
                }
            }
        }

        /* these are effectively ignored
         */

        /// <summary>
        /// use ChildProcess
        /// </summary>
        public bool UseShellExecute
        {
            // Fixed at false; StartImp always starts with UseShellExecute=false, which Process
            // requires for stream redirection. Setting true throws.
            get
            {
                return false;
            }
            set
            {
                if (value == true) {
                    throw new ArgumentException("ChildProcess doesn't support UseShellExecute=true");
                }
            }
        }

        /// <summary>
        /// use ChildProcess
        /// </summary>
        public bool CreateNoWindow
        {
            // Fixed at true to match StartImp. Setting false throws.
            get
            {
                return true;
            }
            set
            {
                if (value == false) {
                    throw new ArgumentException("ChildProcess doesn't support CreateNoWindow=false");
                }
            }
        }

        private void _CheckLock()
        {
            // Monitor locks are re-entrant, so taking _lock again from inside a setter's lock does
            // not block.
            lock (_lock)
            {
                if (_islocked)
                {
                    throw new InvalidOperationException("Attempted to change StartInfo after ChildProcess was started");
                }
            }
        }

        internal void Lock()
        {
            lock (_lock)
            {
                _islocked = true;
            }
        }
    }

    /// <summary>
    /// A base class for ChildProcesses. This adds common state control and parameter work
    /// which should be constant across any implementation
    /// </summary>
    public abstract class ChildProcessBase : IDisposable
    {
        /// <summary>
        /// State goes Init -&gt; Running on Start. It goes Running -&gt; Done on Kill, when
        /// WaitForExit returns, or when HasExited first sees the exit. Every public member checks
        /// it under this lock.
        /// </summary>
        private object _lock = new object();
        private ChildProcessState _state;
        private ChildProcessStartInfo _startinfo = new ChildProcessStartInfo();
        
        /// <summary>
        /// check the current state, and throw an exception if its not in the
        /// one of the specified 'states'
        /// </summary>
        /// <param name="states">valid states</param>
        private void _CheckState(params ChildProcessState[] states)
        {
            // Disposed is tested first, so a disposed object reports ObjectDisposedException even
            // when the caller listed no such state.
            if (_state == ChildProcessState.Disposed)
            {
                throw new ObjectDisposedException("Attempted to manipulate disposed ChildProcess", (Exception)null);
            }

            foreach (var state in states)
            {
                if (_state == state)
                {
                    return;
                }
            }
            throw new InvalidOperationException("Invalid state (" + _state.ToString() + ") for this operation");
        }

        protected abstract void WaitForExitImp();

        protected abstract void StartImp(string binarypath);

        protected abstract string ResolveImp(string path);

        protected abstract void KillImp();

        protected abstract void DisposeImp();

        /// <summary>
        /// The process parameters. Can only be set before the child is started
        /// </summary>
        public ChildProcessStartInfo StartInfo
        {
            get
            {
                return _startinfo;
            }
            set
            {
                // Only the whole StartInfo object is replaced here, and only before Start. After
                // Start the existing instance is locked against edits.
                lock (_lock)
                {
                    _CheckState(ChildProcessState.Init);
                    _startinfo = value;
                }
            }
        }

        /// <summary>
        /// Start this child process
        /// </summary>
        /// <remarks>
        /// Once the child complete, the state will change to Done
        /// but the ChildProcess is still valid.
        /// </remarks>
        public void Start()
        {
            lock (_lock)
            {
                if (StartInfo.FileName == null)
                {
                    throw new ArgumentException("ChildProcess.StartInfo.FileName must be set");
                }

                _CheckState(ChildProcessState.Init);
                _state = ChildProcessState.Running;
                // The StartInfo is frozen before ResolveImp and StartImp read it, so its values
                // can't change while the process is being launched.
                _startinfo.Lock();

                string path = ResolveImp(StartInfo.FileName);
                // ResolveImp may return null when nothing matches. File.Exists(null) returns
                // false, so that case also ends in this ArgumentException.
                if (!File.Exists(path)) {
                    throw new ArgumentException("Executable '" + StartInfo.FileName + "' doesn't exist");
                }
                StartImp(path);
            }
        }

        protected abstract System.IO.Stream StandardOutputImp { get; }

        /// <summary>
        /// Kill this child
        /// </summary>
        public void Kill()
        {
            lock (_lock)
            {
                // Done is accepted, so killing an exited or already killed child is allowed and
                // KillImp has to tolerate it.
                _CheckState(ChildProcessState.Running, ChildProcessState.Done);
                _state = ChildProcessState.Done;
                KillImp();
            }
        }

        protected abstract System.IO.Stream StandardInputImp { get; }

        /// <summary>
        /// This will return a stream if Software.Services.Child.StartInfo.RedirectStandardInput is TRUE, or throw
        /// an exception if its false
        /// </summary>
        public System.IO.Stream StandardInput
        {
            get
            {
                lock (_lock)
                {
                    // Streams are only handed out while Running. After Done, including after Kill,
                    // this throws InvalidOperationException.
                    _CheckState(ChildProcessState.Running);
                    if (!StartInfo.RedirectStandardInput)
                    {
                        throw new InvalidOperationException("Standard Input was not redirected for this ChildProcess");
                    }
                    return StandardInputImp;
                }
            }
        }

        protected abstract System.IO.Stream StandardErrorImp { get; }

        /// <summary>
        /// This will return a stream if Software.Services.Child.StartInfo.RedirectStandardError is TRUE, or throw
        /// an exception if its false
        /// </summary>
        public System.IO.Stream StandardError
        {
            get
            {
                lock (_lock)
                {
                    _CheckState(ChildProcessState.Running);
                    if (!StartInfo.RedirectStandardError)
                    {
                        throw new InvalidOperationException("Standard Error was not redirected for this ChildProcess");
                    }
                    return StandardErrorImp;
                }
            }
        }

        /// <summary>
        /// This will return a stream if Software.Services.Child.StartInfo.RedirectStandardOutput is TRUE, or throw
        /// an exception if its false
        /// </summary>
        public System.IO.Stream StandardOutput
        {
            get
            {
                lock (_lock)
                {
                    _CheckState(ChildProcessState.Running);
                    if (!StartInfo.RedirectStandardOutput)
                    {
                        throw new InvalidOperationException("Standard Output was not redirected for this ChildProcess");
                    }
                    return StandardOutputImp;
                }
            }
        }

        protected abstract bool HasExitedImp { get; }

        /// <summary>
        /// test if this process completed
        /// </summary>
        public bool HasExited
        {
            get
            {
                lock (_lock)
                {
                    _CheckState(ChildProcessState.Running, ChildProcessState.Init, ChildProcessState.Done);
                    // force the check so we can get exit codes from processes *as* they complete and
                    // aren't just relying on managed threading
                    if (_state == ChildProcessState.Init)
                    {
                        return false;
                    }
                    bool ret = HasExitedImp;
                    // Promoting Running to Done here is what makes ExitCode readable without
                    // calling WaitForExit.
                    if (ret && _state == ChildProcessState.Running)
                    {
                        _state = ChildProcessState.Done;
                    }
                    return ret;
                }
            }
        }

        protected abstract int ExitCodeImp { get; }

        /// <summary>
        /// get the exit code for this process IFF its exited
        /// </summary>
        public int ExitCode
        {
            get
            {
                lock (_lock)
                {
                    // if we're not running
                    _CheckState(ChildProcessState.Done);
                    return ExitCodeImp;
                }
            }
        }

        /// <summary>
        /// Release all the resources used by this child. This doesn't insure that the child
        /// is actually killed if this object is destroyed
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_state == Eldelin.ChildProcessState.Disposed)
                {
                    return;
                }
                DisposeImp();
            }
        }

        /// <summary>
        /// Wait for the proces to exit
        /// </summary>
        public void WaitForExit()
        {
            lock (_lock)
            {
                // The lock is released before WaitForExitImp, so Kill, HasExited and stream access
                // from other threads aren't blocked for the whole wait.
                _CheckState(ChildProcessState.Done, ChildProcessState.Running);
                if (_state == ChildProcessState.Done)
                {
                    return;
                }
            }
            WaitForExitImp();
            lock (_lock)
            {
                // Only Running is promoted, because another thread may have changed the state
                // while the lock was released.
                if (_state == ChildProcessState.Running)
                {
                    _state = ChildProcessState.Done;
                }
            }
        }
    }

    public class ChildProcess : ChildProcessBase 
    {
        /// <summary>
        /// Watchdog process, present only when EnableProcessReaper is set. It has its own lock
        /// because _KillReaper also runs from WaitForExitImp, outside the base lock.
        /// </summary>
        private ChildProcess _reaper;
        private object _reaperlock = new object();
        private Process _p = null;

        /// <summary>
        /// Tries an existing file relative to the current directory first. Then it tries each PATH
        /// entry in order, split on the path separator with empty entries dropped. No extension is added, so
        /// "tool" won't match "tool.exe". Returns null when nothing matches.
        /// </summary>
        protected override string ResolveImp(string filename)
        {
            FileInfo fi = new FileInfo(filename);
            if (fi.Exists)
            {
                return fi.FullName;
            }
            List<string> paths = new List<string>();
            string str = Environment.GetEnvironmentVariable("PATH");
            if (str != null) {
                foreach (string path in str.Split(new char [] {Path.PathSeparator}, StringSplitOptions.RemoveEmptyEntries))
                {
                    paths.Add(path);
                }
            }

            foreach (string path in paths)
            {
                FileInfo fi2 = new FileInfo(Path.Combine(path, filename));
                if (fi2.Exists)
                {
                    return fi2.FullName;
                }
            }
            return null;
        }

        protected override void StartImp(string filename)
        {
            _p = new Process();

            _p.StartInfo.FileName = filename;
            if (StartInfo.Arguments != null)
            {
                _p.StartInfo.Arguments = StartInfo.Arguments;
            }
            if (StartInfo.WorkingDirectory != null)
            {
                _p.StartInfo.WorkingDirectory = StartInfo.WorkingDirectory;
            }
            // no option for this
            _p.StartInfo.CreateNoWindow = true;
            _p.StartInfo.UseShellExecute = false;
            _p.StartInfo.RedirectStandardError = StartInfo.RedirectStandardError;
            _p.StartInfo.RedirectStandardInput = StartInfo.RedirectStandardInput;
            _p.StartInfo.RedirectStandardOutput = StartInfo.RedirectStandardOutput;
            _p.Start();

            // The watchdog starts only after _p.Start, so the child's id exists. It gets "<owner
            // pid> <child pid>" as its arguments.
            lock (_reaperlock)
            {
                if (StartInfo.EnableProcessReaper)
                {
                    // The reaper is a plain ChildProcess with EnableProcessReaper left false, so
                    // it never starts a reaper of its own.
                    _reaper = new ChildProcess();
                    _reaper.StartInfo.FileName = ProcessReaperInfo.Exe;
                    _reaper.StartInfo.Arguments = Process.GetCurrentProcess().Id.ToString() + " " + _p.Id.ToString();
                    _reaper.Start();
                }
            }
        }

        protected override void WaitForExitImp()
        {
            // Errors from waiting are swallowed. Once the wait returns there is no child left to
            // watch, so the reaper is stopped either way.
            try
            {
                Process p = _p;
                if (p != null) {
                    p.WaitForExit();
                }
            }
            catch { }
            _KillReaper();
        }

        protected override bool HasExitedImp
        {
            get { return _p.HasExited; }
        }

        protected override void KillImp()
        {
            // Process.Kill throws when the process has already exited. Swallowing that lets Kill
            // be repeated from Done.
            try
            {
                _p.Kill();
            }
            catch { }
            _KillReaper();
        }

        protected override Stream StandardOutputImp
        {
            get { return _p.StandardOutput.BaseStream; }
        }

        protected override System.IO.Stream StandardInputImp
        {
            get { return _p.StandardInput.BaseStream; }
        }

        protected override Stream StandardErrorImp
        {
            get { return _p.StandardError.BaseStream; }
        }

        protected override int ExitCodeImp
        {
            get {
                return _p.ExitCode;
            }
        }

        /// <summary>
        /// This implementation kills the child before disposing the Process, then stops the reaper.
        /// </summary>
        protected override void DisposeImp()
        {
            if (_p != null) {
                KillImp();
                try
                {
                    _p.Dispose();
                }
                catch { }
            }
            _KillReaper();
        }

        /// <summary>
        /// Reached from wait, kill and dispose. Clearing _reaper afterwards makes repeat calls do
        /// nothing.
        /// </summary>
        private void _KillReaper()
        {
            lock (_reaperlock)
            {
                if (_reaper != null)
                {
                    try
                    {
                        _reaper.Kill();
                    }
                    catch { }
                    try
                    {
                        _reaper.Dispose();
                    }
                    catch { }
                    _reaper = null;
                }
            }
        }
    }
}
