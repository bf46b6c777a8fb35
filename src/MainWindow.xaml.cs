/*
 * Drives a five-page wizard that finds installed product versions in the registry, downloads a
 * per-version language description XML, compares its file list with the local help folder, and
 * downloads the missing files through a FileDownloader. Navigation only moves forward from
 * btnNext_Clicked: it checks the current page, does that page's work, and calls MoveNext only on
 * success. MoveNext keeps the tab index, the page progress bar and CurrentPage in step. The
 * selected product and language are shared state read by the download, parse and compare steps, so
 * the language file must be downloaded and parsed before Compare runs. Downloader events update
 * the labels and bars, and Completed or Canceled move the wizard on to the summary page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DocumentationDownloadTool.Protocol.Frontend;
using Microsoft.Win32;
using System.Xml.Linq;
using DocumentationDownloadTool.Background;

namespace DocumentationDownloadTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, ITabNavigation
    {
        /// <summary>
        /// Runs the actual transfers. The constructor subscribes to its events, and the compare
        /// step fills its Files list and local directory before calling Start.
        /// </summary>
        FileDownloader downloader = new FileDownloader();
        /// <summary>
        /// Filled once from the registry in the constructor, before it is bound to lbxVersion.
        /// </summary>
        List<Product> installedProducts = new List<Product>();
        /// <summary>
        /// Language names read from the language XML. It is cleared and refilled on each parse, so
        /// returning to the version page does not duplicate entries.
        /// </summary>
        List<string> downloadableLanguages = new List<string>();
        /// <summary>
        /// Files that Compare found missing locally. These are this project's FileInfo type, not
        /// System.IO.FileInfo, holding the remote path, the size from the XML and the file name.
        /// </summary>
        List<FileInfo> filesToDownload = new List<FileInfo>();

        /// <summary>
        /// Kept equal to Pages[tabctrlPages.SelectedIndex]; btnNext_Clicked switches on it to
        /// decide which step to run.
        /// </summary>
        private Page CurrentPage;
        /// <summary>
        /// Wizard order. Entry i must match tab i in tabctrlPages, because the current page is
        /// looked up by the tab's selected index.
        /// </summary>
        private ReadOnlyCollection<Page> Pages;
        /// <summary>
        /// Set by lbxVersion_SelectionChanged. Its LocalDirectory, SourceDirectory and
        /// LanguageDescriptionFile drive every later path.
        /// </summary>
        private Product selectedProduct = new Product();
        /// <summary>
        /// Language chosen in lbxLanguages. It is used both as an XML element name and as a folder
        /// name below the product's help directory.
        /// </summary>
        private string selectedLanguage = String.Empty;

        /// <summary>
        /// While false, Window_Closing asks for confirmation. It becomes true once the language
        /// file is loaded and when all downloads complete, and turns false again each time a file
        /// download starts.
        /// </summary>
        private bool bShutdownWithoutConfirm = false;

        /// <summary>
        /// Base web folder shared by every product; each product appends its own version folder to
        /// it.
        /// </summary>
        private String FTPDefaultDirectory = "http://www.docs-vendor.example/fileadmin/user_upload/Downloads/Dokumentation/";

        public MainWindow()
        {
            // The named controls used below exist only after this call.
            InitializeComponent();

            // Routes the standard Close command to Close, so it also passes through
            // Window_Closing.
            this.CommandBindings.Add(new CommandBinding(
            ApplicationCommands.Close,
            (sender, args) => this.Close()));
            // These subscriptions are made once and never removed, so restarting the wizard reuses
            // the same downloader and handlers.
            downloader.StateChanged += new EventHandler(downloader_StateChanged);
            downloader.CalculatingFileSize += new FileDownloader.CalculatingFileSizeEventHandler(downloader_CalculatingFileSize);
            downloader.ProgressChanged += new EventHandler(downloader_ProgressChanged);
            downloader.FileDownloadAttempting += new EventHandler(downloader_FileDownloadAttempting);
            downloader.FileDownloadStarted += new EventHandler(downloader_FileDownloadStarted);
            downloader.Completed += new EventHandler(downloader_Completed);
            downloader.CancelRequested += new EventHandler(downloader_CancelRequested);
            downloader.Canceled += new EventHandler(downloader_Canceled);

            //Initialize wizzard pages
            List<Page> tempPagesList = new List<Page>();
            // Five entries, so the page progress bar below runs from 1 to 5.
            tempPagesList.Add(Page.version);
            tempPagesList.Add(Page.language);
            tempPagesList.Add(Page.compare);
            tempPagesList.Add(Page.download);
            tempPagesList.Add(Page.summary);
            tempPagesList.TrimExcess();
            this.Pages = tempPagesList.AsReadOnly();
            this.CurrentPage = Page.version;

            // hide all tabItems - we navigate only by clicking next button, not by clicking tabs
            foreach (TabItem item in this.tabctrlPages.Items)
                item.Visibility = System.Windows.Visibility.Hidden;

            // The page bar counts from 1 while tab indexes start at 0. MoveNext and MovePrevious
            // change both by one.
            this.pbPage.Value = 1;
            this.pbPage.Maximum = Pages.Count;

            // Only Next is shown on the first page, and it stays disabled until lbxVersion reports
            // a selection.
            this.btnBack.Visibility = System.Windows.Visibility.Collapsed;
            this.btnPause.Visibility = System.Windows.Visibility.Collapsed;
            this.btnResume.Visibility = System.Windows.Visibility.Collapsed;
            this.btnCancel.Visibility = System.Windows.Visibility.Collapsed;
            this.btnRestart.Visibility = System.Windows.Visibility.Collapsed;
            this.btnNext.IsEnabled = false;

            // Runs before the list is bound, because a plain List raises no change notifications
            // for items added later.
            this.getInstalledVersions();
            this.lbxVersion.ItemsSource = this.installedProducts;
            // When at least one version was found, selecting index 0 raises
            // lbxVersion_SelectionChanged, which sets selectedProduct and enables Next.
            this.lbxVersion.SelectedIndex = 0;
            this.lbxLanguages.ItemsSource = this.downloadableLanguages;
            this.lbxLanguages.SelectedIndex = 0;
            this.lbxFiles.ItemsSource = this.filesToDownload;
            this.lbxFiles.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        }


        //Zieh ebend das Fenster an der Titelleiste
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so it is only called while the
            // button is pressed.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        #region Navigation
        /// <summary>
        /// Setting SelectedIndex raises tabctrlPages_SelectionChanged before CurrentPage is
        /// updated, so that handler still sees the page being left.
        /// </summary>
        public void MoveNext()
        {
            if (this.tabctrlPages.SelectedIndex < this.tabctrlPages.Items.Count)
            {
                this.pbPage.Value += 1;
                this.tabctrlPages.SelectedIndex += 1;
                this.CurrentPage = this.Pages[this.tabctrlPages.SelectedIndex];
            }
        }

        /// <summary>
        /// Steps back one page and does nothing on the first page.
        /// </summary>
        public void MovePrevious()
        {
            if (this.tabctrlPages.SelectedIndex > 0)
            {
                this.pbPage.Value -= 1;
                this.tabctrlPages.SelectedIndex -= 1;
                this.CurrentPage = this.Pages[this.tabctrlPages.SelectedIndex];
            }
        }
        #endregion

        #region Button Clicks
        /// <summary>
        /// Runs the current page's step and advances only if it succeeds. For example, a failed
        /// connection check on the version page keeps the wizard there and opens the proxy
        /// settings.
        /// </summary>
        private void btnNext_Clicked(object sender, RoutedEventArgs e)
        {
            #region check current page
            switch (this.CurrentPage)
            {
                case Page.version:
                    // The wait cursor covers the proxy check and the language file download. The
                    // saved cursor is restored at the end of this case whatever the outcome.
                    Cursor cursor = this.Cursor;
                    this.Cursor = Cursors.Wait;
                    //check if user had made a selection in version page
                    if (this.selectedProduct.DisplayName != String.Empty)
                    {
                        // The proxy must be set before the connection check so that the check goes
                        // through it.
                        // GetProxy returns null when the manual settings are incomplete or invalid; that counts
                        // as a failed check.
                        System.Net.IWebProxy proxy = this.ProxySettings.GetProxy();
                        this.downloader.SetProxy(proxy);

                        //check if User can connect to the internet
                        if (proxy != null && this.downloader.CheckInternetConnection())
                        {
                            // Once connected, the proxy settings are locked, so later downloads
                            // keep using the proxy already set.
                            this.expProxySetting.IsExpanded = false;
                            this.expProxySetting.IsEnabled = false;
                            this.btnBack.Visibility = System.Windows.Visibility.Visible;

                            //download language file
                            bool languageFileLoaded = this.downloadLanguageSpecificationFile();

                            //read language file and show languages
                            if (languageFileLoaded && this.parseLanguageXML())
                            {
                                // From here, closing the window no longer asks for confirmation
                                // until a file download starts.
                                bShutdownWithoutConfirm = true;
                                this.MoveNext();
                            }
                            else
                                MessageBox.Show((String)FindResource("warningLanguageFileNotLoaded"), Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        }
                        else
                        {
                            // A null proxy and a failed connection both end here, and the settings
                            // are reopened for correction.
                            MessageBox.Show((String)FindResource("warningWrongProxySetting"), Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            this.expProxySetting.IsExpanded = true;
                            this.expProxySetting.IsEnabled = true;
                        }
                    }
                    else
                        MessageBox.Show((String)FindResource("warningNoVersionSelected"), Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);

                    this.Cursor = cursor;
                    break;

                case Page.language:
                    // Compare rebuilds filesToDownload. On failure it has already shown the error,
                    // so the wizard stays on the language page.
                    if (!this.Compare())
                        break;
                    // An empty list means every listed file already exists locally with the same
                    // name and size.
                    if (this.filesToDownload.Count > 0)
                    {
                        MoveNext();
                    }
                    else
                    {
                        MessageBox.Show((String)FindResource("messageBoxLanguageUpToDate"), Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    break;

                case Page.compare:
                    // Downloads go to the product's help folder plus the language, the same folder
                    // Compare scanned.
                    downloader.LocalDirectory = Path.Combine(selectedProduct.LocalDirectory, selectedLanguage);
                    downloader.Product = this.selectedProduct;
                    // Cleared first so a restarted wizard does not keep the previous run's files.
                    downloader.Files.Clear();

                    if (!Directory.Exists(downloader.LocalDirectory))
                        Directory.CreateDirectory(downloader.LocalDirectory);

                    // Converts each entry to the downloader's own FileInfo, carrying the remote
                    // path and the size from the XML.
                    foreach (FileInfo file in this.filesToDownload)
                        downloader.Files.Add(new FileDownloader.FileInfo(file.FilePath, file.FileSize));

                    // During the download only Pause, Resume and Cancel are shown. Which of them
                    // are enabled is set in downloader_StateChanged.
                    this.btnBack.Visibility = System.Windows.Visibility.Collapsed;
                    this.btnNext.Visibility = System.Windows.Visibility.Collapsed;
                    this.btnPause.Visibility = System.Windows.Visibility.Visible;
                    this.btnCancel.Visibility = System.Windows.Visibility.Visible;
                    this.btnResume.Visibility = System.Windows.Visibility.Visible;
                    downloader.Start();
                    this.MoveNext();
                    break;

                // Puts the buttons into the same finished state that tabctrlPages_SelectionChanged
                // sets when leaving the download page, and disables Next.
                case Page.download:
                    this.btnPause.Visibility = System.Windows.Visibility.Collapsed;
                    this.btnCancel.Visibility = System.Windows.Visibility.Collapsed;
                    this.btnRestart.Visibility = System.Windows.Visibility.Visible;


                    this.btnNext.IsEnabled = false;
                    break;

            }
            #endregion
        }

        private void btnBack_Clicked(object sender, RoutedEventArgs e)
        {
            this.MovePrevious();
        }

        private void btnExit_Clicked(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        #endregion

        #region Events
        /// <summary>
        /// Clears every progress display and moves from the download page to the summary page. The
        /// confirmation flag is not changed here.
        /// </summary>
        private void downloader_Canceled(object sender, EventArgs e)
        {
            this.lblSummary.Content = "Download(s) canceled";
            this.pBarFileProgress.Value = 0;
            this.pBarTotalProgress.Value = 0;
            this.lblFileProgress.Content = "-";
            this.lblTotalProgress.Content = "-";
            this.lblFileSize.Content = "-";
            this.lblSavingTo.Content = "-";
            this.MoveNext();
        }

        /// <summary>
        /// This status stays until the Canceled event replaces the page.
        /// </summary>
        private void downloader_CancelRequested(object sender, EventArgs e)
        {
            this.lblStatus.Content = "Canceling downloads...";
        }

        /// <summary>
        /// Allows closing without confirmation and reports the file count from the downloader's
        /// list, which the compare step filled from filesToDownload.
        /// </summary>
        private void downloader_Completed(object sender, EventArgs e)
        {
            bShutdownWithoutConfirm = true;
            this.lblSummary.Content = String.Format("Download complete, downloaded {0} files.",this.downloader.Files.Count);
            this.MoveNext();
        }

        /// <summary>
        /// Each file start clears the close-without-confirm flag, so closing mid-download asks
        /// first. The shared folder part of the remote path is replaced by an ellipsis to shorten
        /// the status, followed by the file's position, e.g. (3/12).
        /// </summary>
        private void downloader_FileDownloadStarted(object sender, EventArgs e)
        {
            bShutdownWithoutConfirm = false;
            this.lblStatus.Content = String.Format("Downloading {0}", downloader.CurrentFile.Path.Replace("fileadmin/user_upload/Downloads/Dokumentation", "...")) + String.Format(" ({0}/{1})",this.downloader.CurrentFileNumber,this.downloader.Files.Count);
            this.lblFileSize.Content = String.Format("File size: {0}", FileDownloader.FormatSizeDecimal(downloader.CurrentFileSize));
            this.lblSavingTo.Content = String.Format("Saving to {0}",downloader.LocalDirectory);
        }

        /// <summary>
        /// Shown before the transfer begins, with the same shortened path as in
        /// downloader_FileDownloadStarted.
        /// </summary>
        private void downloader_FileDownloadAttempting(object sender, EventArgs e)
        {
            this.lblStatus.Content = String.Format("Preparing {0}", downloader.CurrentFile.Path.Replace("fileadmin/user_upload/Downloads/Dokumentation", "..."));
        }

        /// <summary>
        /// The file bar is capped at 100 in case the percentage exceeds it. Total progress and the
        /// time estimate change only when SupportsProgress is true; otherwise they keep their last
        /// values.
        /// </summary>
        private void downloader_ProgressChanged(object sender, EventArgs e)
        {
            Double filePercentage = downloader.CurrentFilePercentage();
            this.pBarFileProgress.Value = Math.Min(filePercentage,100.0);
            this.lblFileProgress.Content = String.Format("Downloaded {0:0.00} ({1:0.00}%)", FileDownloader.FormatSizeDecimal(downloader.CurrentFileProgress), downloader.CurrentFilePercentage()) + String.Format(" - {0}/s", FileDownloader.FormatSizeDecimal((long)downloader.DownloadSpeed));
            if (downloader.SupportsProgress)
            {
                this.pBarTotalProgress.Value = downloader.TotalPercentage();
                this.lblTotalProgress.Content = String.Format("Downloaded {0:0.00} of {1:0.00} ({2:0.00}%)", FileDownloader.FormatSizeDecimal(downloader.TotalProgress), FileDownloader.FormatSizeDecimal(downloader.TotalSize), this.downloader.TotalPercentage());
                // Shows whole minutes and seconds, e.g. 3725 s shows as 62:05.
                this.lblEstimateTime.Content = String.Format("{0:00}:{1:00}", downloader.EstimatedTime / 60, downloader.EstimatedTime % 60);
            }
        }

        /// <summary>
        /// Reports which file's size is being calculated, out of the downloader's file count.
        /// </summary>
        private void downloader_CalculatingFileSize(object sender, int iFileNr)
        {
            this.lblStatus.Content = String.Format("Calculating file sizes - file {0} of {1}", iFileNr, downloader.Files.Count);   
        }

        /// <summary>
        /// Maps the downloader's state flags straight onto the enabled state of Cancel, Pause and
        /// Resume.
        /// </summary>
        private void downloader_StateChanged(object sender, EventArgs e)
        {
            this.btnCancel.IsEnabled = downloader.CanStop;
            this.btnPause.IsEnabled = downloader.CanPause;
            this.btnResume.IsEnabled = downloader.CanResume;
        }
        #endregion

        #region button events

        /// <summary>
        /// Pause, Resume and Stop only forward to the downloader; the buttons' enabled state is set
        /// in downloader_StateChanged.
        /// </summary>
        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            downloader.Pause();
        }

        private void btnResume_Click(object sender, RoutedEventArgs e)
        {
            downloader.Resume();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            downloader.Stop();
        }
        #endregion

        /// <summary>
        /// get the version from the DataDir Registry Key
        /// </summary>
        private void getInstalledVersions()
        {
            // Any exception ends the scan silently and keeps the products added so far, for
            // example a missing key, where dataDirKey is null, or a version part that is not a
            // number.
            try
            {
                //current version key
                using (RegistryKey dataDirKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\DRABEVAN\\DataDir"))
                //all installed programms key value names
                foreach (String valueName in dataDirKey.GetValueNames())
                {
                    //get installed programm key
                    if (valueName.Contains("ProgramDir") && !valueName.Contains("64") && !valueName.Contains("Current"))
                    {
                        // Reads the value through the key's full name; missing values come back
                        // null and are skipped.
                        String productDir = (String)Registry.GetValue(dataDirKey.Name, valueName, null);
                        if (productDir != null)
                        {
                            //get only version number without Programm_ and Programm64_
                            string version = valueName.Split('_')[1];
                            // Versions below 7100 are flagged as early bird. For a version part of
                            // 7100, the display name becomes 7.10 SP0 and the web folder 710SP0,
                            // which is also the folder LANGUAGES.xml is read from.
                            bool isEarlyBird = false;
                            //check if early bird version
                            if (int.Parse(version) < 7100)
                                isEarlyBird = true;
                            //add to installed product list
                            this.installedProducts.Add(new Product()
                            {
                                DisplayName = version.Insert(version.Length - 1, " SP").Insert(1, "."),
                                ProductVersion = int.Parse(version),
                                LocalDirectory = System.IO.Path.Combine(productDir, "HELP"),
                                LanguageDescriptionFile = FTPDefaultDirectory + version.Insert(version.Length - 1, "SP") + "/LANGUAGES.xml",
                                SourceDirectory = (FTPDefaultDirectory + version.Insert(version.Length - 1, "SP")),
                                IsEarlyBird = isEarlyBird
                            });
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// download language specification file
        /// </summary>
        private bool downloadLanguageSpecificationFile()
        {
            // Saves the remote language file under the product's help folder with its remote file
            // name; parseLanguageXML and Compare read that same local path. Exceptions are shown
            // and reported as false.
            bool downloadSuccess = false;
            try
            {
                String file = selectedProduct.LanguageDescriptionFile;
                String localFile = Path.Combine(selectedProduct.LocalDirectory, Path.GetFileName(file));

                downloadSuccess = downloader.DownloadLanguageFile(file, localFile);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + " " + ex.Source + " " + ex.InnerException);
            }
            return downloadSuccess;
        }

        /// <summary>
        /// parse language specification file
        /// </summary>
        private bool parseLanguageXML()
        {
            // The name of each child element of the root Languages element becomes one language
            // entry. A missing root or an unreadable file throws, shows the message and returns
            // false.
            bool success = false;
            this.downloadableLanguages.Clear();
            try
            {
                XDocument langFile = XDocument.Load(Path.Combine(selectedProduct.LocalDirectory,Path.GetFileName(selectedProduct.LanguageDescriptionFile)));
                if (langFile != null)
                {
                    IEnumerable<XName> languages = langFile.Element("Languages").Elements().Select(language => language.Name);
                    foreach(XName lang in languages)
                    {
                        this.downloadableLanguages.Add(Convert.ToString(lang));
                        // Selecting index 0 is how a default language gets chosen;
                        // selectedLanguage itself is set only in lbxLanguages_SelectionChanged.
                        this.lbxLanguages.SelectedIndex = 0;
                    }
                    success = true;
                }

            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + " " + e.Source + " " + e.InnerException);
            }
            return success;
        }

        /// <summary>
        /// Compare local directory with reference directory
        /// </summary>
        private bool Compare()
        {
            // Rebuilds filesToDownload from the language XML, minus files already present locally.
            // Any exception, such as a missing language element or a file without a size
            // attribute, is shown and leaves the result false.
            bool success = false;
            try
            {
                this.filesToDownload.Clear();
                String localDirectory = Path.Combine(selectedProduct.LocalDirectory, selectedLanguage);

                // Local files are keyed by file name and size only, across every subfolder of the
                // language folder. A same-named file of equal size anywhere below it counts as
                // present, whatever its folder or date.
                // A language folder that does not exist yet counts as empty.
                var filesToProcess = (Directory.Exists(localDirectory) ? Directory.GetFiles(localDirectory, "*.*", SearchOption.AllDirectories) : new String[0])
                .Select(filePath => new
                {
                    FileName = Path.GetFileName(filePath),
                    FileSize = new System.IO.FileInfo(filePath).Length,
                    FileLastWriteDate = System.IO.File.GetLastWriteTime(filePath)
                }).ToList();


                // Rereads the language file saved by downloadLanguageSpecificationFile.
                XDocument langFile = XDocument.Load(Path.Combine(selectedProduct.LocalDirectory, Path.GetFileName(selectedProduct.LanguageDescriptionFile)));
                // Each child of the selected language element stands for one subfolder, and its
                // dir attribute gives the remote folder name.
                IEnumerable<XName> subDirectories = langFile.Element("Languages").Element(selectedLanguage).Elements().Select(directory => directory.Name);
                foreach (XName directory in subDirectories)
                {
                    String lv3path = langFile.Element("Languages").Element(selectedLanguage).Element(directory).Attribute("dir").Value;
                    // For language de and dir attribute manuals, a file named a.pdf is fetched
                    // from SourceDirectory/de/manuals/a.pdf. File elements at any depth below the
                    // folder element count. Only those with no local file of the same name and
                    // size are kept.
                    var files = langFile.Element("Languages").Element(selectedLanguage).Element(directory).Descendants("file")
                        .Select(docs => new { FileName = (String)docs.Attribute("name"), DownloadPath = selectedProduct.SourceDirectory + "/" + selectedLanguage + "/" + lv3path + "/" + (String)docs.Attribute("name"), FileSize = (int)docs.Attribute("size") }).ToList().Where(l1 => !filesToProcess.Any(l2 => l1.FileName == l2.FileName && l1.FileSize == l2.FileSize));

                    this.filesToDownload.AddRange(files.Select(file => new FileInfo() { FilePath = file.DownloadPath, FileSize = file.FileSize, FileName = file.FileName }).ToList());

                }

                // The ListBox is bound to a plain List, which raises no change notifications, so
                // the view is refreshed by hand.
                lbxFiles.Items.Refresh();
                success = true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + " " + e.Source + " " + e.InnerException);
            }
            return success;
        }

        #region SelectionChanged

        /// <summary>
        /// Stores the selected product and enables Next; the product's paths are only used once
        /// Next is pressed.
        /// </summary>
        private void lbxVersion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox listBox = sender as ListBox;
            if (listBox != null)
            {
                selectedProduct = (Product)listBox.SelectedItem;
                this.btnNext.IsEnabled = true;
            }
        }

        /// <summary>
        /// Takes the first selected item's text as the language, which Compare also uses as an XML
        /// element name.
        /// </summary>
        private void lbxLanguages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox listBox = sender as ListBox;
            if (listBox != null)
            {
                selectedLanguage = Convert.ToString(listBox.SelectedItems[0]);
            }
        }
        #endregion

        /// <summary>
        /// Grows the window by the proxy panel's height before opening it and shrinks it before
        /// closing it.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            if (!ProxySettings.IsExpanded)
                this.Height += ProxySettings.Height;
            else
                this.Height -= ProxySettings.Height;
            ProxySettings.IsExpanded = !ProxySettings.IsExpanded;
        }

        /// <summary>
        /// Asks only while bShutdownWithoutConfirm is false. Answering No cancels the close; any
        /// other answer lets it go ahead.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!bShutdownWithoutConfirm && MessageBox.Show((String)FindResource("messageBoxExit"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Clearing the selection on every change keeps the file list display-only. The reset
        /// itself raises this handler once more with nothing selected.
        /// </summary>
        private void lbxFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox listBox = sender as ListBox;
            listBox.SelectedIndex = -1;
        }

        /// <summary>
        /// Returns to the version page without clearing the earlier product, language or file list.
        /// SelectedIndex is set before CurrentPage, so tabctrlPages_SelectionChanged still sees the
        /// summary page and changes nothing.
        /// </summary>
        private void btnRestart_Click(object sender, RoutedEventArgs e)
        {
            this.btnBack.Visibility       = System.Windows.Visibility.Collapsed;
            this.btnNext.Visibility       = System.Windows.Visibility.Visible;
            this.btnPause.Visibility        = System.Windows.Visibility.Collapsed;
            this.btnCancel.Visibility       = System.Windows.Visibility.Collapsed;
            this.btnResume.Visibility       = System.Windows.Visibility.Collapsed;
            this.btnRestart.Visibility      = System.Windows.Visibility.Collapsed;
            this.pbPage.Value = 1;
            this.tabctrlPages.SelectedIndex = 0;
            this.CurrentPage = this.Pages[this.tabctrlPages.SelectedIndex];
        }

        /// <summary>
        /// Runs when the tab changes but before the caller updates CurrentPage. So the download
        /// case matches leaving the download page: Pause and Cancel are hidden and Restart appears.
        /// </summary>
        private void tabctrlPages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (this.CurrentPage)
            {
                case Page.download:
                    this.btnPause.Visibility = System.Windows.Visibility.Collapsed;
                    this.btnCancel.Visibility = System.Windows.Visibility.Collapsed;
                    this.btnRestart.Visibility = System.Windows.Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Keeps the window height in step with the proxy panel when it opens or closes.
        /// </summary>
        private void expProxySetting_Expanded(object sender, RoutedEventArgs e)
        {
            this.Height += ProxySettings.Height;
        }

        private void expProxySetting_Collapsed(object sender, RoutedEventArgs e)
        {
            this.Height -= ProxySettings.Height;
        }

        /// <summary>
        /// If no installed version was found, a warning is shown once the content first renders,
        /// and the user is left on the empty version page.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            if (this.lbxVersion.Items.Count == 0)
            {
                MessageBox.Show((String)FindResource("warningNoVersionSelected"), Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Numbered from 1, but the current page is always looked up by tab index through Pages,
        /// never by these values.
        /// </summary>
        private enum Page
        {
            version = 1,
            language = 2,
            compare = 3,
            download = 4,
            summary = 5
        }

    }
}
