/*
 * Opens a read-only, topmost window whose grid lists the items loaded from an APL ini file.
 */
namespace GeneralUI
{
    using APLBrowser;
    using APLBrowser.UserControls;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;

    public partial class AplBrowserWin : Window
    {
        public AplBrowserWin()
        {
            this.InitializeComponent();
        }

        public static AplBrowserWin ShowApl(string aplFileName)
        {
            AplBrowserWin w = new AplBrowserWin();
            IList<APLItemExtended> items = APLItemExtended.LoadAPLItemExtendedsFromIni(aplFileName);
            w._aplGrid.Append(items);
            w._aplGrid.AllowEditing = false;
            w.Show();
            // Topmost is set after Show, so the window is already open when it is raised above
            // others, and the caller gets it back still open.
            w.Topmost = true;
            return w;
        }     
    }
}
