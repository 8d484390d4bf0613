/*
 * Lets the user gather files and folders into lFiles (through file and folder dialogs or drag and
 * drop) and edit that list, then run a duplicate search through the static DCT on a thread-pool
 * thread. Search splits the list into plain files and folders, has DCT expand the folders, then
 * has DCT hash every collected file while a UI timer polls DCT for progress. The Stop button
 * cancels both the shared token and DCT. A finished run shows PageResult in the main window's
 * frame, and a cancelled or failed one clears DCT. The same page also opens the settings,
 * registration and help.
 */
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DuplicatePhotoRemover {
    /// <summary>
    /// Логика взаимодействия для pageMain.xaml
    /// </summary>
    public partial class pageMain : Page {
        /// <summary>
        /// The user's chosen files and folders, bound to listFiles when the page loads; Search
        /// reads it and the list buttons, commands and drop handler change it.
        /// </summary>
        public FileItems lFiles = new FileItems();
        /// <summary>
        /// Exists only while a run is active: ButtonStart_Click creates it and disposes and nulls
        /// it when the run ends; ButtonStop_Click cancels it.
        /// </summary>
        private CancellationTokenSource cancellation;
        public pageMain() {
            InitializeComponent();
        }

        private async void ButtonStart_Click(object sender, RoutedEventArgs e) {
            var iscancel = false;
            buttonStart.IsEnabled = false;
            panelCancel.Visibility = Visibility.Visible;
            cancellation = new CancellationTokenSource();
            Task task = null;
            try {
                task = Task.Factory.StartNew(() => {
                    // Passing the token to StartNew as well means a cancel that fires before the
                    // task starts leaves it cancelled without running Search at all.
                    Search(cancellation.Token);
                }, cancellation.Token);
                await task;
            } catch (Exception err) {
                // The task is cancelled when the token fires before it starts, or when Search
                // throws OperationCanceledException for this token.
                if (task.IsCanceled) {
                    Globals.Report("Cancel");
                } else {
                    Globals.Report(err.ToString());
                }
                // A failed run ends like a cancelled one.
                iscancel = true;
            }
            // Runs whether the search finished, was cancelled or failed, so the page always
            // returns to its idle state with Start enabled and the cancel panel hidden.
            cancellation.Dispose();
            cancellation = null;
            GC.Collect();
            panelCancel.Visibility = Visibility.Hidden;
            buttonStart.IsEnabled = true;
            // A cancelled or failed run clears DCT. Otherwise the results page replaces this one in
            // the main window's frame.
            if (iscancel) {
                DCT.Clear();
            } else {
                var mainWindow = (MainWindow)Window.GetWindow(this);
                mainWindow.frameMain.Content = (new PageResult());
            }
        }
        private void ProgressShow(object sender, EventArgs e) {
            // The timer runs on this page's dispatcher, so this Invoke runs on the UI thread and
            // copies DCT's current count into the bar, whose Maximum Search set to the file count.
            this.Dispatcher.Invoke(() => progressBarSearch.Value = DCT.CurrentValue());
        }

        private void ButtonStop_Click(object sender, RoutedEventArgs e) {
            cancellation.Cancel();
            // Both are needed: the token stops the task, and DCT.Cancel stops the DCT work the
            // task is running.
            DCT.Cancel();
        }

        void Search(CancellationToken token) {
            Stopwatch sw = new Stopwatch();
            var folders = new List<string>();
            // The list is rebuilt on every run: dropped or picked files go in directly, and
            // folders are kept aside for DCT to expand.
            DCT.files.Clear();
            foreach (var finf in lFiles.Distinct()) {
                var fi = new FileInfo(finf.filename);
                if (fi.Attributes.HasFlag(FileAttributes.Directory)) {
                    folders.Add(fi.FullName);
                } else {
                    DCT.files.Add(fi.FullName);
                }
            }
            sw.Start();
            // The total is unknown until the folders are expanded, so the bar stays indeterminate
            // until Maximum can be set from DCT.files.Count.
            this.Dispatcher.Invoke(() => { progressBarSearch.IsIndeterminate = true; });
            // Read from the options on every run, so extensions changed in the settings window
            // apply to the next search.
            DCT.extensions = Globals.options.extensions.Where(ext => ext.isUsed).Select(ext => ext.extension).ToArray();
            DCT.GetAllFilesInFolders(folders, token);
            this.Dispatcher.Invoke(() => {
                progressBarSearch.IsIndeterminate = false;
                progressBarSearch.Maximum = DCT.files.Count;
            });

            // Created on the page's dispatcher, so its 100 ms ticks run on the UI thread while
            // CreateHashes runs on this worker thread.
            DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Background, this.Dispatcher)
            { Interval = TimeSpan.FromMilliseconds(100) };
            timer.Tick += new EventHandler(ProgressShow);
            timer.Start();
            try {
                DCT.CreateHashes(token);
            } finally {
                // A cancelled or failed run stops its timer too.
                sw.Stop();
                timer.Stop();
            }
            // Integer division gives whole seconds, rounded down: 2999 ms reports time=2.
            Globals.Report("time=" + sw.ElapsedMilliseconds / 1000);
        }
        private void Grid_Drop(object sender, DragEventArgs e) {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                // Only a string array of paths is added; a drop whose data is of another type is
                // ignored.
                if (e.Data.GetData(DataFormats.FileDrop) is string[] files) {
                    lFiles.AddItems(files);
                }
            }
        }
        private void Grid_DragOver(object sender, DragEventArgs e) {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                // DragEnter and DragOver both accept only file drops, shown as a copy, so
                // Grid_Drop sees only path lists.
                e.Effects = DragDropEffects.Copy;
            } else {
                e.Effects = DragDropEffects.None;
            }
        }
        private void Grid_DragEnter(object sender, DragEventArgs e) {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                e.Effects = DragDropEffects.Copy;
            } else {
                e.Effects = DragDropEffects.None;
            }
        }

        private void ButtonAddFiles_Click(object sender, RoutedEventArgs e) {
            // Configure open file dialog box
            var dlg = new OpenFileDialog {
                Multiselect = true,// Allow multiple files to be selected
            };
            string filter = "Images|";// Set filter for file extension and default file extension
            // The patterns come from DCT.extensions, joined with semicolons: extensions jpg and
            // png give "Images|*.jpg;*.png".
            filter += String.Join(";", DCT.extensions.Select(ext => "*." + ext));
            dlg.Filter = filter;

            // Display open file dialog box by calling ShowDialog method
            bool? outcome = dlg.ShowDialog();

            // Process open file dialog box results
            if (outcome == true) {
                // AddItems returns the paths it did not add, and they are listed in one message.
                var badFiles = lFiles.AddItems(dlg.FileNames);
                if (badFiles.Count > 0) {
                    MessageBox.Show(Globals.GetString("Folders/Files exists") + ":\n" + string.Join("\n", badFiles));
                }
                listFiles.Focus();
            }
        }

        private void ButtonAddFolders_Click(object sender, RoutedEventArgs e) {
            var dlg = new CommonOpenFileDialog {
                IsFolderPicker = true,
                Multiselect = true
            };
            CommonFileDialogResult result = dlg.ShowDialog();
            if (result == CommonFileDialogResult.Ok) {
                var badFiles = lFiles.AddItems(dlg.FileNames);
                if (badFiles.Count > 0) {
                    MessageBox.Show(Globals.GetString("Folders/Files exists") + ":\n" + string.Join("\n", badFiles));
                }
                listFiles.Focus();
            }
        }

        private void DeleteCommandHandler(object sender, ExecutedRoutedEventArgs e) {
            // The selection is copied first, because removing items from lFiles changes
            // SelectedItems while it is being enumerated.
            var arr = listFiles.SelectedItems.Cast<FileItem>().ToArray();
            foreach (var item in arr) {
                lFiles.Remove(item);
            }
        }
        private void DeleteCanExecuteHandler(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = (listFiles.SelectedItems.Count > 0);
        }
        private void SelectAllCanExecuteHandler(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = (!listFiles.Items.IsEmpty);
        }

        private void SelectAllExecuteHandler(object sender, ExecutedRoutedEventArgs e) {
            listFiles.SelectAll();
        }

        private void ButtonClearAll_Click(object sender, RoutedEventArgs e) {
            lFiles.Clear();
        }

        private void PageMain_Loaded(object sender, RoutedEventArgs e) {
            listFiles.DataContext = lFiles;
        }

        private void SliderTime_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            // Math.Round rounds halves to even, so 2.6 picks the string "tm3" and 2.5 picks "tm2".
            var t = (int)Math.Round(e.NewValue);
            textBlockTime.Text = Globals.GetString("tm" + t.ToString());
        }

        private void ButtonSettings_Click(object sender, RoutedEventArgs e) {
            var optsw = new OptionsWindow();
            optsw.ShowDialog();
        }

        private void ButtonRegister_Click(object sender, RoutedEventArgs e) {
            var regw = new RegistrationWindow();
            regw.ShowDialog();
            var w = Window.GetWindow(this);
            // Runs after the registration dialog closes, so the window title reflects any change
            // it made to isRegistered.
            w.Title = Globals.options.isRegistered ? Globals.GetString("Registered version") : Globals.GetString("Unregistered version");
        }

        private void ButtonHelp_Click(object sender, RoutedEventArgs e) {
            try {
                // Any exception from opening the help address is ignored, and the page stays as it
                // was.
                Process.Start(Globals.options.helpUrl);
            } catch {
            }
        }

    }
}
