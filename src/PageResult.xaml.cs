/*
 * Groups look-alike pictures using per-file data held in DCT's parallel arrays, lets the user mark
 * extra copies, and sends marked files to the recycle bin. On first load, FindSimilar compares
 * every pair of indexes, keeps pairs that fall within the hash, time and GPS limits from
 * Globals.options, and joins them into numbered groups of VFile items in groupFind, which the list
 * displays. Selecting a file decodes it for the preview and the metadata table. Auto mark sorts
 * each group by the chosen rules and marks every file but the first. Delete runs on a worker task,
 * removes each deleted item from its group on the dispatcher thread, and a timer updates the
 * progress bar meanwhile. VFile.id is a position in DCT's arrays, so those arrays must stay
 * aligned while the page is in use.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.VisualBasic.FileIO;

namespace DuplicatePhotoRemover
{
    public partial class PageResult : Page
    {
        public PageResult()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Filled only by FindSimilar and then shared by the list binding, auto mark, unmark and
        /// delete; deletion removes items from the inner listFile collections but never removes
        /// whole groups.
        /// </summary>
        private readonly ObservableCollection<ListVFile> groupFind = new ObservableCollection<ListVFile>();

        private void FindSimilar()
        {
            // Each option is an index into a fixed table, and a table value of 0 turns that filter
            // off; for example, timeInterval 7 picks m * 30 = 1800, and GPSdistance 3 picks 20.
            var maxDistance = (ulong)Globals.options.matchingLevel;
            const ulong h = 60 * 60;
            const ulong m = 60;
            ulong[] intervals = { 0, h * 24, h * 12, h * 6, h * 3, h * 2, h, m * 30, m * 10, m * 5, m * 2, m, 30, 10, 5, 3, 2, 1 };
            var timeDist = intervals[Globals.options.timeInterval];

            ulong[] distances = { 0, 100, 50, 20, 10, 5, 2, 1 };
            var gpsDist = distances[Globals.options.GPSdistance];

            var pairs = new List<PairsT>();
            try
            {
                // Each i only looks at j greater than i, so every unordered pair is tested once.
                // Because rows run in parallel, pairs arrive in no fixed order, and the group
                // numbers can differ between runs.
                Parallel.For(0, DCT.files.Count, i =>
                {
                    for (var j = i + 1; j < DCT.files.Count; j++)
                    {
                        var dist = DCT.HammingDistance(DCT.hashes[i], DCT.hashes[j]);
                        if (dist <= maxDistance)
                        {
                            // similar
                            if (timeDist != 0)
                            {
                                // A date of 0 on either file drops the pair whenever the time
                                // filter is on, so undated files never group while it is active.
                                if (DCT.dates[i] == 0 || DCT.dates[j] == 0)
                                    continue;
                                var seconds = Math.Abs((int)(DCT.dates[i] - DCT.dates[j]));
                                if (timeDist < (uint)seconds)
                                    continue;
                            }
                            if (gpsDist != 0)
                            {
                                // The pair is skipped when latitudes[i] or longitudes[j] is above
                                // 360; otherwise the value from Distance2Points is compared with
                                // the chosen limit.
                                if (DCT.latitudes[i] > 360 || DCT.longitudes[j] > 360)
                                    continue;
                                var meters = DCT.Distance2Points(i, j);
                                if (gpsDist < meters)
                                    continue;
                            }
                            // The list is shared by all parallel iterations, so every Add is made
                            // under this lock.
                            lock (pairs)
                                pairs.Add(new PairsT { left = i, right = j, distance = dist });
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // An exception inside the loop is reported and any pairs already collected are
                // still grouped.
                Globals.Report(ex.ToString());
            }
            // Pairs are merged into groups. Each index maps to the set it joined: the left file's
            // set if it has one, else the right file's, else a new set holding both. When both have
            // sets, the right file's set is merged into the left's. For example, pairs (1,2) and
            // (2,3) give one set {1,2,3}, and all three keys point to it.
            var indexGroup = new Dictionary<int, HashSet<int>>();
            for (var i = 0; i < pairs.Count; i++)
            {
                var pair = pairs[i];
                HashSet<int> group;
                if (indexGroup.ContainsKey(pair.left))
                {
                    group = indexGroup[pair.left];
                    // When both indexes already share a set, other is group itself; ToArray takes
                    // a snapshot so the loop can add into group while reading it.
                    var other = indexGroup.ContainsKey(pair.right) ? indexGroup[pair.right] : new HashSet<int>() { pair.right };
                    foreach (var index in other.ToArray())
                    {
                        group.Add(index);
                        indexGroup[index] = group;
                    }
                    continue;
                }
                if (indexGroup.ContainsKey(pair.right))
                {
                    group = indexGroup[pair.right];
                    group.Add(pair.left);
                    indexGroup[pair.left] = group;
                    continue;
                }
                group = new HashSet<int>() { pair.left, pair.right };
                indexGroup[pair.left] = group;
                indexGroup[pair.right] = group;
            }
            // HashSet keeps reference equality, so Distinct leaves one entry per set even though
            // every member's key points to it.
            var unique = indexGroup.Values.Distinct().ToArray();
            var k = 1;
            foreach (var indexes in unique)
            {
                var files = new ObservableCollection<VFile>();
                foreach (var index in indexes)
                {
                    files.Add(new VFile(index));
                }
                groupFind.Add(new ListVFile { idGroup = k++, listFile = files });
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The null check runs the search only on the first load, so navigating back to this
            // page does not add the same groups a second time.
            if (listResult.ItemsSource == null)
            {
                FindSimilar();
                listResult.ItemsSource = groupFind;
            }
        }

        private void ListGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var _listResult = sender as ListView;
                // When the selection is cleared, select is null; the call below then throws, the
                // outer catch swallows it, and the preview and table stay as they were.
                var select = _listResult.SelectedItem as VFile;
                // Only the first frame is decoded, with the whole image read at once, and it is
                // also used for DPI, bit depth and size.
                var bitmapSource = BitmapDecoder.Create(new Uri(select.fileName),
                    BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.OnLoad).Frames[0];
                var bitmapMetadata = bitmapSource.Metadata as BitmapMetadata;
                imagePreview.Source = bitmapSource;
                if (bitmapMetadata != null)
                {
                    var dict = new Dictionary<string, string>();
                    var dictAdd = new Dictionary<string, string>();
                    var names = new string[] {"ApplicationName", "Author", "Camera Manufacturer", "Camera Model", "Comment", 
                        "Copyright", "Date Taken", "Format", "Keywords", "Location", "Rating", "Subject", "Title", "Image DPI", "Bit Depth", "Image Size" };
                    // Labels are looked up through Globals.GetString and used as keys, so if two
                    // labels come back equal, Add throws and the rest of that block is dropped.
                    foreach (var name in names)
                        dict[name] = Globals.GetString(name);
                    {
                        // A property that throws ends this block, but entries added before it are
                        // kept.
                        try
                        {
                            dictAdd.Add(dict["ApplicationName"], bitmapMetadata.ApplicationName);
                            dictAdd.Add(dict["Author"], bitmapMetadata.Author == null ? null : string.Join(", ", bitmapMetadata.Author));
                            dictAdd.Add(dict["Camera Manufacturer"], bitmapMetadata.CameraManufacturer);
                            dictAdd.Add(dict["Camera Model"], bitmapMetadata.CameraModel);
                            dictAdd.Add(dict["Comment"], bitmapMetadata.Comment);
                            dictAdd.Add(dict["Copyright"], bitmapMetadata.Copyright);
                            dictAdd.Add(dict["Date Taken"], bitmapMetadata.DateTaken);
                            dictAdd.Add(dict["Format"], bitmapMetadata.Format);
                            dictAdd.Add(dict["Keywords"], bitmapMetadata.Keywords == null ? null : string.Join(", ", bitmapMetadata.Keywords));
                            dictAdd.Add(dict["Location"], bitmapMetadata.Location);
                            dictAdd.Add(dict["Rating"], bitmapMetadata.Rating.ToString());
                            dictAdd.Add(dict["Subject"], bitmapMetadata.Subject);
                            dictAdd.Add(dict["Title"], bitmapMetadata.Title);
                        }
                        catch
                        {
                        }
                        // These values come from the bitmap itself, so a separate try keeps them
                        // even when reading the metadata failed.
                        try
                        {
                            dictAdd.Add(dict["Image DPI"], $"{bitmapSource.DpiX}x{bitmapSource.DpiY}");
                            dictAdd.Add(dict["Bit Depth"], bitmapSource.Format.BitsPerPixel.ToString());
                            dictAdd.Add(dict["Image Size"], $"{bitmapSource.PixelWidth}x{bitmapSource.PixelHeight}");
                        }
                        catch
                        {
                        }
                        bitmapMetadata = null;
                        bitmapSource = null;
                        listMetadata.ItemsSource = dictAdd;
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Item shown for one file of a group; the sort rules read its public fields, and the
        /// binding watches marked and color.
        /// </summary>
        public class VFile : INotifyPropertyChanged
        {
            public int id;
            public long fileSize;

            public int pixelWidth;
            public int pixelHeight;

            public double dpiX;
            public double dpiY;

            public event PropertyChangedEventHandler PropertyChanged;
            public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string prop = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
            }
            bool _marked;
            public bool marked
            {
                get => _marked;
                set
                {
                    _marked = value;
                    OnPropertyChanged();
                    // color depends on marked, so it is announced too: pink when marked, olive
                    // drab otherwise.
                    OnPropertyChanged("color");
                }
            }
            public string fileName { get; set; }
            public string fileNameShort { get; set; }
            private SolidColorBrush _colorGreen = new SolidColorBrush(Colors.OliveDrab);
            private SolidColorBrush _colorRed = new SolidColorBrush(Colors.Pink);
            public SolidColorBrush color { get => _marked ? _colorRed : _colorGreen; }
            BitmapImage _image;
            public BitmapImage image { get => _image; set => _image = value; }
            public VFile()
            {
            }
            /// <summary>
            /// Any failure leaves the remaining fields at their defaults, such as 0 size and a null
            /// image, while the fields set before the failure keep their values.
            /// </summary>
            public VFile(int id)
            {
                try
                {
                    this.id = id;
                    fileName = DCT.files[id];
                    fileNameShort = Path.GetFileName(fileName);
                    var fi = new FileInfo(fileName);
                    fileSize = fi.Length;
                    // OnLoad reads the picture at once and closes the file, so a file deleted
                    // later is not held open.
                    var bitmapFrame = BitmapDecoder.Create(new Uri(fileName),
                        BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad).Frames[0];
                    // Full pixel size and DPI are read from the frame here because the thumbnail
                    // below is decoded at a smaller size.
                    pixelHeight = bitmapFrame.PixelHeight;
                    pixelWidth = bitmapFrame.PixelWidth;
                    dpiX = bitmapFrame.DpiX;
                    dpiY = bitmapFrame.DpiY;
                    _image = new BitmapImage();
                    _image.BeginInit();
                    _image.UriSource = new Uri(fileName);
                    // Only the height is set, so the thumbnail is decoded 200 pixels high with the
                    // width following the aspect ratio; OnLoad makes EndInit read the file at
                    // once.
                    _image.DecodePixelHeight = 200;
                    _image.CacheOption = BitmapCacheOption.OnLoad;
                    _image.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
                    _image.EndInit();
                }
                catch
                {
                    // ignored
                }
            }
            public override string ToString()
            {
                return fileName;
            }
        }
        public class ListVFile
        {
            public int idGroup { get; set; }
            public ObservableCollection<VFile> listFile { get; set; }
        }
        /// <summary>
        /// Warns when a file in a protected folder gets checked; unchecking shows nothing.
        /// </summary>
        private void CheckBoxImage_Click(object sender, RoutedEventArgs e)
        {
            var _checkBox = sender as CheckBox;
            if (_checkBox?.IsChecked != true)
                return;
            var file = _checkBox.DataContext as VFile;
            var fname = file.fileName;
            try
            {
                // First throws when no protected folder is a prefix of the path, and the empty
                // catch turns that case into no message.
                var folder = Globals.options.protecteFolders.First(f => fname.StartsWith((string)f));
                var message = string.Format(Globals.GetString("File in protected folder!"), folder.folderName);
                var caption = Globals.GetString("Attention");
                MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            catch
            {
            }
        }
        class PairsT
        {
            public int left;
            public int right;
            public ulong distance;
        }
        /// <summary>
        /// Comparers follow Array.Sort's sign rule, so a negative result puts l first; they are
        /// rebuilt on each auto mark so the current options are used.
        /// </summary>
        Func<VFile, VFile, int>[] rulesAll = null;
        Func<VFile, VFile, int>[] rulesFunc = null;

        void InitSort()
        {
            rulesAll = new Func<VFile, VFile, int>[5];
            // Larger pixel area sorts first: l at 4000x3000 (12,000,000) against r at 1920x1080
            // (2,073,600) gives a negative result, so l comes first.
            rulesAll[0] = (l, r) => r.pixelWidth * r.pixelHeight - l.pixelWidth * l.pixelHeight;
            // The remaining rules put the larger file, the larger date value, a dated file before
            // one with date 0, and the higher horizontal DPI first.
            rulesAll[1] = (l, r) => (int)r.fileSize - (int)l.fileSize;
            rulesAll[2] = (l, r) => (int)DCT.dates[r.id] - (int)DCT.dates[l.id];
            rulesAll[3] = (l, r) => Math.Sign((long)DCT.dates[r.id]) - Math.Sign((long)DCT.dates[l.id]);
            rulesAll[4] = (l, r) => Math.Sign(r.dpiX - l.dpiX);
            // Rules run in the order of ruleMarks, skipping unused ones, and each r.id must be
            // between 0 and 4 to index rulesAll.
            rulesFunc = Globals.options.ruleMarks.Where(r => r.isUsed).Select(r => rulesAll[r.id]).ToArray();
        }
        private void ButtonAutoMark_Click(object sender, RoutedEventArgs e)
        {
            InitSort();
            var protectedFolders = Globals.options.protecteFolders.ToArray();
            foreach (var group in groupFind)
            {
                // Sorting a copy leaves the group's on-screen order unchanged.
                var files = group.listFile.ToArray();
                // With no active rule, every comparison returns 0, and because Array.Sort is
                // unstable, the kept file is then not tied to list order.
                Array.Sort(files, (l, r) =>
                {
                    foreach (var func in rulesFunc)
                    {
                        var sign = func(l, r);
                        if (sign != 0)
                            return sign;
                    }
                    return 0;
                });
                // The first file after sorting is the one kept unmarked.
                if (files.Length != 0)
                    files[0].marked = false;
                for (var i = 1; i < files.Length; i++)
                {
                    // Files in a protected folder are skipped rather than cleared, so they keep
                    // whatever mark they had before.
                    if (protectedFolders.Any(f => files[i].fileName.StartsWith((string)f)))
                        continue;
                    files[i].marked = true;
                }
            }
        }

        private void ButtonUnMark_Click(object sender, RoutedEventArgs e)
        {
            foreach (var group in groupFind)
            {
                foreach (var file in group.listFile)
                {
                    file.marked = false;
                }
            }
        }

        private void ListGroup_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is ListView _listGroup))
                return;
            if (!(_listGroup.SelectedItem is VFile vfile))
                return;
            try
            {
                // The stored path goes straight to Process.Start, and any failure is ignored.
                Process.Start(vfile.fileName);
            }
            catch
            {
            }
        }
        private void ImagePreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The if has no braces and governs the whole try, so only a double click opens the
            // previewed source's string form.
            if (e.ClickCount == 2)
            try
            {
                Process.Start(imagePreview.Source.ToString());
            }
            catch
            {
            }
        }

        private void ProgressShow(object sender, EventArgs e)
        {
            // Runs on each timer tick, copying the counter that the worker task raises into the
            // bar.
            this.Dispatcher.Invoke(() => progressBarDel.Value = delCount);
        }

        int delCount;
        CancellationTokenSource cancellation;
        private async void ButtonDelete_Click(object sender, RoutedEventArgs e)
        {
            var maxFilesDel = Globals.options.maxDel;
            progressBarDel.Value = 0;
            panelCancel.Visibility = Visibility.Visible;
            // The preview and selection are cleared before deleting; clearing the selection raises
            // SelectionChanged with no item, which changes nothing.
            imagePreview.BeginInit();
            imagePreview.Source = null;
            imagePreview.DataContext = null;
            imagePreview.EndInit();
            listResult.SelectedIndex = -1;
            listResult.SelectedItem = null;
            GC.Collect();

            // The progress maximum is the number of marked files at the start, counted across all
            // groups.
            var count = 0;
            foreach (var _group in groupFind)
            {
                foreach (var fileItem in _group.listFile)
                {
                    if (fileItem.marked)
                        count++;
                }
            }
            progressBarDel.Maximum = count;
            delCount = 0;
            // The timer belongs to this page's dispatcher at Background priority and polls every
            // 100 ms until the task ends.
            var tm = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, this.Dispatcher);
            tm.Interval = TimeSpan.FromMilliseconds(100);
            tm.Tick += new EventHandler(ProgressShow);
            tm.Start();
            var listDel = new List<string>();
            cancellation = new CancellationTokenSource();
            // The token here only stops a task that has not started yet; while the task runs,
            // cancellation is seen by the per-file check below.
            await new TaskFactory(cancellation.Token).StartNew(() =>
            {
                try
                {
                    foreach (var group in groupFind)
                    {
                        var files = group.listFile.ToArray();
                        for (var i = 0; i < files.Length; i++)
                        {
                            var fileItem = files[i];
                            // break leaves only the current group, but every later group also
                            // breaks on its first file, so no more files are deleted.
                            if (cancellation.Token.IsCancellationRequested)
                                break;
                            if (fileItem.marked)
                            {
                                if (!Copyright.isRegistered)
                                {
                                    if (Copyright.val >= maxFilesDel)
                                        return;
                                    else
                                        Copyright.val++;
                                }
                                try
                                {
                                    // Errors show their own dialog and then throw, and the catch
                                    // below reports them and moves on to the next file.
                                    FileSystem.DeleteFile(fileItem.fileName, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                                    // Only a deleted file is counted and leaves the list. listFile
                                    // is bound to the UI, so it may only be changed on the
                                    // dispatcher thread.
                                    delCount++;
                                    listDel.Add(fileItem.fileName);
                                    Dispatcher.Invoke(() => group.listFile.Remove(fileItem));
                                }
                                catch (Exception ex)
                                {
                                    Globals.Report(ex.ToString());
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Globals.Report(ex.ToString());
                }
            });
            // After the await, the method continues on the UI thread, so it can stop the timer and
            // change controls directly.
            tm.Stop();
            GC.Collect();
            panelCancel.Visibility = Visibility.Hidden;
            if (!Copyright.isRegistered)
            {
                // The counter is saved after every run, whether it ended normally, was cancelled
                // or hit the limit.
                Copyright.SaveVal();
                if(Copyright.val >= maxFilesDel)
                {
                    MessageBox.Show(string.Format(Globals.GetString("Max deletes"), maxFilesDel));
                }
            }
        }
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Sets the token from the latest delete run; the panel holding this button is shown
            // only while that run is active.
            cancellation.Cancel();
        }
        private void ButtonBack_Click(object sender, RoutedEventArgs e)
        {
            // Returns to the previous page in the navigation history.
            NavigationService.GoBack();
        }
    }
}
