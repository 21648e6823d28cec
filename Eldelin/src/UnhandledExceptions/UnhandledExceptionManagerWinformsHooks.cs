/*
 * Implements the unhandled-exception hooks for a WinForms application. AddHandlerHook routes
 * Application.ThreadException to one stored callback, and TakeScreenshot copies the primary screen
 * into a PNG in the temp folder and returns its path.
 */
using System;
using System.IO;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

using System.Runtime.InteropServices;
using System.Windows.Forms;

using System.Windows;

namespace Eldelin.UnhandledExceptions {

    public class UnhandledExceptionManagerWinformsHooks : IUnhandledExceptionManagerHooks {

        /// <summary>
        /// Holds one callback; each AddHandlerHook call replaces the earlier one.
        /// </summary>
        private Callback<Exception> _handler;

        [DllImport("gdi32.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        static extern int BitBlt(int hDestDC, int x, int y, int nWidth, int nHeight, int hSrcDC, int xSrc, int ySrc, int dwRop);

        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        static extern int GetDC(int hwnd);

        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        static extern int ReleaseDC(int hwnd, int hdc);

        public void AddHandlerHook( Callback<Exception> handler ) {

            _handler = handler;

            // Removing the handler before adding it keeps repeated AddHandlerHook calls from
            // subscribing twice.
            Application.ThreadException -= ThreadExceptionHandler;
            Application.ThreadException += ThreadExceptionHandler;
        }

        private void ThreadExceptionHandler(object sender, System.Threading.ThreadExceptionEventArgs e)  {

            if (_handler != null) {
                _handler(e.Exception);
            }
        }

        public string TakeScreenshot() {

            // file names have to be kept long lived as left-over this method leaves 
            // from time to time get deleted when the .net clean up runs and deletes
            // everything in the clipboard if you're doing clipboard.setimage

            foreach (var file in Directory.GetFiles(Path.GetTempPath(), "*.tmp.png")) {
                try {
                    File.Delete(file);
                } catch {
                }
            }

            // Uses a fixed name, so each capture overwrites the previous one after a best-effort
            // delete.
            string fileName = Path.Combine(Path.GetTempPath(), "screenshot.png");

            try {
                File.Delete(fileName);
            } catch {
            }

            Rectangle screenRectangle = Screen.PrimaryScreen.Bounds;

            // The bitmap is sized by Right and Bottom, which covers the span from the origin to
            // the far edge of the primary screen.
            Bitmap b = new Bitmap(screenRectangle.Right, screenRectangle.Bottom);
            IntPtr bmpC = IntPtr.Zero;
            int hdcR = 0;

            Graphics g = Graphics.FromImage(b);

            // GetDC(0) gets the screen's device context, which BitBlt uses as the source while the
            // bitmap's HDC is the destination.
            hdcR = GetDC(0);
            bmpC = g.GetHdc();

            BitBlt(bmpC.ToInt32(), 0, 0, screenRectangle.Right, screenRectangle.Bottom, hdcR, 0, 0, 13369376);

            // Both device contexts are released before Save, so the bitmap is no longer held by
            // GDI when it is written out.
            g.ReleaseHdc(bmpC);
            ReleaseDC(0, hdcR);

            b.Save(fileName, ImageFormat.Png);

            return fileName;
        }
    }
}
