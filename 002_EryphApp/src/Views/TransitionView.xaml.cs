/*
 * Code-behind for a user control that only loads its XAML content.
 */
using System.Windows.Controls;

namespace Eryph.App.Views
{
    public partial class TransitionView : UserControl
    {
        public TransitionView()
        {
            InitializeComponent();
        }
    }

}
