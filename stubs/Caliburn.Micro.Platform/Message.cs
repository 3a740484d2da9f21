// Stands in for Caliburn.Micro's Message.Attach (package Caliburn.Micro, not served): calls a view
// model method when a control raises an event. Text: "[Event Name] = [Action Method(args)]", several
// joined by ';'; a bare "Method(args)" listens to Click. Arguments: $source (the control),
// $dataContext, $eventArgs, or a literal ('text' or a number) converted to the parameter's type.
using System.ComponentModel;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace Caliburn.Micro
{
    public static class Message
    {
        public static readonly DependencyProperty AttachProperty = DependencyProperty.RegisterAttached(
            "Attach", typeof(string), typeof(Message), new PropertyMetadata(null, OnAttachChanged));

        private static readonly Regex MessagePattern = new Regex(
            @"^\s*(?:\[\s*Event\s+(?<event>\w+)\s*\]\s*=\s*\[\s*Action\s+(?<action>[^\]]+)\]|(?<action>[^\[\]]+))\s*$");

        public static string GetAttach(DependencyObject d)
        {
            return (string)d.GetValue(AttachProperty);
        }

        public static void SetAttach(DependencyObject d, string value)
        {
            d.SetValue(AttachProperty, value);
        }

        private static void OnAttachChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is not string text)
            {
                return;
            }
            foreach (var part in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var match = MessagePattern.Match(part);
                if (!match.Success)
                {
                    throw new FormatException("Cannot read message: " + part);
                }
                // A part with no [Event ...] always listens to Click here, while Caliburn.Micro
                // takes the default event its conventions give the control's type.
                var eventName = match.Groups["event"].Success ? match.Groups["event"].Value : "Click";
                var eventInfo = d.GetType().GetEvent(eventName)
                    ?? throw new ArgumentException($"{d.GetType().Name} has no event {eventName}");
                var trigger = new Trigger(d, match.Groups["action"].Value.Trim());
                var handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, trigger, typeof(Trigger).GetMethod(nameof(Trigger.Fire)));
                eventInfo.AddEventHandler(d, handler);
            }
        }

        private class Trigger
        {
            private readonly DependencyObject _source;
            private readonly string _method;
            private readonly string[] _arguments;

            public Trigger(DependencyObject source, string action)
            {
                _source = source;
                var open = action.IndexOf('(');
                _method = open < 0 ? action : action.Substring(0, open).Trim();
                _arguments = open < 0
                    ? Array.Empty<string>()
                    : action.Substring(open + 1, action.LastIndexOf(')') - open - 1)
                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            }

            public void Fire(object sender, EventArgs eventArgs)
            {
                // The first DataContext up the tree that has the method handles the message.
                for (var node = _source; node != null; node = Parent(node))
                {
                    // Only DataContexts are searched and no Can-prefixed guard is checked, while
                    // Caliburn.Micro disables the control when such a guard returns false.
                    var target = (node as FrameworkElement)?.DataContext ?? (node as FrameworkContentElement)?.DataContext;
                    var method = target?.GetType().GetMethods()
                        .FirstOrDefault(m => m.Name == _method && m.GetParameters().Length == _arguments.Length);
                    if (method == null)
                    {
                        continue;
                    }
                    var parameters = method.GetParameters();
                    var values = new object[_arguments.Length];
                    for (var i = 0; i < values.Length; i++)
                    {
                        values[i] = Resolve(_arguments[i], parameters[i].ParameterType, eventArgs);
                    }
                    // Only a returned Task is awaited, while Caliburn.Micro also runs a returned
                    // IResult or IEnumerable<IResult> as a coroutine.
                    if (method.Invoke(target, values) is Task task)
                    {
                        Observe(task);
                    }
                    return;
                }
                throw new MissingMethodException($"No DataContext has a method {_method} with {_arguments.Length} parameter(s)");
            }

            private object Resolve(string argument, Type type, EventArgs eventArgs)
            {
                switch (argument.ToLowerInvariant())
                {
                    case "$source":
                        return _source;
                    case "$datacontext":
                        return (_source as FrameworkElement)?.DataContext;
                    case "$eventargs":
                        return eventArgs;
                }
                // Any other argument is read as a literal, while Caliburn.Micro reads a bare name
                // as an element name and binds to that element's property.
                var literal = argument.Trim('\'');
                return type == typeof(string) || type == typeof(object)
                    ? literal
                    : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(literal);
            }

            private static DependencyObject Parent(DependencyObject node)
            {
                return node is Visual ? VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
            }

            /// <summary>
            /// Lets an exception of the awaited method reach the dispatcher's unhandled-exception handler.
            /// </summary>
            private static async void Observe(Task task)
            {
                await task;
            }
        }
    }
}
