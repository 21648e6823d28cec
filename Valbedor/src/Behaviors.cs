/*
 * These Xamarin.Forms behaviours attach to an Entry or a View and hook its events on attach and
 * unhook them on detach. The two validators keep a bindable IsValid in step with the entry's text.
 * They compute it once when attached and again on every TextChanged. The event-to-command
 * behaviour finds the named event by reflection and hooks a private method to it. Each time the
 * event is raised, that method forwards it to Command. A subclass can gate the sending through the
 * virtual CanSend, which the check variant binds to a property.
 */
using System;
using System.Net;
using System.Reflection;
using System.Windows.Input;
using Xamarin.Forms;

namespace Valbedor
{
    /// <summary>
    /// Valid while the entry holds any text other than blanks.
    /// </summary>
    public class NullValidatorBehavior : Behavior<Entry>
    {
        /// <summary>
        /// Stays false until OnAttachedTo computes it from the entry's text.
        /// </summary>
        public static readonly BindableProperty IsValidProperty =
            BindableProperty.Create(nameof(IsValid), typeof(bool), typeof(NullValidatorBehavior), false);

        public bool IsValid
        {
            get => (bool)GetValue(IsValidProperty);
            private set => SetValue(IsValidProperty, value);
        }

        protected override void OnAttachedTo(Entry entry)
        {
            base.OnAttachedTo(entry);
            entry.TextChanged += OnTextChanged;
            // Computed on attach as well, so an entry that already holds text is valid before any
            // edit. Text made only of blanks, such as "  ", counts as empty.
            IsValid = !string.IsNullOrWhiteSpace(entry.Text);
        }

        protected override void OnDetachingFrom(Entry entry)
        {
            entry.TextChanged -= OnTextChanged;
            base.OnDetachingFrom(entry);
        }

        void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            IsValid = !string.IsNullOrWhiteSpace(e.NewTextValue);
        }
    }

    /// <summary>
    /// Valid while the entry holds a dotted IPv4 address of four numbers 0 to 255.
    /// </summary>
    public class IPAddressValidatorBehaviour : Behavior<Entry>
    {
        public static readonly BindableProperty IsValidProperty =
            BindableProperty.Create(nameof(IsValid), typeof(bool), typeof(IPAddressValidatorBehaviour), false);

        public bool IsValid
        {
            get => (bool)GetValue(IsValidProperty);
            private set => SetValue(IsValidProperty, value);
        }

        protected override void OnAttachedTo(Entry entry)
        {
            base.OnAttachedTo(entry);
            entry.TextChanged += OnTextChanged;
            IsValid = Check(entry.Text);
        }

        protected override void OnDetachingFrom(Entry entry)
        {
            entry.TextChanged -= OnTextChanged;
            base.OnDetachingFrom(entry);
        }

        void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            IsValid = Check(e.NewTextValue);
        }

        static bool Check(string text)
        {
            var parts = (text ?? "").Split('.');
            if (parts.Length != 4)
                return false;
            foreach (var part in parts)
                if (part.Length == 0 || part.Length > 3 || !byte.TryParse(part, out _))
                    return false;
            return true;
        }
    }

    /// <summary>
    /// Runs Command with CommandParameter whenever the attached view raises the event named by
    /// EventName. The behaviour takes the view's binding context so its bindings resolve there.
    /// </summary>
    public class EventToCommandBehavior : Behavior<View>
    {
        public static readonly BindableProperty EventNameProperty =
            BindableProperty.Create(nameof(EventName), typeof(string), typeof(EventToCommandBehavior));
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));
        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(EventToCommandBehavior));

        View view;
        Delegate handler;
        EventInfo eventInfo;

        public string EventName
        {
            get => (string)GetValue(EventNameProperty);
            set => SetValue(EventNameProperty, value);
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        protected override void OnAttachedTo(View bindable)
        {
            base.OnAttachedTo(bindable);
            view = bindable;
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += OnBindingContextChanged;
            // EventName is read only here, on attach, so it must already be set and later changes
            // have no effect. A name that is not an event of the view's type throws
            // ArgumentException.
            eventInfo = bindable.GetType().GetRuntimeEvent(EventName)
                ?? throw new ArgumentException($"EventToCommandBehavior: {EventName} is no event of {bindable.GetType().Name}");
            // OnEvent is bound to this instance and converted to the event's own handler type.
            // This works for any handler whose second argument derives from EventArgs, because
            // OnEvent takes plain object and EventArgs.
            handler = typeof(EventToCommandBehavior).GetTypeInfo().GetDeclaredMethod(nameof(OnEvent)).CreateDelegate(eventInfo.EventHandlerType, this);
            eventInfo.AddEventHandler(bindable, handler);
        }

        protected override void OnDetachingFrom(View bindable)
        {
            // eventInfo is null if attaching threw before the lookup succeeded, and then there is
            // no handler to remove.
            eventInfo?.RemoveEventHandler(bindable, handler);
            bindable.BindingContextChanged -= OnBindingContextChanged;
            view = null;
            base.OnDetachingFrom(bindable);
        }

        void OnBindingContextChanged(object sender, EventArgs e)
        {
            // view is cleared on detach, but this handler is removed before that, so it only runs
            // while the behaviour is attached.
            BindingContext = view.BindingContext;
        }

        /// <summary>
        /// Checked before Command.CanExecute. The CanExecute check gets the same parameter that
        /// Execute will get.
        /// </summary>
        protected virtual bool CanSend => true;

        void OnEvent(object sender, EventArgs e)
        {
            if (CanSend && Command != null && Command.CanExecute(CommandParameter))
                Command.Execute(CommandParameter);
        }
    }

    /// <summary>
    /// EventToCommandBehavior that sends only while CanSendCommand is true.
    /// </summary>
    public class EventToCommandCheckBehavior : EventToCommandBehavior
    {
        /// <summary>
        /// Defaults to true, so until CanSendCommand is bound or set to false this sends just like
        /// its base.
        /// </summary>
        public static readonly BindableProperty CanSendCommandProperty =
            BindableProperty.Create(nameof(CanSendCommand), typeof(bool), typeof(EventToCommandCheckBehavior), true);

        public bool CanSendCommand
        {
            get => (bool)GetValue(CanSendCommandProperty);
            set => SetValue(CanSendCommandProperty, value);
        }

        protected override bool CanSend => CanSendCommand;
    }
}
