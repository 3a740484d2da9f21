// Stands in for Caliburn.Micro's ViewLocator and ViewModelBinder (package Caliburn.Micro, not served):
// finds the view of a view model by name (Foo.ViewModels.BarViewModel -> Foo.Views.BarView) and binds it.
using System.Windows;
using System.Windows.Controls;

namespace Caliburn.Micro
{
    public static class ViewLocator
    {
        /// <summary>
        /// Creates the view for the model, or a text naming the missing view type.
        /// </summary>
        public static UIElement LocateForModel(object model)
        {
            var modelType = model.GetType();
            var viewName = modelType.FullName.Replace(".ViewModels.", ".Views.");
            if (viewName.EndsWith("ViewModel"))
            {
                viewName = viewName.Substring(0, viewName.Length - "Model".Length);
            }
            var viewType = modelType.Assembly.GetType(viewName);
            if (viewType == null)
            {
                return new TextBlock { Text = "Cannot find view for " + modelType.FullName };
            }
            return (UIElement)Activator.CreateInstance(viewType);
        }

        /// <summary>
        /// Makes the model the view's DataContext and tells a view-aware model about its view.
        /// </summary>
        public static void Bind(object model, UIElement view)
        {
            if (view is FrameworkElement element)
            {
                element.DataContext = model;
            }
            if (model is IViewAware viewAware)
            {
                viewAware.AttachView(view, null);
            }
        }
    }
}
