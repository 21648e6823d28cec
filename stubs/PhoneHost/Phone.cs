// Stand-in for the phone's screen and its user: starts the real Valbedor.App on the phone
// platform, prints the page on show as text and carries out the user's commands on it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using TouchTracking;
using Valbedor;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhoneHost
{
    public class Phone
    {
        class Target
        {
            public string Kind;
            public string Name;
            public Element Element;
            public object Item;
        }

        readonly List<Target> targets = new List<Target>();
        readonly List<AlertArguments> alerts = new List<AlertArguments>();
        readonly List<ActionSheetArguments> sheets = new List<ActionSheetArguments>();
        Page shownPage;

        public PhonePlatform Platform { get; }
        public App App { get; private set; }

        Phone(PhonePlatform platform)
        {
            Platform = platform;
        }

        /// <summary>Builds the app on the installed platform and sends it start.</summary>
        public static Phone Start(PhonePlatform platform)
        {
            // Network discovery (IPNP) stays on this machine: bound to and broadcasting on
            // PHONE_IPNP_ADDRESS, 127.0.0.1 by default. The Bluetooth streamers are the stand-ins
            // of stubs/Plugin.BLE (PLUGIN_BLE_STREAMERS).
            var ipnp = IPAddress.Parse(Environment.GetEnvironmentVariable("PHONE_IPNP_ADDRESS") ?? "127.0.0.1");
            Eldelin.IPNP.IO.BindAddress = ipnp;
            Eldelin.IPNP.IO.BroadcastAddress = ipnp;
            var phone = new Phone(platform);
            phone.Platform.Invoke(() =>
            {
                MessagingCenter.Subscribe<Page, AlertArguments>(phone, "Xamarin.SendAlert", (p, a) => phone.alerts.Add(a));
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(phone, "Xamarin.ShowActionSheet", (p, a) => phone.sheets.Add(a));
                phone.App = new App();
                phone.App.SendStart();
            });
            phone.Settle(300);
            return phone;
        }

        /// <summary>Lets the main loop run for ms milliseconds, then waits for its queue to drain.</summary>
        public void Settle(int ms)
        {
            Thread.Sleep(ms);
            Platform.Invoke(() => { });
        }

        /// <summary>The page on show (menu left aside).</summary>
        public Page Shown => Platform.Invoke(() => TopPage(false));

        /// <summary>The page on top: a modal page, else the menu when it is open, else the detail.</summary>
        Page TopPage(bool withMenu)
        {
            Page page = App.MainPage.Navigation.ModalStack.LastOrDefault() ?? App.MainPage;
            var screen = new Rectangle(Point.Zero, Platform.Screen);
            while (true)
            {
                EnablePlatform(page);
                page.Layout(screen);
                page.ForceLayout();
                if (page is NavigationPage navigation && navigation.CurrentPage != null)
                    page = navigation.CurrentPage;
                else if (page is MasterDetailPage master)
                    page = withMenu && master.IsPresented ? master.Master : master.Detail;
                else if (page is TabbedPage tabs && tabs.CurrentPage != null)
                    page = tabs.CurrentPage;
                else
                    return page;
            }
        }

        /// <summary>Marks the elements as drawn by a platform, so that Xamarin.Forms lays them out.</summary>
        static void EnablePlatform(Element element)
        {
            if (element is VisualElement visual)
                visual.IsPlatformEnabled = true;
            foreach (var child in ((IElementController)element).LogicalChildren)
                if (!(child is Page))
                    EnablePlatform(child);
        }

        /// <summary>Sends Appearing and Disappearing as the page on show changes, as a phone does.</summary>
        void TrackAppearing()
        {
            var page = TopPage(false);
            if (page == shownPage)
                return;
            shownPage?.SendDisappearing();
            shownPage = page;
            page.SendAppearing();
        }

        /// <summary>The screen as text; numbered items are what commands can act on.</summary>
        public string Screen()
        {
            // Layout requests run as queued work, so the screen is read once they have run.
            Platform.Invoke(() => { TrackAppearing(); TopPage(true); });
            Settle(50);
            return Platform.Invoke(() =>
            {
                targets.Clear();
                var text = new StringBuilder();
                var page = TopPage(true);
                text.AppendLine($"== {page.Title ?? page.GetType().Name} ==");
                // A tab shows the toolbar items of the tabbed page that holds it as well.
                foreach (var item in page.ToolbarItems.Concat((page.Parent as TabbedPage)?.ToolbarItems ?? Enumerable.Empty<ToolbarItem>()))
                    Add(text, "toolbar", item.Text ?? (item.IconImageSource as FileImageSource)?.File, item, null, "");
                if (page is TabbedPage tabs)
                    foreach (var child in tabs.Children)
                        Add(text, "tab", child.Title, tabs, child, child == tabs.CurrentPage ? " (shown)" : "");
                if (page.Parent is TabbedPage parentTabs)
                    foreach (var child in parentTabs.Children)
                        Add(text, "tab", child.Title, parentTabs, child, child == page ? " (shown)" : "");
                Walk(page, text, Point.Zero, true);
                foreach (var alert in alerts)
                    text.AppendLine($"alert: {alert.Title} - {alert.Message} [{alert.Accept}]" + (alert.Cancel != null ? $" [{alert.Cancel}]" : ""));
                foreach (var sheet in sheets)
                    text.AppendLine($"action sheet: {sheet.Title} " + string.Join(" ", new[] { sheet.Destruction }.Concat(sheet.Buttons).Append(sheet.Cancel).Where(b => b != null).Select(b => $"[{b}]")));
                return text.ToString();
            });
        }

        void Add(StringBuilder text, string kind, string name, Element element, object item, string state)
        {
            targets.Add(new Target { Kind = kind, Name = name ?? "", Element = element, Item = item });
            text.AppendLine($"[{targets.Count}] {kind} {name}{state}");
        }

        static string File(ImageSource source) => (source as FileImageSource)?.File;

        void Walk(Element element, StringBuilder text, Point origin, bool checkBounds)
        {
            if (element is VisualElement visual)
            {
                if (!visual.IsVisible || visual.Opacity <= 0)
                    return;
                origin = new Point(origin.X + visual.X + visual.TranslationX, origin.Y + visual.Y + visual.TranslationY);
                var screen = Platform.Screen;
                if (checkBounds && visual.Width > 0 && !(element is Page) &&
                    (origin.X >= screen.Width || origin.Y >= screen.Height || origin.X + visual.Width <= 0 || origin.Y + visual.Height <= 0))
                    return;
            }
            switch (element)
            {
                case Label label when !string.IsNullOrEmpty(label.Text ?? label.FormattedText?.ToString()):
                    text.AppendLine("  " + (label.Text ?? label.FormattedText.ToString()));
                    break;
                case Button button:
                    Add(text, "button", button.Text ?? File(button.ImageSource), button, null, button.IsEnabled ? "" : " (disabled)");
                    break;
                case ImageButton imageButton:
                    Add(text, "button", File(imageButton.Source), imageButton, null, imageButton.IsEnabled ? "" : " (disabled)");
                    break;
                case Entry entry:
                    Add(text, "entry", entry.Placeholder, entry, null, ": " + (entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text));
                    break;
                case Switch toggle:
                    Add(text, "switch", "", toggle, null, toggle.IsToggled ? "on" : "off");
                    break;
                case Slider slider:
                    Add(text, "slider", $"{slider.Minimum}..{slider.Maximum}", slider, null, $": {slider.Value}");
                    break;
                case Stepper stepper:
                    Add(text, "stepper", $"{stepper.Minimum}..{stepper.Maximum}", stepper, null, $": {stepper.Value}");
                    break;
                case Picker picker:
                    var choices = picker.Items.Count > 0 ? picker.Items.ToList() : (picker.ItemsSource?.Cast<object>().Select(i => picker.ItemDisplayBinding != null ? Display(picker, i) : i?.ToString()).ToList() ?? new List<string>());
                    var chosen = picker.SelectedIndex >= 0 && picker.SelectedIndex < choices.Count ? choices[picker.SelectedIndex] : "";
                    Add(text, "picker", picker.Title, picker, null, $": {chosen} ({string.Join(" | ", choices)})");
                    break;
                case ActivityIndicator busy when busy.IsRunning:
                    text.AppendLine("  (busy)");
                    break;
                case ProgressBar progress:
                    text.AppendLine($"  progress {progress.Progress:P0}");
                    break;
                case WebView web:
                    text.AppendLine("  web " + (web.Source as UrlWebViewSource)?.Url);
                    break;
                case ListView list:
                    foreach (Cell cell in list.TemplatedItems)
                    {
                        Add(text, "item", CellText(cell), list, cell, "");
                        // A row's context actions, which a long press or a swipe shows.
                        foreach (var action in cell.ContextActions)
                            Add(text, "action", action.Text, action, null, $" (row {list.TemplatedItems.IndexOf(cell) + 1})");
                    }
                    return;
            }
            if (element is View view)
            {
                if (view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                    Add(text, "tap", FirstText(view), view, null, "");
                if (view.Effects.OfType<TouchEffect>().Any())
                    Add(text, "dial", $"{view.Width:0}x{view.Height:0}", view, null, ": " + (Ancestor<CircleProgress>(view)?.ProgressLabel ?? ""));
            }
            if (element is ScrollView)
                checkBounds = false;
            if (element is Page && !(element is ContentPage))
                return;
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                Walk(child, text, origin, checkBounds);
        }

        static string Display(Picker picker, object item)
        {
            var label = new Label { BindingContext = item };
            label.SetBinding(Label.TextProperty, picker.ItemDisplayBinding);
            return label.Text;
        }

        static T Ancestor<T>(Element element) where T : Element
        {
            while (element != null && !(element is T))
                element = element.Parent;
            return (T)element;
        }

        static string FirstText(Element element)
        {
            if (element is Label label && !string.IsNullOrEmpty(label.Text))
                return label.Text;
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                var text = FirstText(child);
                if (text != null)
                    return text;
            }
            return null;
        }

        static string CellText(Cell cell)
        {
            switch (cell)
            {
                case TextCell textCell:
                    return textCell.Text + (string.IsNullOrEmpty(textCell.Detail) ? "" : " - " + textCell.Detail);
                case SwitchCell switchCell:
                    return switchCell.Text + (switchCell.On ? " on" : " off");
                case ViewCell viewCell:
                    var texts = new List<string>();
                    Texts(viewCell.View, texts);
                    return string.Join(" | ", texts);
                default:
                    return cell.BindingContext?.ToString();
            }
        }

        static void Texts(Element element, List<string> texts)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            if (element is Label label && !string.IsNullOrEmpty(label.Text))
                texts.Add(label.Text);
            foreach (var child in ((IElementController)element).LogicalChildren)
                Texts(child, texts);
        }

        Target Find(string what)
        {
            if (int.TryParse(what, out int number) && number >= 1 && number <= targets.Count)
                return targets[number - 1];
            return targets.FirstOrDefault(t => string.Equals(t.Name, what, StringComparison.OrdinalIgnoreCase))
                ?? targets.FirstOrDefault(t => t.Name.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0)
                ?? targets.FirstOrDefault(t => t.Kind == what.ToLowerInvariant())
                ?? throw new ArgumentException($"nothing on the screen is called {what}");
        }

        /// <summary>
        /// Carries out one command line and returns the screen after it (or the help).
        /// </summary>
        public string Do(string line)
        {
            var words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return Screen();
            string rest = words.Length > 1 ? words[1].Trim() : "";
            // Each command finds its item on the screen as last printed.
            if (targets.Count == 0)
                Screen();
            switch (words[0].ToLowerInvariant())
            {
                case "tap": Platform.Invoke(() => Tap(Find(rest))); break;
                // The whole text is set in one step, so TextChanged fires once with the final
                // value, and Completed follows at once. Typing on a device changes the text key by
                // key and sends Completed only on the return key.
                case "type": WithValue(rest, (t, v) => { var entry = (Entry)t.Element; entry.Text = v; entry.SendCompleted(); }); break;
                case "toggle": Platform.Invoke(() => { var s = (Switch)Find(rest).Element; s.IsToggled = !s.IsToggled; }); break;
                case "set": WithValue(rest, Set); break;
                case "drag": Drag(rest); break;
                case "answer": Platform.Invoke(() => Answer(rest)); break;
                case "back": Platform.Invoke(Back); break;
                case "menu": Platform.Invoke(() => Menu().IsPresented = true); break;
                case "sleep": Platform.Invoke(() => App.SendSleep()); break;
                case "resume": Platform.Invoke(() => App.SendResume()); break;
                case "theme": Platform.Invoke(() => DeviceTheme(rest)); break;
                case "wait": Thread.Sleep((int)(double.Parse(rest) * 1000)); break;
                case "show": break;
                default: return Help;
            }
            Settle(400);
            return Screen();
        }

        public const string Help =
@"commands (N = an item's number, its text or its kind):
  tap N | type N TEXT | toggle N | set N VALUE (slider, stepper, picker) | drag N X1 Y1 X2 Y2
  answer BUTTON | back | menu (opens it) | sleep | resume | theme dark|light|none | wait SECONDS | show | quit";

        void WithValue(string rest, Action<Target, string> action)
        {
            var parts = rest.Split(new[] { ' ' }, 2);
            Platform.Invoke(() => action(Find(parts[0]), parts.Length > 1 ? parts[1] : ""));
        }

        void Tap(Target target)
        {
            switch (target.Element)
            {
                case MenuItem item:
                    ((IMenuItemController)item).Activate();
                    break;
                case TabbedPage tabs:
                    tabs.CurrentPage = (Page)target.Item;
                    break;
                case ListView list:
                    var cell = (Cell)target.Item;
                    list.NotifyRowTapped(list.TemplatedItems.IndexOf(cell), cell);
                    // The tap also reaches the tap gestures of the views that cover the row.
                    if (cell is ViewCell row)
                        foreach (var view in new[] { row.View }.Concat(row.View.Descendants().OfType<View>()))
                            foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                                tap.SendTapped(view);
                    break;
                case Button button:
                    // The three events come at once with no hold between Pressed and Released. So
                    // a RepeatImageButton tapped here runs its command once, through Clicked; its
                    // 200 ms timer finds held already false.
                    button.SendPressed();
                    button.SendReleased();
                    button.SendClicked();
                    break;
                case ImageButton imageButton:
                    imageButton.SendPressed();
                    imageButton.SendReleased();
                    imageButton.SendClicked();
                    break;
                case View view:
                    foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                        tap.SendTapped(view);
                    break;
            }
        }

        void Set(Target target, string value)
        {
            switch (target.Element)
            {
                case Slider slider:
                    ((ISliderController)slider).SendDragStarted();
                    // The value jumps in a single step between drag start and drag end, so
                    // ValueChanged fires once. A finger's drag raises it for each position on the
                    // way.
                    slider.Value = double.Parse(value);
                    ((ISliderController)slider).SendDragCompleted();
                    break;
                case Stepper stepper:
                    stepper.Value = double.Parse(value);
                    break;
                default:
                    Choose(target, value);
                    break;
            }
        }

        void Choose(Target target, string value)
        {
            var picker = (Picker)target.Element;
            var choices = picker.Items.Count > 0 ? picker.Items.ToList() : picker.ItemsSource.Cast<object>().Select(i => picker.ItemDisplayBinding != null ? Display(picker, i) : i?.ToString()).ToList();
            int found = choices.FindIndex(c => string.Equals(c, value, StringComparison.OrdinalIgnoreCase));
            picker.SelectedIndex = found >= 0 ? found : int.Parse(value);
        }

        /// <summary>Presses at (x1,y1), moves to (x2,y2) in ten steps and lets go, through the touch effect.</summary>
        void Drag(string rest)
        {
            var parts = rest.Split(' ');
            var target = Platform.Invoke(() => Find(parts[0]));
            var view = target.Element;
            var effect = ((View)view).Effects.OfType<TouchEffect>().First();
            double x1 = double.Parse(parts[1]), y1 = double.Parse(parts[2]), x2 = double.Parse(parts[3]), y2 = double.Parse(parts[4]);
            // A finger's moves come at the screen's own pace. This sends a press, exactly ten
            // moves along a straight line and a release, all with id 1. For example, a drag from
            // (0,0) to (100,50) moves through (10,5), (20,10) and so on up to (100,50).
            Platform.Invoke(() => effect.OnTouchAction(view, new TouchActionEventArgs(1, TouchActionType.Pressed, new Point(x1, y1), true)));
            for (int step = 1; step <= 10; step++)
                Platform.Invoke(() => effect.OnTouchAction(view, new TouchActionEventArgs(1, TouchActionType.Moved,
                    new Point(x1 + (x2 - x1) * step / 10, y1 + (y2 - y1) * step / 10), true)));
            Platform.Invoke(() => effect.OnTouchAction(view, new TouchActionEventArgs(1, TouchActionType.Released, new Point(x2, y2), false)));
        }

        void Answer(string button)
        {
            if (sheets.Count > 0)
            {
                var sheet = sheets[sheets.Count - 1];
                sheets.Remove(sheet);
                // Any text becomes the sheet's result, even text that no button shows. On a device
                // the result is the text of the button that was tapped.
                sheet.SetResult(button);
            }
            else if (alerts.Count > 0)
            {
                var alert = alerts[alerts.Count - 1];
                alerts.Remove(alert);
                // Any answer other than the accept text, compared without regard to case, gives
                // false. A device alert offers only its shown buttons.
                alert.SetResult(string.Equals(button, alert.Accept, StringComparison.OrdinalIgnoreCase));
            }
            else
                throw new ArgumentException("no alert or action sheet is open");
        }

        void Back()
        {
            var master = App.MainPage is NavigationPage root ? root.CurrentPage as MasterDetailPage : null;
            if (master != null && master.IsPresented && App.MainPage.Navigation.ModalStack.Count == 0)
            {
                master.IsPresented = false;
                return;
            }
            if (App.MainPage.Navigation.ModalStack.Count > 0)
            {
                App.MainPage.Navigation.PopModalAsync();
                return;
            }
            NavigationPage innermost = null;
            for (Page page = App.MainPage; page != null;)
            {
                if (page is NavigationPage navigation)
                {
                    if (navigation.StackDepth > 1)
                        innermost = navigation;
                    page = navigation.CurrentPage;
                }
                else
                    page = (page as MasterDetailPage)?.Detail;
            }
            if (innermost == null)
                throw new ArgumentException("there is no page to go back from");
            innermost.PopAsync();
        }

        MasterDetailPage Menu()
        {
            for (Page page = App.MainPage; page != null; page = (page as NavigationPage)?.CurrentPage)
                if (page is MasterDetailPage master)
                    return master;
            throw new ArgumentException("this page has no menu");
        }

        void DeviceTheme(string theme)
        {
            Environment.SetEnvironmentVariable("PHONE_THEME", theme);
            App.TriggerThemeChanged(new AppThemeChangedEventArgs(Platform.RequestedTheme));
        }
    }
}
