/*
 * Converts text files to a chosen encoding and shows this as a WPF window. The user picks a source
 * folder, a target folder and an encoding. Files come either from the checked items of a source
 * tree view or from the whole source folder, and every path goes through StartConversion or the
 * folder watcher into InitiateConvertion. That method queues the paths and hands them to
 * ENCODEConverter, whose progress callback drives the status bar. The folder fields, the encoding
 * index, the static cancel flag and the token source are shared by all these handlers, and Esc
 * sets the flag and cancels the token at any time.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TextTranscoder.View
{
    using EasyNetQ.Internals;

    using Helper;

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Security.Cryptography;
    using System.Security.RightsManagement;
    using System.Threading;

    public partial class MainWindow : Window
    {
        // Define an array of Encoding enumeration item character sets
        private EncodingInfo[] SysEncodings;
        //Cancellation token
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Static, so it is one flag for the whole process; other classes can read it but only this
        /// class sets it. Code in this class writes the backing field directly.
        /// </summary>
        public static bool IsCancelTriggered
        {
            get => isCancelTriggered;
            private set { isCancelTriggered = value; }
        }

        /// <summary>
        /// Empty means no folder chosen; GetFolder returns empty on Cancel, and btnNew_Click resets
        /// both folder fields to it.
        /// </summary>
        private string SourceFolder = string.Empty;
        private string TargetFolder = string.Empty;
        /// <summary>
        /// Index into SysEncodings. It stays -1 until the combo box has a selection; the combo
        /// items were added in SysEncodings order, so the same index picks the same encoding.
        /// </summary>
        private int SelecteEncodeIndex = -1;
        private FileSystemWatcher fileSystemWatcher = new FileSystemWatcher();
        /// <summary>
        /// While true, CheckBox_Checked and CheckBox_Unchecked return at once, so bulk changes do
        /// not cascade to child items.
        /// </summary>
        private bool _SuppressTreeviewCheckBoxCheckedEvents = false;
        private System.Windows.Forms.NotifyIcon _notifyIcon;
        private static bool isCancelTriggered;

        public MainWindow()
        {
            InitializeComponent();
            SetEncodings();
            prgbrProgressStatusPercentage.Value = 0;
            // Set the necessary properties for the FileSystemWatcher.
            fileSystemWatcher.NotifyFilter = NotifyFilters.FileName |
                                             NotifyFilters.DirectoryName |
                                             NotifyFilters.Attributes |
                                             NotifyFilters.Size |
                                             NotifyFilters.LastWrite |
                                             NotifyFilters.LastAccess |
                                             NotifyFilters.CreationTime |
                                             NotifyFilters.Security;
            // Files created anywhere under the source folder raise events, not just those directly
            // inside it.
            fileSystemWatcher.IncludeSubdirectories = true;
            // Only Created does work; the Renamed and Deleted handlers are empty, and
            // FileSystemWatcher_Changed is not subscribed here.
            fileSystemWatcher.Created +=
                new FileSystemEventHandler(FileSystemWatcher_Created);
            fileSystemWatcher.Deleted +=
                new FileSystemEventHandler(FileSystemWatcher_Deleted);
            fileSystemWatcher.Renamed +=
                new RenamedEventHandler(FileSystemWatcher_Renamed);
            fileSystemWatcher.Error += new ErrorEventHandler(FileSystemWatcher_Error);
            // The icon is looked for in a View subfolder of the application's base directory, so
            // it must be deployed there.
            SetWindowIcon(System.AppDomain.CurrentDomain.BaseDirectory + @"View\EncodeConverter.png");
            // CenterWindow
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // The tray icon is created visible at startup; NotifyIcon_Click hides it once the
            // window is restored.
            CreateTrayIcon();
        }

        // Method to set the window icon
        private void SetWindowIcon(string iconPath)
        {
            // Check if the icon file exists
            if (File.Exists(iconPath))
            {
                // Create a new BitmapImage instance
                var iconSource = new System.Windows.Media.Imaging.BitmapImage();
                // Set the properties on the BitmapImage
                iconSource.BeginInit();
                iconSource.UriSource = new Uri(iconPath, UriKind.RelativeOrAbsolute);
                // OnLoad reads the whole image at EndInit, so the icon file is not kept open after
                // loading.
                iconSource.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                iconSource.EndInit();
                // Set the window icon property
                this.Icon = iconSource;
            }
            else
            {
                // Show a message if the icon file is not found
                System.Windows.Forms.MessageBox.Show("Icon file not found: " + iconPath);
            }
        }

        /// <summary>
        /// Builds the tray icon from an .ico next to the program; its hover text is the product
        /// name and version.
        /// </summary>
        private void CreateTrayIcon()
        {
            _notifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = new System.Drawing.Icon(System.AppDomain.CurrentDomain.BaseDirectory + @"View\EncodeConverter.ico"),
                Visible = true,
                Text = System.Windows.Forms.Application.ProductName + " (" + System.Windows.Forms.Application.ProductVersion + ")"
            };
            _notifyIcon.Click += NotifyIcon_Click;
        }
        /// <summary>
        /// Restores a window that Window_StateChanged hid to the tray while monitoring, and hides
        /// the tray icon again.
        /// </summary>
        private void NotifyIcon_Click(object sender, EventArgs e)
        {
            Show();
            WindowState = WindowState.Normal;
            _notifyIcon.Visible = false;
        }
        /// <summary>
        /// Raised when the watcher itself fails, for example after its buffer overflows; only the
        /// message is shown and the watcher state is not changed here.
        /// </summary>
        private void FileSystemWatcher_Error(object sender, ErrorEventArgs e)
        {
            System.Windows.MessageBox.Show("Folder Monitoring is Failed\n" + e.GetException().Message, "Issue Raised");
        }

        private void FileSystemWatcher_Renamed(object sender, RenamedEventArgs e)
        {

        }

        private void FileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)
        {

        }

        private void FileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            // The watcher raises this on a thread-pool thread, so the handler runs again on the
            // window's own thread, which owns the controls it touches.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => FileSystemWatcher_Created(sender, e));
                return;
            }

            // Monitoring skips StartConversion's checks, and New or a cancelled dialog can empty a
            // folder while it runs. Without both folders and an encoding the file is left alone.
            if (SourceFolder == string.Empty || TargetFolder == string.Empty || SelecteEncodeIndex < 0)
            {
                System.Windows.MessageBox.Show("Please select the Source Folder, Target Folder and Target Encoding to Monitor", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Unchecking raises chkFolderMonitoring_Unchecked, which turns the watcher's
                // events off.
                chkFolderMonitoring.IsChecked = false;
                return;
            }

            // IsSubfolder also returns true when the two folders are the same, which happens when
            // the target dialog is accepted at its default, the source folder.
            if (IsSubfolder(SourceFolder, TargetFolder))
            {
                System.Windows.MessageBox.Show("Subfolder of Source Folder is Set as Target folder. We are Disabling File Monitoring System as it Will be Unstable", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                chkFolderMonitoring.IsChecked = false;
                // This only stops further events; the current event still goes on below to queue
                // its path.
                fileSystemWatcher.EnableRaisingEvents = false;
            }

            // As in btnStartConversion_Click, an earlier Esc press must not abort queueing.
            isCancelTriggered = false;

            // A created directory brings all files beneath it, at any depth; a plain file goes
            // alone. A path that is gone by now matches neither branch and is skipped.
            if (Directory.Exists(e.FullPath))
            {
                // Directory created, start conversion for all files within it
                InitiateConvertion(Directory.GetFiles(e.FullPath, "*.*", SearchOption.AllDirectories));
            }
            else if (File.Exists(e.FullPath))
            {
                string[] files = { e.FullPath };
                InitiateConvertion(files);
            }
        }

        /// <summary>
        /// Both paths are made absolute and given exactly one trailing separator before the prefix
        /// test, case-insensitively. Example: parent C:\Data and child C:\Data\Out become
        /// "C:\Data\" and "C:\Data\Out\", giving true; C:\Data2 becomes "C:\Data2\", which does not
        /// start with "C:\Data\", giving false.
        /// </summary>
        private bool IsSubfolder(string parentFolderPath, string childFolderPath)
        {
            parentFolderPath = Path.GetFullPath(parentFolderPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            childFolderPath = Path.GetFullPath(childFolderPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return childFolderPath.StartsWith(parentFolderPath, StringComparison.OrdinalIgnoreCase);
        }

        private void FileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {

        }

        // Set the Encoding array items to the ComboBox control
        private void SetEncodings()
        {
            cmbEncodings.Items.Clear();

            // Sorted by display name. Combo box items are added in this same order, so a combo
            // index maps directly to an entry here.
            SysEncodings = Encoding.GetEncodings().AsEnumerable().OrderBy(en => en.DisplayName).ToArray();
            foreach (EncodingInfo en in SysEncodings)

            {
                // Each item shows the display name with the encoding's name in brackets, for
                // example "Unicode (UTF-8)  [ utf-8 ]".
                cmbEncodings.Items.Add(en.DisplayName + "  [ " + en.Name + " ]");
            }
        }

        /// <summary>
        /// This method is used to set the Source folder path to convert files
        /// </summary>
        /// <param name="sPath"></param>
        private void SetSourceFolder(string sPath = null)
        {
            // The tree is cleared before the dialog opens, so it stays empty even if the dialog is
            // cancelled.
            tvwSource.Items.Clear();
            // With no path given the folder dialog is shown; Cancel leaves SourceFolder empty and
            // skips the block below.
            SourceFolder = (sPath == null) ? GetFolder() : sPath;
            stsItmContentText.Content = "Press 'Esc' key to Cancel the Current Action";
            // Clears any earlier Esc press so the tree walk below is not cut short at once.
            isCancelTriggered = false;
            if (SourceFolder != string.Empty)
            {
                // The watcher follows every chosen source folder, whether or not its files are
                // shown.
                fileSystemWatcher.Path = SourceFolder;
                if (chkShowSourceFiles.IsChecked!.Value)
                {
                    // The root item's tag is built with isFile true, but
                    // GetSelectedFilesListFromTreeview starts from its children and never collects
                    // the root itself.
                    TreeViewItem parent = new TreeViewItem();

                    var folderInfoHelper = GetFileInfoHelper(SourceFolder, true);

                    parent.Header = folderInfoHelper.FileName;
                    parent.Tag = folderInfoHelper;
                    tvwSource.Items.Add(parent);
                    parent.IsExpanded = true;
                    AddFilesToTreeView(SourceFolder, parent);
                }
            }
            // Shown whenever this method ends, including after a cancelled dialog or a walk
            // stopped by Esc.
            stsItmContentText.Content = "Source folder files populated successfully!";
        }

        /// <summary>
        /// Event when Start Conversion button is clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnStartConversion_Click(object sender, RoutedEventArgs e)
        {
            if (tvwSource.Items.Count > 0)
            {
                // As in btnStartConversionFolders_Click, an earlier Esc press must not abort
                // queueing.
                isCancelTriggered = false;
                // Call the method to get all selected files as a List<string>
                StartConversion(GetSelectedFilesListFromTreeview((TreeViewItem)tvwSource.Items[0]).ToArray());
            }
            else if (tvwSource.Items.Count == 0)
            {
                System.Windows.MessageBox.Show("Please select Source Folder that has Text files to convert", "Source Folder Not Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                btnSourceFolderChange.Focus();
            }
        }

        /// <summary>
        /// Walks the tree depth-first and returns the full paths of checked file items, each item
        /// before its children. Folders are always descended whether or not they are checked, so a
        /// checked file under an unchecked folder is still included.
        /// </summary>
        private List<string> GetSelectedFilesListFromTreeview(TreeViewItem treeViewItem)
        {
            List<string> lstFiles = new List<string>();
            foreach (TreeViewItem item in treeViewItem.Items)
            {
                if (GetCheckBoxFromTreeViewItem(item).IsChecked!.Value)
                {
                    // Every item added by SetSourceFolder or AddFilesToTreeView carries a
                    // FileInfoHelper tag; IsFile keeps checked folder items out of the list.
                    var tag = ((FileInfoHelper)item.Tag);
                    if (tag.IsFile)
                    {
                        lstFiles.Add(tag.FileFullName);
                    }
                }
                if (item.HasItems)
                {
                    lstFiles.AddRange(GetSelectedFilesListFromTreeview(item));
                }
            }
            return lstFiles;
        }

        /// <summary>
        /// Flips every check box on its own. Suppression stops the Checked and Unchecked handlers
        /// from pushing a parent's new state onto its children, which would overwrite each child's
        /// own flip.
        /// </summary>
        private void InverseCheckBoxStates()
        {
            _SuppressTreeviewCheckBoxCheckedEvents = true;
            foreach (var item in tvwSource.Items)
            {
                // Items whose container is not generated give null and are skipped with their
                // whole subtree.
                TreeViewItem treeViewItem = tvwSource.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                if (treeViewItem != null)
                {
                    InverseCheckBoxState(treeViewItem);
                }
            }
            _SuppressTreeviewCheckBoxCheckedEvents = false;
        }

        private void InverseCheckBoxState(TreeViewItem treeViewItem)
        {
            CheckBox checkbox = GetCheckBoxFromTreeViewItem(treeViewItem);
            if (checkbox != null)
            {
                // An undetermined (null) state counts as unchecked here, so it becomes checked.
                checkbox.IsChecked = !checkbox.IsChecked.GetValueOrDefault();
            }
            foreach (var item in treeViewItem.Items)
            {
                TreeViewItem childTreeViewItem = treeViewItem.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                if (childTreeViewItem != null)
                {
                    InverseCheckBoxState(childTreeViewItem);
                }
            }
        }

        /// <summary>
        /// This method is used to start the conversion
        /// </summary>
        /// <param name="sFileNames"></param>
        private void StartConversion(string[]? sFileNames = null)
        {

            // Checks run in order: a target folder first, then an encoding; each failure shows one
            // warning and focuses the control to fix.
            if (TargetFolder == string.Empty)
            {

                System.Windows.MessageBox.Show("Please select any Target Folder to save the converted Files", "Target Folder Not Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                btnTargetFolderChange.Focus();
            }
            else if (cmbEncodings.SelectedIndex < 0)
            {
                System.Windows.MessageBox.Show("Please select any Target Encoding File type", "Target Type Missing", MessageBoxButton.OK, MessageBoxImage.Warning);
                cmbEncodings.Focus();
            }
            else
            {
                // Check if any files are in the target folder
                if (Directory.GetFiles(TargetFolder, "*.*", SearchOption.AllDirectories).Length > 0)
                {
                    if (!chkReplaceFiles.IsChecked!.Value)
                    // Prompt for replacing the files in the target folder  
                    {
                        MessageBoxResult result = System.Windows.MessageBox.Show("Target folder has files. This will replace all files. Do you want to continue?", "Replace Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);

                        // Decide target files conversion based on the user confirmation
                        if (result == MessageBoxResult.Yes)
                        {
                            InitiateConvertion(sFileNames);
                        }
                    }
                    else
                    {
                        InitiateConvertion(sFileNames);
                    }

                }
                else
                {
                    InitiateConvertion(sFileNames);
                }
            }
        }

        /// <summary>
        /// Runs the conversion for the given paths, or for every file under SourceFolder when none
        /// are given. The panel is disabled while it runs, a fresh token source replaces the last
        /// one so Esc cancels this run, and the paths are queued before the converter is built.
        /// </summary>
        private void InitiateConvertion(string[]? sFileNames = null)
        {
            gridMainPanel.IsEnabled = false;

            // create a cancellation token source once
            _cancellationTokenSource = new CancellationTokenSource();

            AsyncQueue<string> lstFiles = new AsyncQueue<string>();
            // SelecteEncodeIndex stays -1 until a selection is made. StartConversion and
            // FileSystemWatcher_Created check for a selected encoding before this is reached.
            EncodingInfo encodeSelected = SysEncodings[SelecteEncodeIndex];

            // Get all text files from the source folder
            string[] sAllFiles = sFileNames == null ? Directory.GetFiles(SourceFolder, "*.*", System.IO.SearchOption.AllDirectories) : sFileNames;

            // Convert each text file
            foreach (string sFileName in sAllFiles)
            {
                lstFiles.Enqueue(sFileName);
                // The flag is checked after each enqueue; when set, the panel is re-enabled and
                // nothing is converted.
                if (isCancelTriggered == true)
                {
                    gridMainPanel.IsEnabled = true;
                    return;
                }
            }

            // Call the converter to convert the encodings
            var oEncConverter = new ENCODEConverter(lstFiles, encodeSelected, TargetFolder, SourceFolder, _cancellationTokenSource);// for setting status bar progress
            // Resetting to 0 lets the next run reach Maximum again, which ValueChanged needs to
            // fire its completion step.
            SetProgressBarValue(0);
            // The callback is attached before ConvertFiles so progress from the first file reaches
            // the status bar.
            oEncConverter.ShowprogressStatus = new ENCODEConverter.ShowProgressStatus(ShowProgressStatus);
            // Start the encoding ,
            oEncConverter.ConvertFiles();
            // Runs as soon as ConvertFiles returns to this method.
            gridMainPanel.IsEnabled = true;
        }

        private void CancelConversion()
        {
            // Safe to call before any run has begun, since a null source is skipped.
            _cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Called through ENCODEConverter's callback. Both updates are marshalled to the controls'
        /// dispatcher and wait until applied, so the callback may come from another thread.
        /// </summary>
        private void ShowProgressStatus(int iValue, string sText)
        {
            // The bar update runs at Background priority, below input and rendering, while the
            // text uses the default priority.
            prgbrProgressStatusPercentage.Dispatcher.Invoke(() => prgbrProgressStatusPercentage.Value = iValue, System.Windows.Threading.DispatcherPriority.Background);//control via other thread we are using this
            stsItmContentText.Dispatcher.Invoke(() => stsItmContentText.Content = sText);
        }

        private void SetProgressBarValue(int ivalue)
        {
            prgbrProgressStatusPercentage.Dispatcher.Invoke(() => prgbrProgressStatusPercentage.Value = ivalue, System.Windows.Threading.DispatcherPriority.Background);
        }

        private void ShowProgressText(string text)
        {
            stsItmContentText.Dispatcher.Invoke(() => stsItmContentText.Content = text);
        }

        /// <summary>
        /// Recursive method to populate the selected folder files and folders to treeview
        /// </summary>
        /// <param name="sFilesFolder"></param>
        /// <param name="parent"></param>
        private void AddFilesToTreeView(string sFilesFolder, TreeViewItem parent)
        {
            try
            {
                gridMainPanel.IsEnabled = false;
                foreach (string dir in Directory.GetDirectories(sFilesFolder))
                {
                    TreeViewItem FolderItem = new TreeViewItem();

                    FolderItem.Header = Path.GetFileName(dir);

                    FolderItem.Tag = GetFileInfoHelper(dir, false);
                    FolderItem.IsExpanded = true;
                    parent.Items.Add(FolderItem);
                    AddFilesToTreeView(dir, FolderItem);
                    // Invoking an empty action at Background priority makes the dispatcher first
                    // run queued work of higher priority, such as input and rendering, so an Esc
                    // press can set the cancel flag while the walk runs.
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() =>
                        {
                        }));
                    // The folder has already been added and walked before this check, so a cancel
                    // keeps it and stops the remaining siblings.
                    if (isCancelTriggered == true)
                    {
                        break;
                    }
                }
                foreach (string file in Directory.GetFiles(sFilesFolder))
                {
                    TreeViewItem FileItem = new TreeViewItem();
                    FileItem.Header = Path.GetFileName(file);
                    FileItem.Tag = GetFileInfoHelper(file);
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() =>
                        {
                        }));
                    // Checked before the item is added, so on cancel the current file is left out.
                    if (isCancelTriggered == true)
                    {
                        break;
                    }
                    parent.Items.Add(FileItem);
                }

            }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
            gridMainPanel.IsEnabled = true;
        }

        /// <summary>
        /// Builds the tag for a tree item; isFile defaults to true, so folder callers pass false.
        /// DirectoryFullName is the parent folder of the path.
        /// </summary>
        private FileInfoHelper GetFileInfoHelper(string sPath, bool isFile = true)
        {

            return new FileInfoHelper()
            {
                FileFullName = sPath,
                IsFile = isFile,
                FileName = Path.GetFileName(sPath),
                DirectoryFullName = Path.GetDirectoryName(sPath)
            };
        }



        /// <summary>
        /// This method is used to set the target folder to save the converted files
        /// </summary>
        private void SetTargetFolder()
        {
            // The dialog opens at the source folder, so accepting it unchanged makes the target
            // the same as the source.
            TargetFolder = GetFolder(SourceFolder);
        }

        /// <summary>
        /// This method is used to open a folder browser dialog and return the selected Folder
        /// </summary>
        /// <returns></returns>
        private string GetFolder(string? sDefaultPath = null)
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowser = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowser.ShowNewFolderButton = false;
            // The dialog starts at the root of the system drive unless a default path is given.
            folderBrowser.SelectedPath = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
            if (!string.IsNullOrEmpty(sDefaultPath))
            {
                folderBrowser.SelectedPath = sDefaultPath;
            }
            var dialogResult = folderBrowser.ShowDialog();
            // Any result other than Cancel returns the selected path; Cancel returns an empty
            // string, which callers read as no folder.
            if (dialogResult != System.Windows.Forms.DialogResult.Cancel)
            {
                return folderBrowser.SelectedPath;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Event when File Monitoring check box is checked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void chkFolderMonitoring_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty watcher path means no source folder was chosen. In that case the
                // checkbox is turned back off instead of starting monitoring.
                if (fileSystemWatcher.Path != string.Empty)
                {
                    // Enabling events throws when the path no longer exists; the catch below then
                    // unticks the box.
                    fileSystemWatcher.EnableRaisingEvents = chkFolderMonitoring.IsChecked!.Value;
                    // Minimizing with monitoring on makes Window_StateChanged hide the window to
                    // the tray.
                    this.WindowState = WindowState.Minimized;
                    // Open the monitored source folder in Windows Explorer
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "\"" + fileSystemWatcher.Path + "\"",
                        UseShellExecute = true
                    };
                    System.Diagnostics.Process.Start(startInfo);
                }
                else
                {
                    chkFolderMonitoring.IsChecked = false;
                    System.Windows.MessageBox.Show("Please select the Source Folder to Monitor", "Source Folder Not Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                    btnSourceFolderChange.Focus();
                }
            }
            catch (Exception ex)
            {
                chkFolderMonitoring.IsChecked = false;
                System.Windows.MessageBox.Show("Folder Monitoring is Failed\n" + ex.Message, "Issue Raised");
            }
        }

        /// <summary>
        /// Event when an encode is selected from the combo box
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cmbEncodings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Kept in a field so InitiateConvertion and the watcher handler can check and use it
            // without reading the combo box.
            SelecteEncodeIndex = cmbEncodings.SelectedIndex;
        }

        /// <summary>
        /// Event when the File Monitoring check box is unchecked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void chkFolderMonitoring_Unchecked(object sender, RoutedEventArgs e)
        {
            // The box is unchecked when this runs, so this turns watcher events off; this also
            // happens when code unticks the box.
            fileSystemWatcher.EnableRaisingEvents = chkFolderMonitoring.IsChecked!.Value;
        }

        /// <summary>
        /// Event when the source folder button is clicked to choose a folder
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSourceFolderChange_Click(object sender, RoutedEventArgs e)
        {
            SetSourceFolder();
        }

        /// <summary>
        /// Event when the target folder button is clicked to choose a folder
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnTargetFolderChange_Click(object sender, RoutedEventArgs e)
        {
            SetTargetFolder();
        }

        /// <summary>
        /// Event when New(or) Clear button is clicked to Refresh the entire TreeView Control
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnNew_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the tree must not fire the check box handlers on items being removed. The
            // encoding and the watcher path are kept, so monitoring can still be running with
            // empty folders.
            _SuppressTreeviewCheckBoxCheckedEvents = true;
            tvwSource.Items.Clear();
            SourceFolder = string.Empty;
            TargetFolder = string.Empty;
            _SuppressTreeviewCheckBoxCheckedEvents = false;

        }

        private void tvwSource_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The context menu opens only when a tree item is selected; TreeitemCheckBox_Click and
            // CheckBox_Checked select items for this.
            if (tvwSource.SelectedItem == null)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Selects the item holding the check box and pushes its checked state to all descendants.
        /// Each child that changes raises this handler again for its own subtree.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (_SuppressTreeviewCheckBoxCheckedEvents)
            {
                return;
            }

            TreeViewItem? treeViewItem = FindAncestor<TreeViewItem>((CheckBox)sender);
            if (treeViewItem != null)
            {
                treeViewItem.IsSelected = true;
                CheckAllTreeViewItems(treeViewItem);
            }
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_SuppressTreeviewCheckBoxCheckedEvents)
            {
                return;
            }

            TreeViewItem? treeViewItem = FindAncestor<TreeViewItem>((CheckBox)sender);
            if (treeViewItem != null)
            {
                // Unchecking deselects the item, so the context menu stays closed until another
                // item is selected.
                treeViewItem.IsSelected = false;
                CheckAllTreeViewItems(treeViewItem);
            }
        }

        /// <summary>
        /// Finds the first ContentPresenter in the item's visual tree, the one showing the header,
        /// and looks up the TreeitemCheckBox named in its template. Returns null when the item has
        /// no visuals yet, the template is missing or the lookup throws.
        /// </summary>
        private CheckBox GetCheckBoxFromTreeViewItem(TreeViewItem treeViewItem)
        {
            ContentPresenter contentPresenter = this.FindVisualChild<ContentPresenter>(treeViewItem);
            try
            {
                if (contentPresenter is not null && contentPresenter.ContentTemplate is not null)
                {
                    return contentPresenter.ContentTemplate.FindName("TreeitemCheckBox", contentPresenter) as CheckBox;
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Searches depth-first, parent before children, and returns the first element of the
        /// requested type, or null when there is none.
        /// </summary>
        private childItem FindVisualChild<childItem>(DependencyObject? obj) where childItem : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is childItem)
                {
                    return (childItem)child;
                }
                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child);
                    if (childOfChild != null)
                    {
                        return childOfChild;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when no ancestor of that type exists up to the root of the visual tree.
        /// </summary>
        private ancestorItem? FindAncestor<ancestorItem>(DependencyObject obj) where ancestorItem : DependencyObject
        {
            // The walk goes up from the given element and returns the nearest ancestor of the
            // type, so a header check box finds its own TreeViewItem.
            DependencyObject? parent = VisualTreeHelper.GetParent(obj);
            while (parent != null && parent is not ancestorItem)
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return (ancestorItem?)parent;
        }

        /// <summary>
        /// Copies the parent's check state onto each generated child and recurses into any child
        /// that has items. Items without a check box keep their state but are still descended.
        /// </summary>
        private void CheckAllTreeViewItems(TreeViewItem parentItem)
        {
            CheckBox parentCheckBox = GetCheckBoxFromTreeViewItem(parentItem);
            if (parentCheckBox == null)
            {
                return; // Skip processing if the parent item doesn't have a checkbox
            }

            foreach (var item in parentItem.Items)
            {
                TreeViewItem childTreeViewItem = parentItem.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                if (childTreeViewItem != null)
                {
                    CheckBox childCheckBox = GetCheckBoxFromTreeViewItem(childTreeViewItem);
                    if (childCheckBox != null)
                    {
                        childCheckBox.IsChecked = parentCheckBox.IsChecked;
                    }
                    // Recursion is needed when a child's state is unchanged and so raises no
                    // Checked or Unchecked event of its own.
                    if (childTreeViewItem.Items.Count > 0)
                    {
                        CheckAllTreeViewItems(childTreeViewItem);
                    }

                }
            }
        }

        private void cmnuInverseSelection_Click(object sender, RoutedEventArgs e)
        {
            InverseCheckBoxStates();
        }

        private void cmnuSelectAll_Click(object sender, RoutedEventArgs e)
        {
            if (tvwSource.Items.Count > 0)
            {
                // If the root is already checked no Checked event fires, so children unchecked one
                // by one keep their state.
                GetCheckBoxFromTreeViewItem((TreeViewItem)tvwSource.Items[0]).IsChecked = true;
            }
        }

        private void prgbrProgressStatusPercentage_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Fires only when the bar reaches Maximum. With monitoring on there is no message;
            // otherwise the user is told the run finished and the target folder is opened in
            // Explorer.
            if (prgbrProgressStatusPercentage.Value == prgbrProgressStatusPercentage.Maximum)
            {
                // Open the target folder in Windows Explorer

                if (chkFolderMonitoring.IsChecked == false)
                {
                    System.Windows.MessageBox.Show("Conversion Completed", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    this.WindowState = WindowState.Minimized;
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "\"" + TargetFolder + "\"",
                        UseShellExecute = true
                    };
                    System.Diagnostics.Process.Start(startInfo);
                }
            }
        }

        private void btnStartConversionFolders_Click(object sender, RoutedEventArgs e)
        {
            // Converts the whole source folder without needing the tree; choosing a folder is
            // enough.
            if (SourceFolder == string.Empty)
            {
                System.Windows.MessageBox.Show("Please select Source Folder that has Text files to convert", "Source Folder Not Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Ticks "show source files" so that choosing a folder next also fills the tree.
                chkShowSourceFiles.IsChecked = true;
                btnSourceFolderChange.Focus();
            }
            else
            {
                // Clears an earlier Esc press so InitiateConvertion does not stop after the first
                // file.
                isCancelTriggered = false;
                StartConversion();
            }
        }
        /// <summary>
        /// Minimizing sends the window to the tray only while monitoring is on; otherwise it
        /// minimizes as usual.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                if (chkFolderMonitoring.IsChecked == true)
                {
                    Hide();
                    _notifyIcon.Visible = true;
                }
            }
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Disposing removes the tray icon when the window closes.
            _notifyIcon.Dispose();
        }

        private void TreeitemCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Clicking a check box selects its item, which allows the tree's context menu to open.
            TreeViewItem? treeViewItem = FindAncestor<TreeViewItem>((CheckBox)sender);
            if (treeViewItem != null)
            {
                treeViewItem.IsSelected = true;
            }
        }

        /// <summary>
        /// Esc cancels the current run's token and sets the shared flag read by the tree walk and
        /// the queueing loop. The flag stays set until the next start path clears it.
        /// </summary>
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape) // ESC KEY TO CANCEL THE ACTION
            {
                CancelConversion();
                isCancelTriggered = true;
                System.Windows.Forms.MessageBox.Show("Action Canceled!", "Canceled", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
        }
    }
}
