using System;
using Xamarin.Forms;

namespace Valbedor
{
    /// <summary>
    /// ImageButton whose Command runs again and again while it is held (volume down/up). A short
    /// tap runs it once, through the button's own click.
    /// </summary>
    public class RepeatImageButton : ImageButton
    {
        static readonly TimeSpan repeatInterval = TimeSpan.FromMilliseconds(200);
        bool held;

        public RepeatImageButton()
        {
            Pressed += (s, e) =>
            {
                held = true;
                Device.StartTimer(repeatInterval, () =>
                {
                    if (held && Command != null && Command.CanExecute(CommandParameter))
                        Command.Execute(CommandParameter);
                    return held;
                });
            };
            Released += (s, e) => held = false;
        }
    }
}
