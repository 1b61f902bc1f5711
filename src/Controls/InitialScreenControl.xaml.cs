/*
 * WPF user control code-behind whose only logic is building its content from the paired XAML
 * markup.
 */
using System.Windows.Controls;
using System.Windows;
using LorveLin.Web;
using System.Windows.Media.Animation;
using LorveLin.Storing;

namespace LorveLin.Controls
{
    public partial class InitialScreenControl : UserControl
    {
        #region c-tor/d-tor

        public InitialScreenControl()
        {
            // Loads the XAML-defined content; named elements stay null until this call runs.
            InitializeComponent();
        }

        #endregion
    }
}
