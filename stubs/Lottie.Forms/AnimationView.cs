// Stand-in for Lottie.Forms (not served): an AnimationView that draws nothing; Play runs the
// animation's time (one second at Speed 1) and then raises OnFinish, or starts again when Loop is set.
using System;
using Xamarin.Forms;

namespace Lottie.Forms
{
    public class AnimationView : View
    {
        public string Animation { get; set; }
        public bool Loop { get; set; }
        public bool AutoPlay { get; set; }
        public float Speed { get; set; } = 1;
        public bool IsAnimating { get; private set; }

        public event EventHandler OnFinish;

        public void Play()
        {
            IsAnimating = true;
            Device.StartTimer(TimeSpan.FromSeconds(1 / Math.Max(Speed, 0.1f)), () =>
            {
                if (Loop && IsAnimating)
                    return true;
                IsAnimating = false;
                OnFinish?.Invoke(this, EventArgs.Empty);
                return false;
            });
        }
    }
}
