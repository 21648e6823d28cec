/*
 * Carries one touch report: which pointer it is, what happened, where it happened, and whether the
 * pointer still touches the surface.
 */
using System;
using Xamarin.Forms;

namespace TouchTracking
{
    public class TouchActionEventArgs : EventArgs
    {
        public TouchActionEventArgs(long id, TouchActionType type, Point location, bool isInContact)
        {
            Id = id;
            Type = type;
            Location = location;
            IsInContact = isInContact;
        }

        public long Id { private set; get; }

        public TouchActionType Type { private set; get; }

        /// <summary>
        /// Where the touch is, in the element's own units.
        /// </summary>
        public Point Location { private set; get; }

        /// <summary>
        /// False on a release report, as Phone's Drag sends it.
        /// </summary>
        public bool IsInContact { private set; get; }
    }
}
