/*
 * Code-behind for a WPF window; the constructor only loads its XAML.
 */
using System.Windows;

namespace torvebex.Views
{
    public partial class LoginView : Window
    {
        public LoginView()
        {
            InitializeComponent();
        }
    }
}
