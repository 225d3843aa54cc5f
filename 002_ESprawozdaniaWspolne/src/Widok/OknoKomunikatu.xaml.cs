using System.Windows;
using System.Windows.Threading;

namespace ESprawozdania.Wspolne.Widok
{
    /// <summary>
    /// Interaction logic for OknoKomunikatu.xaml
    /// </summary>
    public partial class OknoKomunikatu : Window
    {
        /// <summary>
        /// Builds the window from its XAML layout; sizes to content height at a fixed width of 500.
        /// </summary>
        public OknoKomunikatu()
        {
            InitializeComponent();
        }
    }
}
