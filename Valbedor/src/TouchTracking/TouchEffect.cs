using Xamarin.Forms;

namespace TouchTracking
{
    /// <summary>
    /// Reports every touch on the element it is attached to. The platform's effect calls
    /// OnTouchAction for each pressed, moved and released point.
    /// </summary>
    public class TouchEffect : RoutingEffect
    {
        public event TouchActionEventHandler TouchAction;

        public TouchEffect() : base("TouchTracking.TouchEffect")
        {
        }

        /// <summary>
        /// With Capture the element keeps getting the touch's moves after it leaves its bounds.
        /// </summary>
        public bool Capture { set; get; }

        public void OnTouchAction(Element element, TouchActionEventArgs args)
        {
            TouchAction?.Invoke(element, args);
        }
    }
}
