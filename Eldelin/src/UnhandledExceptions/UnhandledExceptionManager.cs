using System;
using System.IO;

namespace Eldelin.UnhandledExceptions {
   /// <summary>
   /// UnhandledExceptionManager
   /// 
   /// Provides a managed unhandled exception catch, and a number of possibly
   /// useful functions.
   /// 
   /// Virtues:
   /// 
   ///   * Catch any exceptions which are normally not caught, not even by a
   ///     "try/catch" handler.
   ///   * Works with exception stacks, so inner exceptions are reported as well.
   ///   * Stack frames are written with type names and method signatures,
   ///     so you should be able to find where the exception really took place.
   ///   * OS version and entry assembly information.
   ///
   /// Sample usage:
   /// 
   ///     class MyTestApp {
   ///         [STAThread]
   ///        static void Main(string[] args) {
   ///             UnhandledExceptionManager.AddHandler();
   ///             Application.Run(new Form1());
   ///         }
   ///     }
   ///
   /// </summary>
   public class UnhandledExceptionManager {
      /// <summary>
      /// Hooks are created in the static constructor and may route their own exceptions into
      /// GenericExceptionHandler; PostEvent uses them for a screenshot and skips that step when
      /// they are null.
      /// </summary>
      private static IUnhandledExceptionManagerHooks _hooks;
      private static System.Reflection.Assembly _objParentAssembly;

      // Serial number reported with posted events
      static string __serialtouse = null;
      /// <summary>
      /// Returns the override set through the setter, or Debug.SerialNumber when no override has
      /// been set. SysInfoToString compares the two values to decide whether to report the real
      /// device serial as well.
      /// </summary>
      public static string SerialNumber {
         get {
            if (__serialtouse == null) {
               return Debug.SerialNumber;
            } else {
               return __serialtouse;
            }
         }
         set {
            // The override is stored in upper case, so "ab12" is reported as "AB12". A null value
            // throws here, so the override can't be cleared back to the default through this
            // setter.
            __serialtouse = value.ToUpper();
         }
      }

      static UnhandledExceptionManager() {
         // The WinForms hooks live in their own assembly; without it the manager runs hookless.
         try {
            _hooks = (IUnhandledExceptionManagerHooks)Activator.CreateInstance(Type.GetType("Eldelin.UnhandledExceptions.UnhandledExceptionManagerWinformsHooks, Eldelin.WinForms", true));
         } catch {}
      }
      private UnhandledExceptionManager() {}

      /// <summary>
      /// Return the entry assembly of this application.
      /// On an ASP.NET web site this will return null, and we'll
      /// need to fall back on the calling assembly.
      /// </summary>
      static System.Reflection.Assembly ParentAssembly() {
         // The result is cached on first use, so a later call from a different calling assembly
         // still returns the first answer.
         if(_objParentAssembly == null) {
            if (System.Reflection.Assembly.GetEntryAssembly() == null) {
               // This call is made from inside this class, so it returns the assembly that called
               // ParentAssembly. That is this assembly, not the application's.
               _objParentAssembly = System.Reflection.Assembly.GetCallingAssembly();
            } else {
               _objParentAssembly = System.Reflection.Assembly.GetEntryAssembly();
            }
         }
         return _objParentAssembly;
      }

      /// <summary>
      /// Adds the UnhandledExceptionManager to this Application Domain,
      /// thereby enabling the application to catch unhandled exceptions.
      /// 
      /// One call per Application/AppDomain is sufficient.  
      /// 
      /// As the very first line in your main application Windows Form or Console,
      /// thread, insert this code:
      ///
      ///   UnhandledExceptionManager.AddHandler();
      /// 
      /// Exceptions which formerly would have gone unhandled are then reported
      /// as events, or written to the console.
      /// 
      /// </summary>
      public static void AddHandler() {
         // Cache the parent assembly
         ParentAssembly();

         // Let the hooks route their exceptions to the generic handler
         if (_hooks != null) {
            // Exceptions from the hooks and from the AppDomain event both end in
            // GenericExceptionHandler, and that handler always ends the process.
            _hooks.AddHandlerHook(x => { GenericExceptionHandler(x); });
         }

         // This is the crown jewel that catches process exceptions
         AppDomain.CurrentDomain.UnhandledException -= new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
         // The handler is removed before it is added, so calling AddHandler more than once still
         // leaves a single subscription. Each call does register the hook handler again.
         AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
      }

      private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args) {
         // ExceptionObject is typed as object. The cast throws if a non-Exception object was
         // thrown.
         GenericExceptionHandler((Exception) args.ExceptionObject);
      }

      /// <summary>
      /// First shot at a real exception handler.  We need to analyze the
      /// state of the application so we can submit this to the monitoring systems
      /// and give everyone a chance to look at the problem and diagnose it.
      /// </summary>
      private static void GenericExceptionHandler(Exception objException) {
         // Get the exception type
         string strExceptionType;

         // Get all the information from the OS and the exception
         string strMessage = SysInfoToString();
         // Formatting failures are appended to the report instead of propagating, so a report is
         // still produced.
         try {
            strMessage += ExceptionToString("", objException);
         } catch (Exception objErr) {
            strMessage += "Error while generating exception string:\n"+objErr.ToString();
         }

         // Get the exception type from the first exception
         try {
            strExceptionType = objException.GetType().FullName;

         } catch {
            strExceptionType = "UNKNOWN EXCEPTION TYPE";
         }

         // Post the event only for a real serial number, otherwise write to the console.
         if (Debug.IsRealSerialNumber) {
            try {
               // If posting fails, the full report and the posting error both go to the console,
               // so the trace is not lost.
               PostEvent(strMessage, strExceptionType);

            } catch (Exception objErr) {
               Console.WriteLine(strMessage);
               Console.WriteLine("WROTE TO CONSOLE DUE TO EXCEPTION WHEN EMAILING:\n"+objErr.ToString());
            }
         } else {
            // The message says the serial number is not 12 characters, but the only check made
            // here is Debug.IsRealSerialNumber.
            Console.WriteLine("SERIAL NUMBER IS NOT 12 CHARACTER LONG, SO WRITING TRACE TO CONSOLE\n");
            Console.WriteLine(strMessage);
         }

         // The process always exits with code 0 after reporting, including when the report was
         // posted successfully.
         System.Environment.Exit(0);
      }

      /// <summary>
      /// Formats a frame in two lines: "   Namespace.Type.Method(Type name, ...)" and then an
      /// indented location line.
      /// </summary>
      private static string StackFrameToString(System.Diagnostics.StackFrame objStackFrame) {
         System.Text.StringBuilder objStringBuilder = new System.Text.StringBuilder();
         int intParam;
         System.Reflection.MemberInfo objMethodBase;

         objMethodBase = objStackFrame.GetMethod();
         if (objMethodBase == null) {
            // Without method information, the name line is replaced by "UNKNOWN" and the location
            // line is still written.
            objStringBuilder.Append("UNKNOWN\n");
         } else {
            objStringBuilder.Append("   "); // standard indent on first row

            // Build method name
            if (objMethodBase.DeclaringType != null) {
               objStringBuilder.Append(objMethodBase.DeclaringType.Namespace);
               objStringBuilder.Append(".");
               objStringBuilder.Append(objMethodBase.DeclaringType.Name);
               objStringBuilder.Append(".");
            }
            objStringBuilder.Append(objMethodBase.Name);

            // Build method params
            System.Reflection.ParameterInfo[] objParameterInfos =
                objStackFrame.GetMethod().GetParameters();
            System.Reflection.ParameterInfo objParameterInfo;
            objStringBuilder.Append("(");
            intParam = 0;
            for(int i = 0; i < objParameterInfos.Length; i++) {
               // intParam counts the parameters so that a separator is written only before the
               // second and later ones, e.g. "(Int32 a, String b)".
               intParam++;
               if (intParam > 1) {
                  objStringBuilder.Append(", ");
               }
               objParameterInfo = objParameterInfos[i];
               objStringBuilder.Append(objParameterInfo.ParameterType.Name);
               objStringBuilder.Append(" ");
               objStringBuilder.Append(objParameterInfo.Name);
            }
            objStringBuilder.Append(")");
            objStringBuilder.Append("\n");
         }

         objStringBuilder.Append("       ");

         // Build method file details
         if (objStackFrame.GetFileName() == null ||
            objStackFrame.GetFileName().Length == 0) {
            // When there is no symbol file name, the parent assembly file is shown instead. That
            // file may not be the one that contains the frame.
            objStringBuilder.Append(Path.GetFileName(ParentAssembly().CodeBase));
            // -1 means the offset is unknown, so that part is left out.
            if (objStackFrame.GetILOffset() != -1) {
               objStringBuilder.Append(string.Format(", IL {0}" , objStackFrame.GetILOffset()));
            }
            if (objStackFrame.GetNativeOffset() != -1) {
               objStringBuilder.Append(string.Format(", N {0}" , objStackFrame.GetNativeOffset()));
            }
         } else {
            objStringBuilder.Append(Path.GetFileName(objStackFrame.GetFileName()));
            objStringBuilder.Append(string.Format(", line {0}" , objStackFrame.GetFileLineNumber()));
            objStringBuilder.Append(string.Format(", col {0}" , objStackFrame.GetFileColumnNumber()));
            if (objStackFrame.GetILOffset() != -1) {
               objStringBuilder.Append(string.Format(", IL {0}" , objStackFrame.GetILOffset()));
            }
            if (objStackFrame.GetNativeOffset() != -1) {
               objStringBuilder.Append(string.Format(", N {0}" , objStackFrame.GetNativeOffset()));
            }
         }

         objStringBuilder.Append("\n");
         return(objStringBuilder.ToString());
      }

      private static string EnhancedStackTrace(string type, System.Diagnostics.StackTrace objStackTrace) {
         int intFrame;

         System.Text.StringBuilder objStringBuilder = new System.Text.StringBuilder();
         // The type is "", "Inner " or "Outer ", which gives a header such as "--[ Inner Stack
         // Trace ]".
         objStringBuilder.Append("\n   --[ " + type + "Stack Trace ]------------\n");
         for(intFrame = 0; intFrame < objStackTrace.FrameCount; intFrame++) {
            objStringBuilder.Append(StackFrameToString(objStackTrace.GetFrame(intFrame)));
         }
         return(objStringBuilder.ToString());
      }

      internal static string SysInfoToString() {
         System.Text.StringBuilder objStringBuilder = new System.Text.StringBuilder();

         // The real serial number is listed only when an override differs from it.
         if (SerialNumber != Debug.SerialNumber) {
            objStringBuilder.Append("Real Device Serial #:  ");
            objStringBuilder.Append(Debug.SerialNumber);
            objStringBuilder.Append("\n");
         }

         objStringBuilder.Append("Eldelin Version:       ");
         objStringBuilder.Append(Debug.Version);
         objStringBuilder.Append("\n");

         objStringBuilder.Append("OS Version:            ");
         objStringBuilder.Append(Environment.OSVersion.ToString());
         objStringBuilder.Append("\n");
         objStringBuilder.Append("\n");
         objStringBuilder.Append("Application Domain:    ");
         try {
            objStringBuilder.Append(AppDomain.CurrentDomain.FriendlyName);
         } catch (Exception objErr) {
            objStringBuilder.Append(objErr.Message);
         }
         objStringBuilder.Append("\n");
         objStringBuilder.Append("Assembly Codebase:     ");
         try {
            objStringBuilder.Append(ParentAssembly().CodeBase);
         } catch (Exception objErr) {
            objStringBuilder.Append(objErr.Message);
         }
         objStringBuilder.Append("\n");
         objStringBuilder.Append("Assembly Full Name:    ");
         try {
            objStringBuilder.Append(ParentAssembly().FullName);
         } catch (Exception objErr) {
            objStringBuilder.Append(objErr.Message);
         }
         objStringBuilder.Append("\n");
         objStringBuilder.Append("\n");
         return(objStringBuilder.ToString());
      }

      /// <summary>
      /// Recurses into the inner exceptions first, so the innermost exception appears at the top
      /// and each outer one follows its own banner.
      /// </summary>
      internal static string ExceptionToString(string type, Exception objException) {
         bool isData = false;
         System.Text.StringBuilder objStringBuilder = new System.Text.StringBuilder();

         // Do the inner exception if we have one
         if (objException.InnerException != null) {
            objStringBuilder.Append("--[ INNER EXCEPTION ]------------------------------------------------\n");
            objStringBuilder.Append(ExceptionToString("Inner ", objException.InnerException));
            objStringBuilder.Append("\n");
            objStringBuilder.Append("--[ OUTER EXCEPTION ]------------------------------------------------\n");
            // When there is an inner exception, this level is labelled "Outer " whatever type the
            // caller passed in.
            type = "Outer ";
         }

         objStringBuilder.Append("   " + type + "Exception Source:      ");
         try {
            // source is missing occassionaly, potentially on a cross domain exception
            objStringBuilder.Append(objException.Source);
         } catch (Exception e) {
            objStringBuilder.Append("COULD NOT GET SOURCE: " + e.Message);
         }

         objStringBuilder.Append("\n");
         objStringBuilder.Append("   " + type + "Exception Type:        ");
         try {
            objStringBuilder.Append(objException.GetType().FullName);
         } catch (Exception e) {
            objStringBuilder.Append("COULD NOT GET TYPE: " + e.Message);
         }

         objStringBuilder.Append("\n");
         objStringBuilder.Append("   " + type + "Exception Target Site: ");
         try {
            // cross domain boundaries can have the target site method information from
            // disposed objects, so we wrap this in the try/catch
            try {
               // A missing declaring type is skipped silently, so only the method name is shown.
               objStringBuilder.Append(objException.TargetSite.DeclaringType.Name);
               objStringBuilder.Append(".");
            } catch {
            }
            objStringBuilder.Append(objException.TargetSite.Name);
         } catch (Exception e) {
            objStringBuilder.Append("COULD NOT GET TARGETSITE: " + e.Message);
         }

         objStringBuilder.Append("\n");
         objStringBuilder.Append("   " + type + "Exception Message:     ");
         try {
            objStringBuilder.Append(objException.Message);
         } catch (Exception e) {
            objStringBuilder.Append("COULD NOT GET MESSAGE: " + e.Message);
         }
         objStringBuilder.Append("\n");
         objStringBuilder.Append("   " + type + "Exception Data:        ");
         isData = false;

         // Each data entry is written on its own indented line. When there are no entries, "none"
         // is written.
         foreach (System.Collections.DictionaryEntry e in objException.Data) {
            objStringBuilder.Append(string.Format("\n      data[{0}] = '{1}'", e.Key, e.Value));
            isData = true;
         }
         if (!isData) {
            objStringBuilder.Append("none\n\n");
         } else {
            objStringBuilder.Append("\n\n");
         }

         // when the exception is deserialized over a cross app domain boundary, the stack trace info is lost, and
         // will cause the StackTrace constructor to throw a security exception.  We catch it and tack it on the
         // string to show we couldn't get it from the exception.
         try {
            // Passing true requests file and line information where symbols are available.
            objStringBuilder.Append(EnhancedStackTrace(type, new System.Diagnostics.StackTrace(objException, true)));
         } catch (Exception e) {
            objStringBuilder.Append("COULD NOT GET STACKTRACE: " + e.ToString());
         }

         return(objStringBuilder.ToString());
      }

      static void PostEvent(string exceptiondesc, string exceptiontype) {
         // format the description and exception type
         string description = "Unhandled Exception notification - " + exceptiontype;
         string application;
         try {
            application = AppDomain.CurrentDomain.FriendlyName;
            // Strips a trailing ".exe", so "Tool.exe" is reported as "Tool".
            if (application.EndsWith(".exe")) application = application.Substring(0, application.Length-4);
         } 
         catch {
            application = "unknown";
         }

         string assembly = null;
         try {
            assembly = ParentAssembly().FullName;
         } 
         catch {
            assembly = "unknown";
         }
         
         LogEvent loge = new LogEvent( 
            UnhandledExceptionManager.SerialNumber,
            application, 
            assembly, 
            Debug.Version.ToString(), 
            Debug.SystemVersion.ToString(), 
            LogEvent.EventType.UnhandledException, 
            description, 
            exceptiondesc);
         
         // there is no reliability around taking a screenshot, so just enclose it and wrap it in try.  this should
         // only happen if we want a screenshot anyway.
         string imageFile = null;
         try {
            if (_hooks != null) {
               // Failures or a null path simply mean the event has no screenshot attached.
               imageFile = _hooks.TakeScreenshot();
            }
         } catch {
         }
         
         if (imageFile != null) {
            loge.Attachments.Add(imageFile);
         }

         // attach the log data file
         if (Debug.DebugWriter is IFileDebugWriter) {
            IFileDebugWriter fileWriter = (IFileDebugWriter) Debug.DebugWriter;
            // The log file is attached only when the writer is file-based and its file exists.
            if (File.Exists(fileWriter.FileName)) {
               loge.Attachments.Add(fileWriter.FileName);
            }
         }
        
         // Post the event
         EventPoster.Post(loge);
         
         // remove the screenshot file if it is there.
         if (imageFile != null) {
            // The screenshot is deleted only after Post returns. If Post throws, the file is left
            // behind.
            File.Delete(imageFile);
         }
      }
   }
}
