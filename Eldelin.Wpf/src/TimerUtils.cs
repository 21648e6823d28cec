/*
 * Schedules a Lua function to be called repeatedly through a WPF DispatcherTimer and stops it on
 * request.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using LuaInterface;

namespace Eldelin {
    public class TimerUtils
    {
        private UIElement _c;

        public TimerUtils(UIElement ui)
        {
            _c = ui;
        }

        public DispatcherTimer add(int ms, LuaFunction func) {
            // The timer belongs to the Dispatcher of the thread that calls add, so Tick and the
            // Lua call run on that thread. It fires every ms milliseconds until cancel stops it.
            var timer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(ms) };

            timer.Tick += delegate(System.Object sender, EventArgs args) {
                func.Call();
            };

            timer.Start ();

            return timer;
        }

        public void cancel(DispatcherTimer t) {
            t.Stop();
        }
    }
}
