/*
 * Lists the given .rfa paths by file name only and lets the user pick one; confirming stores the
 * chosen full path in SelectedFile and closes with DialogResult true.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace PelnoTia.Addin.Windows
{
    public partial class ZipFamilySelectionWindow : Window
    {
        private readonly List<string> _rfaFiles;

        public string SelectedFile { get; private set; }

        public ZipFamilySelectionWindow(List<string> rfaFiles)
        {
            InitializeComponent();
            _rfaFiles = rfaFiles;
            FamilyList.ItemsSource = rfaFiles.Select(Path.GetFileName).ToList();
            FamilyList.SelectedIndex = 0;
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            if (FamilyList.SelectedIndex < 0)
                return;

            // ItemsSource keeps the order of _rfaFiles, so the list index also picks the full
            // path.
            SelectedFile = _rfaFiles[FamilyList.SelectedIndex];
            DialogResult = true;
        }
    }
}
