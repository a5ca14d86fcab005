// Stand-in for the APL list grid control of the automation system, which is not shipped: a WPF
// grid that lists the items of an .apl playout list, read in the INI format of the AplFileManager
// stand-in (one [section] an item).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AplFileManager;

namespace APLBrowser
{
    /// <summary>
    /// One item of a playout list, as the grid shows it.
    /// </summary>
    public class APLItemExtended
    {
        public int Globalid { get; set; }
        public string SourcePath { get; set; }
        public string FilePath { get; set; }
        public bool Downloaded { get; set; }

        public static IList<APLItemExtended> LoadAPLItemExtendedsFromIni(string aplFileName)
        {
            return AplFile.Load(aplFileName).AplItems.Select(item => new APLItemExtended
            {
                Globalid = item.Globalid,
                SourcePath = item.SourcePath,
                FilePath = item.FilePath,
                Downloaded = item.Downloaded
            }).ToList();
        }
    }
}

namespace APLBrowser.UserControls
{
    /// <summary>
    /// A grid of playout-list items, one column a property.
    /// </summary>
    public class APLGrid : System.Windows.Controls.DataGrid
    {
        private readonly ObservableCollection<APLItemExtended> _items = new ObservableCollection<APLItemExtended>();

        public APLGrid()
        {
            ItemsSource = _items;
        }

        public bool AllowEditing
        {
            get { return !IsReadOnly; }
            set { IsReadOnly = !value; }
        }

        public void Append(IEnumerable<APLItemExtended> items)
        {
            foreach (APLItemExtended item in items)
                _items.Add(item);
        }
    }
}
