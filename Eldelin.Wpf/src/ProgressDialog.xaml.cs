/*
 * A window whose status text and progress bar can be updated, and which can be closed, from any
 * thread. Each public method only queues its work on the window's Dispatcher at Background
 * priority and returns at once. The queued calls then run in order, after higher-priority work
 * such as rendering.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Eldelin
{
    public partial class ProgressDialog : Window
    {
        public ProgressDialog()
        {
            InitializeComponent();
        }

        public void UpdateProgress(double? progress)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate {
                // Null hides the bar. Otherwise the value is used against the bar's range, 0-1.
                if( progress != null ) {
                    Progress.Visibility = Visibility.Visible;
                    Progress.Value = (double)progress;
                }
                else {
                    Progress.Visibility = Visibility.Hidden;
                }
            }), null);
        }

        public void UpdateStatus(string status)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate {
                StatusText.Text = status;
            }), null);
        }

        /// <summary>
        /// Queued like the updates, so any update posted before Finish is applied before the window
        /// closes.
        /// </summary>
        public void Finish()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate {
                Close ();
            }), null);
        }
    }
}
