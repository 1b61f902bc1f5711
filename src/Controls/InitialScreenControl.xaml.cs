using System.Windows.Controls;
using LorveLin.UIControls;
using System.Windows;
using LorveLin.Web;
using System.Windows.Media.Animation;
using LorveLin.Storing;
using LorveLin.Helper;

namespace LorveLin.Controls
{
    public partial class InitialScreenControl : UserControl
    {
        #region c-tor/d-tor

        public InitialScreenControl()
        {
            InitializeComponent();
        }

        #endregion
    }
}
