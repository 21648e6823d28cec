using System;
using System.Threading;
using System.Windows.Forms;
using Eldelin;
using Eldelin.UnhandledExceptions;

// Under Mono: an exception on the Windows Forms UI thread reaches UnhandledExceptionManager through the
// hooks it loads from Eldelin.WinForms. Its handler reports and ends the process with 0; any other way out is 1.
static class Program
{
    [STAThread]
    static int Main()
    {
        Debug.DoesntNeedSerialNumber = true;
        Debug.Init(new StreamDebugWriter(Console.Out), true);
        UnhandledExceptionManager.AddHandler();
        new Thread(() => { Thread.Sleep(30000); Console.WriteLine("FAIL: no report"); Environment.Exit(1); }) { IsBackground = true }.Start();
        try
        {
            var form = new Form();
            form.Paint += delegate { throw new InvalidOperationException("thrown on the UI thread"); };
            Application.Run(form);
        }
        catch (Exception e)
        {
            Console.WriteLine("FAIL: not through the hooks: " + e);
        }
        return 1;
    }
}
