/*
 * Window whose constructor only loads its XAML-defined layout.
 */
using System.Windows;

namespace WPFPasterEditor
{
    public partial class BatchPrintPage : Window
    {
        public BatchPrintPage()
        {
            InitializeComponent();
        }
    }
}
