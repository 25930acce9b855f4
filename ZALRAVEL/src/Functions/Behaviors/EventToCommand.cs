/*
 * Turns any named view event into a command run. Register finds the public event by reflection,
 * builds a delegate of its exact handler type over OnEvent and subscribes it. Unregister removes
 * that same delegate on detach or when EventName changes. The behavior copies the view's
 * BindingContext and follows its changes, so Command bindings resolve against the view's data.
 */
using System;
using System.Reflection;
using System.Windows.Input;
using Xamarin.Forms;

namespace ZALRAVEL.Functions.Behaviors
{
    /// <summary>
    /// Runs Command when the attached view raises the event named EventName; the command binds against the
    /// view's binding context.
    /// </summary>
    public class EventToCommand : Behavior<View>
    {
        public static readonly BindableProperty EventNameProperty =
            BindableProperty.Create(nameof(EventName), typeof(string), typeof(EventToCommand), null, propertyChanged: OnEventNameChanged);

        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommand));

        private View _View;
        private Delegate _Handler;
        private EventInfo _Event;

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

        protected override void OnAttachedTo(View view)
        {
            base.OnAttachedTo(view);
            _View = view;
            // Behaviors do not take the view's binding context on their own, hence this copy and
            // the handler that keeps it current.
            BindingContext = view.BindingContext;
            view.BindingContextChanged += OnViewBindingContextChanged;
            Register(EventName);
        }

        protected override void OnDetachingFrom(View view)
        {
            Unregister();
            view.BindingContextChanged -= OnViewBindingContextChanged;
            _View = null;
            base.OnDetachingFrom(view);
        }

        private void OnViewBindingContextChanged(object sender, EventArgs e) => BindingContext = _View.BindingContext;

        private static void OnEventNameChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var behavior = (EventToCommand)bindable;
            // Before attaching, the new name is only stored; OnAttachedTo registers it later.
            if (behavior._View == null) return;
            behavior.Unregister();
            behavior.Register((string)newValue);
        }

        private void Register(string eventName)
        {
            if (string.IsNullOrEmpty(eventName) || _View == null) return;
            // Unknown names fail loudly, e.g. 'Clickd' on an Entry throws ArgumentException at
            // attach time.
            _Event = _View.GetType().GetRuntimeEvent(eventName) ?? throw new ArgumentException($"EventToCommand: no event '{eventName}' on {_View.GetType().Name}");
            MethodInfo fire = typeof(EventToCommand).GetTypeInfo().GetDeclaredMethod(nameof(OnEvent));
            // OnEvent's (object, object) signature fits any handler type whose arguments are
            // reference types, so one method serves every event.
            _Handler = fire.CreateDelegate(_Event.EventHandlerType, this);
            _Event.AddEventHandler(_View, _Handler);
        }

        private void Unregister()
        {
            // Removal needs the same delegate instance and view, which is why both are kept in
            // fields.
            if (_Event != null && _Handler != null) _Event.RemoveEventHandler(_View, _Handler);
            _Event = null;
            _Handler = null;
        }

        private void OnEvent(object sender, object eventArgs)
        {
            // Event arguments are dropped: the command is always queried and run with a null
            // parameter.
            if (Command != null && Command.CanExecute(null))
                Command.Execute(null);
        }
    }
}
