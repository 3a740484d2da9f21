// Stands in for Caliburn.Micro's View.Model attached property (package Caliburn.Micro, not served):
// a ContentControl shows the located view of the model it is given, e.g. a conductor's ActiveItem.
using System.Windows;
using System.Windows.Controls;

namespace Caliburn.Micro
{
    public static class View
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.RegisterAttached(
            "Model", typeof(object), typeof(View), new PropertyMetadata(null, OnModelChanged));

        public static object GetModel(DependencyObject d)
        {
            return d.GetValue(ModelProperty);
        }

        public static void SetModel(DependencyObject d, object value)
        {
            d.SetValue(ModelProperty, value);
        }

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ContentControl host)
            {
                return;
            }
            var model = e.NewValue;
            if (model == null)
            {
                host.Content = null;
                return;
            }
            // A model shown before keeps its view, so a page keeps its state between visits.
            var view = (model as IViewAware)?.GetView() as UIElement;
            if (view == null || view is Window || (view is FrameworkElement element && element.Parent != null && element.Parent != host))
            {
                view = ViewLocator.LocateForModel(model);
                ViewLocator.Bind(model, view);
            }
            host.Content = view;
        }
    }
}
