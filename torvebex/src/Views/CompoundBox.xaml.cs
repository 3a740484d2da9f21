/*
 * User control that shows a titled value on a coloured box. Title, Value and BoxBackgroundColor
 * are dependency properties, so XAML can bind or style them, and the CLR wrappers only forward to
 * GetValue and SetValue.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace torvebex.Views
{
    /// <summary>
    /// Interaction logic for CompoundBox.xaml
    /// </summary>
    public partial class CompoundBox : UserControl
    {

        /// <summary>
        /// Defaults to an empty string, so an unset title or value shows as blank rather than null.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(CompoundBox), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(string), typeof(CompoundBox), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Falls back to the shared white brush when no background is given.
        /// </summary>
        public static readonly DependencyProperty BoxBackgroundColorProperty = DependencyProperty.Register(
            nameof(BoxBackgroundColor), typeof(Brush), typeof(CompoundBox), new PropertyMetadata(Brushes.White));


        public CompoundBox()
        {
            InitializeComponent();
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Value
        {
            get => (string)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public Brush BoxBackgroundColor
        {
            get => (Brush)GetValue(BoxBackgroundColorProperty);
            set => SetValue(BoxBackgroundColorProperty, value);
        }
    }
}
