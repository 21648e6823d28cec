/*
 * Defines Xamarin.Forms trigger actions that animate a VisualElement when a XAML trigger fires:
 * bouncing, fading, popping, pulsing, scaling, sliding and height expansion. Most actions read a
 * StartsFrom value to choose a direction, with 0 usually showing or entering and 1 hiding or
 * leaving. BounceButtonAction, PulseTriggerAction and ScaleTriggerAction use their own mapping,
 * and PopTriggerAction has no StartsFrom. Hiding paths that clear IsVisible do so only after
 * awaiting the fade or slide, so the element stays visible while it animates; showing paths set
 * IsVisible first so the animation can be seen.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Valbedor
{
    class BounceButtonAction : TriggerAction<VisualElement>
    {
        public int StartsFrom { get; set; }

        protected override async void Invoke(VisualElement visual)
        {
            // Only 0 starts the bounce; any other value leaves the element untouched.
            if (StartsFrom == 0)
            {
                // Input is blocked for the whole sequence so a tap cannot start a second bounce
                // midway; the third TranslateTo targets the position the element already has,
                // which keeps it still for 300 ms before input is re-enabled.
                visual.InputTransparent = true;
                await visual.TranslateTo(0, 5, 200, Easing.CubicOut);
                await visual.TranslateTo(0, 0, 200, Easing.CubicIn);
                await visual.TranslateTo(0, 0, 300, Easing.Linear);
                visual.InputTransparent = false;
            }
        }
    }

    public class FadeTriggerAction : TriggerAction<VisualElement>
    {
        public int StartsFrom { get; set; }

        protected override async void Invoke(VisualElement sender)
        {
            if (StartsFrom == 1)
            {
                // Task.WhenAll over one task simply awaits it; IsVisible is cleared only once the
                // 800 ms fade has finished.
                await Task.WhenAll(sender.FadeTo(0, 800, Easing.CubicInOut));
                sender.IsVisible = false;
            }

            else if (StartsFrom == 0)
            {
                sender.IsVisible = true;
                await Task.WhenAll(sender.FadeTo(1, 300, Easing.CubicInOut));
            }
        }
    }

    public class DelayedFadeTriggerAction : TriggerAction<VisualElement>
    {
        public int StartsFrom { get; set; }

        protected override async void Invoke(VisualElement sender)
        {
            if (StartsFrom == 1)
            {
                await Task.WhenAll(sender.FadeTo(0, 800, Easing.CubicInOut));
                sender.IsVisible = false;
            }

            else if (StartsFrom == 0)
            {
                sender.IsVisible = true;
                // IsVisible is set before the 500 ms wait, so the element takes its place in
                // layout at its current opacity and then fades in, for 800 ms from trigger to
                // fully shown.
                await Task.Delay(500);
                await Task.WhenAll(sender.FadeTo(1, 300, Easing.CubicInOut));
            }
        }
    }

    public class FastFadeTriggerAction : TriggerAction<VisualElement>
    {
        public int StartsFrom { get; set; }

        protected override async void Invoke(VisualElement sender)
        {
            if (StartsFrom == 1)
            {
                // Hides in 100 ms but shows in 300 ms, the opposite of DimTriggerAction's 500 ms
                // hide and 100 ms show.
                await Task.WhenAll(sender.FadeTo(0, 100, Easing.CubicInOut));
                sender.IsVisible = false;
            }

            else if (StartsFrom == 0)
            {
                sender.IsVisible = true;
                await Task.WhenAll(sender.FadeTo(1, 300, Easing.CubicInOut));
            }
        }
    }

    public class DimTriggerAction : TriggerAction<VisualElement>
    {
        public int StartsFrom { get; set; }

        protected override async void Invoke(VisualElement sender)
        {
            if (StartsFrom == 1)
            {
                await Task.WhenAll(sender.FadeTo(0, 500, Easing.CubicInOut));
                sender.IsVisible = false;
            }

            else if (StartsFrom == 0)
            {
                sender.IsVisible = true;
                await Task.WhenAll(sender.FadeTo(1, 100, Easing.CubicInOut));
            }
        }
    }

    class PopTriggerAction : TriggerAction<VisualElement>
    {
        public Point Anchor { get; set; }
        public double Scale { get; set; }
        public uint Length { get; set; }

        /// <summary>
        /// The defaults give a press to 90% size around the element's centre lasting 160 ms in
        /// total.
        /// </summary>
        public PopTriggerAction() : base()
        {
            Anchor = new Point(0.5, 0.5);
            Scale = 0.9;
            Length = 160;
        }

        protected override async void Invoke(VisualElement visual)
        {
            // Scaling happens around the anchor, so it is applied to the element before either
            // ScaleTo runs.
            visual.AnchorX = Anchor.X;
            visual.AnchorY = Anchor.Y;

            // Length is split evenly between shrinking and restoring using uint division, so 160
            // gives 80 ms each, and 161 also gives 80 ms each, dropping 1 ms.
            await visual.ScaleTo(Scale, Length / 2, Easing.SinOut);
            await visual.ScaleTo(1, Length / 2, Easing.SinIn);
        }
    }

    public class PulseTriggerAction : TriggerAction<VisualElement>
    {
        public int StartsFrom { get; set; }

        public Animation pulseAnimation;

        protected override void Invoke(VisualElement visual)
        {
            if (StartsFrom == 0)
            {
                visual.IsVisible = true;

                pulseAnimation = new Animation();
                // Within each 3000 ms cycle, opacity falls from 1 to 0.4 over the first 1800 ms
                // and holds at 0.4 from 0.6 to 0.7, a 300 ms gap with no child animation. It then
                // returns to 1 over the last 900 ms.
                pulseAnimation.Add(0, 0.6, new Animation(v => visual.Opacity = v, 1, 0.4));
                pulseAnimation.Add(0.7, 1.0, new Animation(v => visual.Opacity = v, 0.4, 1));
                // The repeat callback returns true, so the cycle loops until AbortAnimation is
                // called with the same "PulseAnimation" name in the other branch.
                pulseAnimation.Commit(visual, "PulseAnimation", 16 /* 60fps */, 3000, Easing.Linear, (v, c) => visual.Opacity = 1, () => true);
            }

            else
            {
                // Any value other than 0 stops the loop and hides the element at opacity 0.
                visual.AbortAnimation("PulseAnimation");
                pulseAnimation = null;
                visual.Opacity = 0.0;
                visual.IsVisible = false;
            }
        }
    }

    public class ScaleTriggerAction : TriggerAction<VisualElement>
    {
        public int StartsFrom { get; set; }

        public Animation scaleAnimation;

        protected override void Invoke(VisualElement visual)
        {
            if (StartsFrom == 1)
            {
                scaleAnimation = new Animation();
                // Scale rises to 1.05 by 475 ms and falls back to 1 by 950 ms of the 1900 ms
                // cycle. It rests at 1 for the remaining half before repeating.
                scaleAnimation.Add(0, 0.25, new Animation(v => visual.Scale = v, 1, 1.05));
                scaleAnimation.Add(0.25, 0.50, new Animation(v => visual.Scale = v, 1.05, 1));
                scaleAnimation.Commit(visual, "ScaleAnimation", 10, 1900, Easing.Linear, (v, c) => visual.Scale = 1, () => true);
            }

            else
            {
                // Any value other than 1 stops the loop by name and shrinks the element to scale 0
                // over 100 ms.
                visual.AbortAnimation("ScaleAnimation");
                scaleAnimation = null;

                visual.ScaleTo(0, 100);
            }
        }
    }
    

    public class TransitionYTriggerAction : TriggerAction<VisualElement>
    {
        public int StartsFrom { get; set; }

        protected override async void Invoke(VisualElement sender)
        {
            if (StartsFrom == 0)
            {
                sender.IsVisible = true;
                // Entering slides back to the untranslated position while fading in, both over 700
                // ms.
                await Task.WhenAll(sender.TranslateTo(0, 0, 700, Easing.CubicInOut), sender.FadeTo(1, 700, Easing.CubicInOut));
            }

            else if (StartsFrom == 1)
            {
                // Leaving pushes the element down by the stored display height while fading out
                // over 400 ms, then hides it.
                await Task.WhenAll(sender.TranslateTo(0, screenHeight, 400, Easing.CubicInOut), sender.FadeTo(0, 400, Easing.CubicInOut));
                sender.IsVisible = false;
            }
        }

        /// <summary>
        /// Field initialisers run when the action is constructed, so the height is read once per
        /// instance rather than on each Invoke.
        /// </summary>
        double screenHeight = DeviceDisplay.MainDisplayInfo.Height;
        double screenWidth = DeviceDisplay.MainDisplayInfo.Height;

    }

    public class TransitionUpTriggerAction : TriggerAction<VisualElement>
    {
        public int StartsFrom { get; set; }

        protected override async void Invoke(VisualElement sender)
        {
            if (StartsFrom == 0)
            {
                sender.IsVisible = true;
                // Slides in and out like TransitionYTriggerAction, but opacity is never changed.
                await Task.WhenAll(sender.TranslateTo(0, 0, 700, Easing.CubicInOut));
            }

            else if (StartsFrom == 1)
            {
                await Task.WhenAll(sender.TranslateTo(0, screenHeight, 400, Easing.CubicInOut));
                sender.IsVisible = false;
            }
        }
        double screenHeight = Screen.ScreenHeight;
        double screenWidth = Screen.ScreenWidth;
    }

    public class ExpandTriggerAction : TriggerAction<VisualElement>
    {
        public int StartsFrom { get; set; }

        private Animation animate;

        protected override async void Invoke(VisualElement sender)
        {
            if (StartsFrom == 0)
            {
                animate = new Animation();
                // Expanding animates HeightRequest from 0 to 72 over 500 ms. Collapsing in the
                // other branch runs from 72 to 0 over 300 ms.
                animate.Add(0, 1, new Animation((d) => sender.HeightRequest = d, 0, 72, Easing.CubicInOut));
                animate.Commit(sender, "Animation", 10, 500);
            }

            else if (StartsFrom == 1)
            {
                animate = new Animation();
                animate.Add(0, 1, new Animation((d) => sender.HeightRequest = d, 72, 0, Easing.CubicInOut));
                animate.Commit(sender, "Animation", 10, 300);
            }
        }
    }

    public class ToastTriggerAction : TriggerAction<VisualElement>
    {
        public int StartsFrom { get; set; }

        protected override async void Invoke(VisualElement sender)
        {
            if (StartsFrom == 0)
            {
                sender.IsVisible = true;
                // Showing settles the element 10 units below its untranslated position while
                // fading in. Hiding lifts it to -100 while fading out, then clears IsVisible.
                await Task.WhenAll(sender.TranslateTo(0, 10, 700, Easing.CubicInOut), sender.FadeTo(1, 700, Easing.CubicInOut));
            }

            else if (StartsFrom == 1)
            {
                await Task.WhenAll(sender.TranslateTo(0, -100, 400, Easing.CubicInOut), sender.FadeTo(0, 400, Easing.CubicInOut));
                sender.IsVisible = false;
            }
        }

    }

    public class TransitionDownTriggerAction : TriggerAction<VisualElement>
    {
        public int StartsFrom { get; set; }

        protected override async void Invoke(VisualElement sender)
        {
            if (StartsFrom == 0)
            {
                // Entering finishes moving after 300 ms but fades in over 700 ms, so the element
                // is in place before it is fully opaque. Neither branch changes IsVisible.
                await Task.WhenAll(sender.TranslateTo(0, 0, 300, Easing.CubicInOut), sender.FadeTo(1, 700, Easing.CubicInOut));
            }

            else if (StartsFrom == 1)
            {
                // Leaving moves the element up by the display height, the opposite direction to
                // TransitionYTriggerAction.
                await Task.WhenAll(sender.TranslateTo(0, 0 - screenHeight, 400, Easing.CubicInOut), sender.FadeTo(0, 400, Easing.CubicInOut));
            }
        }
        double screenHeight = DeviceDisplay.MainDisplayInfo.Height;
    }
}
