/*
 * Code-behind for an options dialog that binds the shared Globals.options object to its controls
 * and edits it in place. On load it sets the data context and list sources, and fills each rule's
 * display name and rule text from localized strings. Later handlers add, remove or reorder entries
 * directly in the Globals.options collections. Rule and checkbox clicks and rule moves set
 * isModified; the protected-folder handlers shown here do not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DuplicatePhotoRemover
{
    /// <summary>
    /// Interaction logic for OptionsWindow.xaml
    /// </summary>
    public partial class OptionsWindow : System.Windows.Window
    {
        public OptionsWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {

                DataContext = Globals.options;
                listBoxExtensions.ItemsSource = Globals.options.extensions;
                listBoxProtectedFolders.ItemsSource = Globals.options.protecteFolders;
                // Rule id n reads names[2n] as its name and names[2n+1] as its rule text, so id 3
                // takes entries 6 and 7. An id past half the key count throws, and the catch below
                // reports it.
                var names= ORuleMark.keys.Select(s=> Globals.GetString(s)).ToArray();
                foreach (var rule in Globals.options.ruleMarks)
                {
                    int id = rule.id;
                    rule.name = names[id * 2];
                    rule.rule = names[id * 2 + 1];
                }
                listViewRules.ItemsSource = Globals.options.ruleMarks;
            }
            catch (Exception ex)
            {
                Globals.Report(ex.ToString());
            }
        }

        private void CheckBoxExtension_Click(object sender, RoutedEventArgs e)
        {
            try { Globals.options.isModified = true; } catch { }

        }
        private void ButtonDelete_Click(object sender, RoutedEventArgs e)
        {
            // The delete button's DataContext is the list row it sits in, so that row's OFile is
            // removed. It is null when the sender is not a Button or the row is not an OFile.
            var folder = (sender as Button)?.DataContext as OFile;
            if (folder != null)
            {
                _ = Globals.options.protecteFolders.Remove(folder);
            }
        }
        private void ButtonAddFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new CommonOpenFileDialog
            {
                IsFolderPicker = true,
                Multiselect = true
            };
            var ret = dialog.ShowDialog();
            if (CommonFileDialogResult.Ok == ret)
            {
                var source = Globals.options.protecteFolders;
                // Existing folder names come first, then the newly picked ones, with duplicates
                // dropped: existing {A} plus picked {A, B} gives {A, B}. The collection is then
                // cleared and rebuilt through OFile's conversion from a string.
                var folders = source.Select(f1 => f1.folderName).Union(dialog.FileNames).Distinct().ToArray();
                source.Clear();
                foreach (var fold in folders)
                {
                    source.Add((OFile)fold);
                }
            }
            _ = listBoxProtectedFolders.Focus();
        }

        private void DeleteCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            // The selection is copied to an array first, because each removal changes
            // SelectedItems while it would otherwise be enumerated.
            var folders = listBoxProtectedFolders.SelectedItems.Cast<OFile>().ToArray();
            foreach (var fold in folders)
            {
                _ = Globals.options.protecteFolders.Remove(fold);
            }
        }
        private void DeleteCanExecuteHandler(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = listBoxProtectedFolders.SelectedItems.Count > 0;
        }
        private void SelectAllCanExecuteHandler(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !listBoxProtectedFolders.Items.IsEmpty;
        }
        private void SelectAllExecuteHandler(object sender, ExecutedRoutedEventArgs e)
        {
            listBoxProtectedFolders.SelectAll();
        }

        private void CheckBoxRule_Click(object sender, RoutedEventArgs e)
        {
            Globals.options.isModified = true;
        }

        private void ButtonUp_Click(object sender, RoutedEventArgs e)
        {
            // SelectedIndex is -1 with nothing selected, so this test skips both that case and the
            // top row.
            int ind = listViewRules.SelectedIndex;
            if (ind > 0)
            {
                var val = Globals.options.ruleMarks[ind];
                Globals.options.ruleMarks[ind] = Globals.options.ruleMarks[ind - 1];
                Globals.options.ruleMarks[ind - 1] = val;
                Globals.options.isModified = true;
                listViewRules.SelectedIndex = ind - 1;
                _ = listViewRules.Focus();
            }
        }

        private void ButtonDown_Click(object sender, RoutedEventArgs e)
        {
            int ind = listViewRules.SelectedIndex;
            // Both the bottom row and an empty selection (-1) are skipped.
            if (ind >= 0 && ind < Globals.options.ruleMarks.Count - 1)
            {
                var val = Globals.options.ruleMarks[ind];
                Globals.options.ruleMarks[ind] = Globals.options.ruleMarks[ind + 1];
                Globals.options.ruleMarks[ind + 1] = val;
                Globals.options.isModified = true;
                listViewRules.SelectedIndex = ind + 1;
            }
        }
    }
}
