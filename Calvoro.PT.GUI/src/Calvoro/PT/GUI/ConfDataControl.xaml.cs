/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Calvoro.PT.GUI
{
    public partial class ConfDataControl : UserControl
    {
        public ConfDataControl()
        {
            InitializeComponent();
        }
    }
}
