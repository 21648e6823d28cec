/*
 * A XAML trigger action that rotates its element: StartsFrom 0 turns it to 180 degrees over 700
 * ms, StartsFrom 1 turns it back to 0 over 400 ms, and other values do nothing.
 */
using System;

using System.Threading.Tasks;

using Xamarin.Forms;

namespace Valbedor
{
    public class Rotate180TriggerAction : TriggerAction<VisualElement>
    {
        public int StartsFrom { get; set; } = 0;

        protected async override void Invoke(VisualElement sender)
        {
            if(StartsFrom == 0)
            {
                await Task.WhenAll(sender.RotateTo(180, 700, Easing.CubicInOut));
            }
            else if(StartsFrom == 1)
            {
                await Task.WhenAll(sender.RotateTo(0, 400, Easing.CubicInOut));
            }
        }
    }
}
