/*
 * Main window of a desktop updater for simulator add-ons. On load, InitApp resets the disk log,
 * picks a string dictionary, reads and decrypts two server addresses, loads the configuration,
 * optionally runs the self-update check, detects installed simulators and builds a product tree.
 * The tree is built by comparing each local product XML with an XML file fetched from the chosen
 * server. Selecting a product lists its versions. The Update button runs InstallUpdate, which
 * applies each newer version's file and font actions in list order. For downloads it starts a
 * WebClient and pumps DoEvents until a completion handler sets downloadComplete or cancelUpdate,
 * with curFI, curFontInfo and tempFile carrying the job between the two sides. Two logs are kept:
 * the app log, written by AddToLog and restarted by ClearLog, and a per-version update log held in
 * ls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;

using AlviTraLib;
using AircraftCfgLib;

namespace AlviTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Command-line arguments from the constructor; InitApp decrypts each one and compares it
        /// with the switch that skips the self-update check.
        /// </summary>
        string[] args;
        /// <summary>
        /// Created in the constructor but filled only by LoadConfig in InitApp; ConfigWnd edits
        /// this same instance.
        /// </summary>
        CConfiguration config;
        /// <summary>
        /// Index into SimUtils.XP10Path chosen by CheckXPPaths (0 when there is at most one
        /// install) and passed to LoadUpdateData for every product.
        /// </summary>
        int XP10Index;
        int XP11Index;
        /// <summary>
        /// Writer for the per-version update log; null while no such log is open, in which case
        /// every WriteLog overload returns without writing.
        /// </summary>
        StreamWriter ls;
        /// <summary>
        /// File entry whose download is in flight; FileActionAdd sets it before starting the
        /// download so HandleFileDownloadComplete can read its Source and Dest.
        /// </summary>
        CFileInfo curFI;
        /// <summary>
        /// Font entry whose download is in flight, set by FontsActionAdd for
        /// HandleFontDownloadComplete in the same way as curFI.
        /// </summary>
        CFontsInfo curFontInfo;
        /// <summary>
        /// Shared cancel flag: set by the completion handlers and the add actions, polled by the
        /// download wait loops, and read by InstallUpdate to stop the run.
        /// </summary>
        bool cancelUpdate;
        /// <summary>
        /// Set true only at the very end of a successful completion handler; the waiting action
        /// resets it to false so the next download starts from false.
        /// </summary>
        bool downloadComplete;

        /// <summary>
        /// True until the first product selection, so the startup messages stay visible instead of
        /// being cleared by that first selection.
        /// </summary>
        bool startup = true;

        /// <summary>
        /// Filled by LoadURIs from the first decrypted line of the URI file.
        /// </summary>
        private string serverEU = "";
        /// <summary>
        /// Filled by LoadURIs from the second decrypted line of the URI file.
        /// </summary>
        private string serverWorld = "";
        /// <summary>
        /// Active base address chosen by config.UseEUServer, always given a trailing slash before
        /// use so that relative parts can be appended.
        /// </summary>
        private string server = "";
        /// <summary>
        /// Path of the zip being downloaded; set by the add actions and opened and deleted by the
        /// completion handlers.
        /// </summary>
        private string tempFile = "";

        /// <summary>
        /// Only stores the arguments and creates an unloaded configuration; all loading waits until
        /// the window's Loaded event runs InitApp.
        /// </summary>
        public MainWindow(string[] aArgs)
        {
            InitializeComponent();

            args = aArgs;
            config = new CConfiguration();
        }


        /// <summary>
        /// Startup runs on Loaded rather than in the constructor, so the log text box and other
        /// controls exist when InitApp writes to them.
        /// </summary>
        private void AlviTraWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Setup App
            InitApp();
        }


        /// <summary>
        /// The order of the steps matters. ClearLog starts a fresh disk log. The dictionary must be
        /// merged before any _res call. The URIs and the config must both be loaded before server
        /// can be chosen. server must be set before the self-update check and GetProductList use
        /// it. CheckXPPaths reads the paths that GetFSPaths just detected.
        /// </summary>
        private void InitApp()
        {
            ClearLog();
            SetLanguageDictionary();

            // The progress bar is shown only while InstallUpdate runs.
            pbProgress.Visibility = Visibility.Hidden;

            AddToLog("Loading URIs", true);
            // LoadURIs has already shown its own error. The return after Shutdown is needed
            // because Shutdown does not stop this method from running on.
            if (!LoadURIs())
            {
                Application.Current.Shutdown();
                return;
            }
            AddToLog("URIs loaded", true);

            AddToLog("Loading configurations", true);
            if (!config.LoadConfig())
            {
                Application.Current.Shutdown();
                return;
            }
            AddToLog("Configurations loaded", true);

            // Any failure while reading or decrypting the private file is swallowed, leaving
            // config.Private as LoadConfig set it.
            try
            {
                string privFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Telrebex", "AlviTra", "AlviTra.prv");
                // Read private config
                if (File.Exists(privFile))
                {
                    using (StreamReader ss = new StreamReader(privFile))
                    {
                        // Private access is granted only when the decrypted file content equals
                        // the expected code exactly; any other content sets it to false.
                        string p = ss.ReadToEnd().Decrypt(TextCrypt.PrivateKey);
                        config.Private = (p == "PRIVATE_ACCESS_CODE_PLACEHOLDER");
                    }
                }
            }
            catch (Exception)
            {
            }

            LogConfigInfo();

            // The same selection is repeated in bConfig_Click after the settings change. A base
            // without a trailing slash gets one, so that the product ID and file name can be
            // appended to form a path.
            server = config.UseEUServer ? serverEU : serverWorld;

            if (!server.EndsWith("/"))
            {
                server = server + "/";
            }

            bool updateUpdater = true;
            // Every argument is decrypted with the argument key; a case-insensitive match anywhere
            // in the list turns off the self-update check.
            foreach (string s in args)
            {
                if (s.Decrypt("ARGS_KEY_PLACEHOLDER").ToLower() == "-noupdater")
                {
                    updateUpdater = false;
                }
            }

            if (updateUpdater)
            {
                // Check for AlviTra update
                AddToLog("Before CheckUpdaterUpdates()", true);
                bool exitApp = false;
                // CheckForUpdaterUpdates returns true only when both the installed and the
                // available version were read. The app closes only when it also set exitApp.
                if (CheckForUpdaterUpdates(ref exitApp))
                {
                    AddToLog("Update found. Exiting AlviTra", true);
                    if (exitApp)
                    {
                        Application.Current.Shutdown();
                        return;
                    }
                }
                AddToLog("After CheckUpdaterUpdates()", true);
            }

            // Get Sim install paths
            AddToLog("Before GetFSPaths()", true);
            GetFSPaths();
            AddToLog("After GetFSPaths()", true);

            AddToLog("Before CheckXPPaths()", true);
            CheckXPPaths();
            AddToLog("After CheckXPPaths()", true);

            // Pumps the dispatcher so the window and log can repaint before the long product scan
            // starts.
            DoEvents();

            // Get Product list
            AddToLog("Before GetProductList()", true);
            // An empty or unreadable product folder makes GetProductList return false, and the app
            // then closes. Individual bad product files never cause this.
            if (!GetProductList())
            {
                AddToLog("GetProductList() failed", true);
                Application.Current.Shutdown();
            }
            AddToLog("After GetProductList()", true);

            AddToLog("Application startup complete", true);
        }


        #region TreeView handling
        /// <summary>
        /// Header items for platforms are direct children of the TreeView and carry no product.
        /// Product items hold their CProductInfo in Tag, which is what the cast below relies on.
        /// </summary>
        private void tvProducts_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (tvProducts.SelectedItem == null)
            {
                return;
            }

            TreeViewItem tviPI = (TreeViewItem)tvProducts.SelectedItem;
            if (tviPI.Parent is TreeView)
            {
                // Platform header
                return;
            }

            CProductInfo pi = (CProductInfo)tviPI.Tag;

            // new selection --> clear log
            if (!startup)
            {
                ClearLog();
            }
            else
            {
                startup = false;
            }
            AddToLog(string.Format(_res("sicProductName"), pi.Productname, pi.PlatformString()), false);
            AddToLog("", false);

            if (pi.UseAddonXML)
            {
                AddToLog(string.Format(_res("sicAddonPath"), pi.InstPath), false);
                AddToLog("", false);
            }

            AddToLog("", false);
            AddToLog(string.Format(_res("sicInstVersion"), pi.CurrentVersion.ToString()), false);
            // LatestVersionIndex of -1 means there is no version entry to offer. Otherwise it
            // indexes Versions to get the texts shown here.
            if (pi.LatestVersionIndex != -1)
            {
                CVersionInfo vi = pi.Versions[pi.LatestVersionIndex];
                if (string.IsNullOrEmpty(vi.DescText) || pi.AvailVersion.ToString().Contains(vi.DescText))
                {
                    AddToLog(string.Format(_res("sicAvailVersionA"), pi.AvailVersion.ToString()), false);
                }
                else
                {
                    AddToLog(string.Format(_res("sicAvailVersionB"), pi.AvailVersion.ToString(), vi.DescText), false);
                }
                // Update is allowed only when the server version is newer and the product is not
                // flagged as needing a new installer.
                bUpdate.IsEnabled = (pi.AvailVersion > pi.CurrentVersion) && (!pi.NewInstaller);

                AddToLog(_res("sicUpdateDesc"), false);
                string desc = vi.DispText;

                if (!string.IsNullOrEmpty(desc))
                {
                    AddToLog(desc, false);
                }
                if (vi.NewInstaller)
                {
                    AddToLog(System.Environment.NewLine, false);
                    AddToLog(string.Format(_res("sicUpdateNewInst"), System.Environment.NewLine), false);
                }
            }
            else
            {
                bUpdate.IsEnabled = false;
                AddToLog(_res("sicNoUpdates"), false);
            }
        }

        /// <summary>
        /// Platform headers are ignored. On success the item turns navy (the colour GetProductList
        /// uses for up-to-date products), and the button is re-evaluated with the product's values
        /// after the install.
        /// </summary>
        private void bUpdate_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem tviPI = (TreeViewItem)tvProducts.SelectedItem;
            if (tviPI.Parent is TreeView)
            {
                return;
            }

            CProductInfo pi = (CProductInfo)tviPI.Tag;
            if (InstallUpdate(pi))
            {
                AddToLog(_res("updUpdateComplete"), false);
                // Mark tree view item as updated
                tviPI.Foreground = Brushes.Navy;

                bUpdate.IsEnabled = (pi.AvailVersion > pi.CurrentVersion) && (!pi.NewInstaller);
            }
        }

        /// <summary>
        /// Copies the whole log to the clipboard and then restores the user's own selection;
        /// BeginChange and EndChange group the temporary selection changes into one change.
        /// </summary>
        private void bCopyLog_Click(object sender, RoutedEventArgs e)
        {
            tbLog.BeginChange();
            int selStart = tbLog.SelectionStart;
            int selLen = tbLog.SelectionLength;
            tbLog.SelectAll();
            tbLog.Copy();
            tbLog.SelectionStart = selStart;
            tbLog.SelectionLength = selLen;
            tbLog.EndChange();
        }

        /// <summary>
        /// ConfigWnd edits config directly. After OK the settings are saved, the server is
        /// reselected and the config is reloaded. The product list is rebuilt only when the
        /// Experimental setting changed, since that decides which versions are offered.
        /// </summary>
        private void bConfig_Click(object sender, RoutedEventArgs e)
        {
            // Captured before the dialog runs so a change to Experimental can be detected
            // afterwards.
            bool exp = config.Experimental;

            ConfigWnd cfgWnd = new ConfigWnd(config);
            cfgWnd.ShowDialog();

            if (cfgWnd.DialogResult != null && (bool)cfgWnd.DialogResult)
            {
                if (!config.SaveConfig())
                {
                    UpdaterUtils.ShowError(_res("cfgSaveError"));
                }
                else
                {
                    server = config.UseEUServer ? serverEU : serverWorld;
                    if (!server.EndsWith("/"))
                    {
                        server = server + "/";
                    }

                    LogConfigInfo();

                    // reload config to get private
                    config.LoadConfig();

                    if (exp != config.Experimental)
                    {
                        // We need to see if new producets are available
                        if (!GetProductList())
                        {
                            AddToLog("GetProductList() failed", true);
                            Application.Current.Shutdown();
                        }
                    }
                }
            }
        }
        #endregion


        // Product List handling
        private bool GetProductList()
        {
            // Builds the product tree. Each *.xml in the Products folder under Documents supplies
            // a product's installed data. The matching server file for that product is fetched and
            // parsed. The product is kept only if its platform is installed. Returns false only
            // when the folder is missing, cannot be read, or holds no XML files. Each of those
            // exits closes the loading window and restores the cursor.
            LoadWindow lw = new LoadWindow();
            lw.Owner = this;
            lw.Left = Left + 100;
            lw.Top = Top + 200;
            lw.Show();

            List<CProductInfo> pList = new List<CProductInfo>();
            // Clearing first lets a reload after a settings change replace the tree instead of
            // adding to it.
            tvProducts.Items.Clear();

            Cursor = Cursors.Wait;

            // Lets find out where our AlviTra folder is located
            string persDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string asuDir = Path.Combine(persDir, "Telrebex", "AlviTra", "Products");
            AddToLog("Document folder: " + persDir, true);
            AddToLog("Product folder: " + asuDir, true);
            string[] files = null;
            try
            {
                files = Directory.GetFiles(asuDir, "*.xml");
            }
            catch(DirectoryNotFoundException)
            {
                lw.Close();
                Cursor = Cursors.Arrow;
                UpdaterUtils.ShowError(string.Format(_res("gplASUFolderNotFound"), asuDir));
                return false;
            }
            catch(Exception e)
            {
                lw.Close();
                Cursor = Cursors.Arrow;
                UpdaterUtils.ShowError(string.Format(_res("gplASUFolderNoAccess"), asuDir), e);
                return false;
            }
            
            // An empty folder counts as failure, so the caller shuts the app down.
            if(files.Count() == 0)
            {
                lw.Close();
                Cursor = Cursors.Arrow;
                UpdaterUtils.ShowError(_res("gplNoProducts"));
                return false;
            }
            int flCount = files.Count();

            AddToLog(flCount.ToString() + " files found in product folder", true);

            // One XmlDocument is reused: LoadXml fills it with the local product data, then Load
            // replaces that with the server document for the same product.
            XmlDocument doc = new XmlDocument();

            foreach (string fl in files)
            {
                string xmlText;

                // read product data
                using (StreamReader sr = new StreamReader(fl))
                {
                    xmlText = sr.ReadToEnd();
                }

                // Empty product files are skipped without any log entry.
                if (!string.IsNullOrEmpty(xmlText))
                {
                    AddToLog("Product file " + fl + " read successfully", true);

                    // When the first three characters have the code values EF, BB and BF, they are
                    // dropped before parsing.
                    if(xmlText.Length > 3)
                    {
                        byte c0 = Convert.ToByte(xmlText[0]);
                        byte c1 = Convert.ToByte(xmlText[1]);
                        byte c2 = Convert.ToByte(xmlText[2]);
                        if(c0 == 0xef && c1 == 0xbb && c2 == 0xbf)
                        {
                            // remove utf8 bom mark
                            xmlText = xmlText.Remove(0, 3);
                            AddToLog("UTF-8 BOM mark removed", true);
                        }
                    }

                    // Preprocess to make sure the parser does not break
                    // there are text strings in the private section of the xml which may
                    // contain & which will make the constructor fail
                    // so replace it before parsing
                    xmlText = xmlText.Replace("&", "&amp;");

                    doc.LoadXml(xmlText);
                    AddToLog("Product file " + fl + " parsed successfully", true);

                    // The product keeps its XML path and the shared config, which it later reads
                    // for Experimental and Private.
                    CProductInfo pi = new CProductInfo(fl, config);

                    // A product whose local data fails to load is logged visibly with its
                    // ErrorText and skipped; the other products are still processed.
                    if (!pi.LoadInstalledData(doc))
                    {
                        AddToLog(pi.Productname + ":", false);
                        if (!string.IsNullOrEmpty(pi.ErrorText))
                        {
                            AddToLog(pi.ErrorText, false);
                        }
                        AddToLog(_res("gplIgnore"), false);
                        DoEvents();
                        continue;
                    }

                    // load available version
                    string downloadUri = server + pi.AUID + "/alvitra.xml";
                    AddToLog("Server-URI = " + downloadUri, true);

                    try
                    {
                        // Load fetches the server file synchronously by URI. Any failure logs the
                        // address and the full exception, and only that product is skipped.
                        doc.Load(downloadUri);
                        AddToLog("Server document loaded", true);
                    }
                    catch(Exception e)
                    {
                        AddToLog(pi.Productname + ":", false);
                        AddToLog(_res("gplSvrVerFileMissing"), false);
                        AddToLog(downloadUri, false);
                        AddToLog(e.ToString(), false);
                        AddToLog(_res("gplIgnore"), false);
                        continue;
                    }

                    // The XP indexes chosen in CheckXPPaths are passed in with the server data.
                    if (!pi.LoadUpdateData(doc, server, XP10Index, XP11Index))
                    {
                        AddToLog(pi.Productname + ":", false);
                        if (!string.IsNullOrEmpty(pi.ErrorText))
                        {
                            AddToLog(pi.ErrorText, false);
                        }
                        AddToLog(_res("gplIgnore"), false);
                        DoEvents();
                        continue;
                    }

                    // Skip products whose sim is not installed
                    if (SimUtils.IsPlatformAvailable(pi.Platform))
                    {
                        pList.Add(pi);
                        AddToLog("Product added to list", true);
                    }
                    DoEvents();
                }
            }
            // sort products by name
            pList = pList.OrderBy(o => o.Productname).ToList();
            // sort products by platform
            pList = pList.OrderBy(o => o.Platform).ToList();

            // generate tree view
            EPlatform lastPlatform = EPlatform.Unknown;
            // OrderBy is a stable sort, so sorting by name and then by platform groups the
            // products by platform with names in order inside each group. A new header is made
            // each time the platform differs from the previous product's.
            TreeViewItem tviPlatform = null;
            foreach (var pi in pList)
            {
                if (lastPlatform != pi.Platform)
                {                    
                    tviPlatform = new TreeViewItem();
                    tviPlatform.Header = pi.PlatformString();
                    tviPlatform.ExpandSubtree();
                    lastPlatform = pi.Platform;
                    tvProducts.Items.Add(tviPlatform);
                }

                TreeViewItem tviProduct = new TreeViewItem();
                tviProduct.Header = pi.Productname;
                tviProduct.Tag = pi;
                // Red marks products with a newer server version and navy marks up-to-date ones,
                // matching the colour bUpdate_Click sets after an install.
                if (pi.AvailVersion > pi.CurrentVersion)
                {
                    tviProduct.Foreground = Brushes.Red;
                }
                else
                {
                    tviProduct.Foreground = Brushes.Navy;
                }

                tviPlatform.Items.Add(tviProduct);
            }

            lw.Close();
            Cursor = Cursors.Arrow;
            return true;
        }


        // Detect installation paths
        private void GetFSPaths()
        {
            // SimUtils.GetFSPaths fills static flags, paths and versions for each supported
            // simulator. Each one that is available is then written to the visible log using its
            // own localized format.
            AddToLog("Before GetFSPaths()", true);
            SimUtils.GetFSPaths();
            AddToLog("After GetFSPaths()", true);
            if (SimUtils.MSFSAvail)
            {
                AddToLog("Before output MSFS version", true);
                AddToLog(string.Format(_res("simMSFS"), SimUtils.MSFSPath), false);
                AddToLog("Before output MSFS version", true);
            }

            if (SimUtils.P3D5Avail)
            {
                AddToLog("Before output P3Dv5 version", true);
                AddToLog(string.Format(_res("simP3D5"), SimUtils.P3D5Path, SimUtils.P3D5Version), false);
                AddToLog("Before output P3Dv5 version", true);
            }
            if(SimUtils.P3D4Avail)
            {
                AddToLog("Before output P3Dv4 version", true);
                AddToLog(string.Format(_res("simP3D4"), SimUtils.P3D4Path, SimUtils.P3D4Version), false);
                AddToLog("Before output P3Dv4 version", true);
            }
            if(SimUtils.P3D3Avail)
            {
                AddToLog("Before output P3Dv3 version", true);
                AddToLog(string.Format(_res("simP3D3"), SimUtils.P3D3Path, SimUtils.P3D3Version), false);
                AddToLog("Before output P3Dv3 version", true);
            }
            if(SimUtils.FSXSEAvail)
            {
                AddToLog("Before output FSX-SE version", true);
                AddToLog(string.Format(_res("simFSXSE"), SimUtils.FSXSEPath, SimUtils.FSXSEVersion), false);
                AddToLog("Before output FSX-SE version", true);
            }
            if(SimUtils.FSXAvail)
            {
                AddToLog("Before output FSX version", true);
                AddToLog(string.Format(_res("simFSX"), SimUtils.FSXPath, SimUtils.FSXVersion), false);
            }
            AddToLog("Before output FSX version", true);
            // Several installs of one version can exist, so they are joined with "; ". For
            // example, paths A and B with versions 11.50 and 11.41 print as "A (11.50); B
            // (11.41)".
            if (SimUtils.XP11Avail && SimUtils.XP11Path.Count > 0)
            {
                AddToLog("Before output X-Plane 11 version", true);
                string xpinf = "";
                for(int i = 0; i < SimUtils.XP11Path.Count; i++)
                {
                    if(i > 0)
                    {
                        xpinf += "; ";
                    }
                    xpinf += SimUtils.XP11Path[i] + " (" + SimUtils.XP11Version[i] + ")";
                }
                AddToLog(string.Format(_res("simXP11"), xpinf), false);
                AddToLog("After output X-Plane 11 version", true);
            }
            if(SimUtils.XP10Avail && SimUtils.XP10Path.Count > 0)
            {
                AddToLog("Before output X-Plane 10 version", true);
                string xpinf = "";
                for(int i = 0; i < SimUtils.XP10Path.Count; i++)
                {
                    if(i > 0)
                    {
                        xpinf += "; ";
                    }
                    xpinf += SimUtils.XP10Path[i] + " (" + SimUtils.XP10Version[i] + ")";
                }
                AddToLog(string.Format(_res("simXP10"), xpinf), false);
                AddToLog("Before output X-Plane 10 version", true);
            }

            // The blank separator line is written only when at least one of these five platforms
            // was found.
            if (SimUtils.P3D5Avail || SimUtils.P3D4Avail || SimUtils.P3D3Avail ||
                SimUtils.FSXSEAvail || SimUtils.FSXAvail)
            {
                AddToLog("", false);
            }
        }

        /// <summary>
        /// With zero or one install the index is 0. With more, a dialog asks the user to pick one;
        /// if it is dismissed without OK, the index keeps its previous value, which is 0 on first
        /// use.
        /// </summary>
        private void CheckXPPaths()
        {
            if (SimUtils.XP10Path.Count <= 1)
            {
                XP10Index = 0;
            }
            else
            {
                XPSelectDlg dlg = new XPSelectDlg();
                dlg.Title = "Select X-Plane 10 Version";
                dlg.XPPaths = SimUtils.XP10Path;
                dlg.ShowDialog();

                if (dlg.DialogResult != null && (bool)dlg.DialogResult)
                {
                    XP10Index = dlg.XPIndex;
                }
            }

            if (SimUtils.XP11Path.Count <= 1)
            {
                XP11Index = 0;
            }
            else
            {
                XPSelectDlg dlg = new XPSelectDlg();
                dlg.Title = "Select X-Plane 11 Version";
                dlg.XPPaths = SimUtils.XP11Path;
                dlg.ShowDialog();

                if (dlg.DialogResult != null && (bool)dlg.DialogResult)
                {
                    XP11Index = dlg.XPIndex;
                }
            }
        }

        /// <summary>
        /// Applies every newer version that the config allows, in list order, and returns true on
        /// success, including when no version qualified. Liveries are backed up before the run and
        /// restored after it, even when it was cancelled. The new version is written only if
        /// nothing was cancelled. For example, with current 1.0 and versions 1.1 and 1.2 both
        /// qualifying, both are applied and 1.2 is stored.
        /// </summary>
        private bool InstallUpdate(CProductInfo pi)
        {
            // Base URI of the product's folder on the server; each action appends its Source to
            // it.
            string downloadUri = server + pi.AUID + "/";
            bool rebootNeeded = false;

            AddToLog("", false);
            Version newVersion = null;
            cancelUpdate = false;

            pbProgress.Visibility = Visibility.Visible;

            Mouse.OverrideCursor = Cursors.Wait;

            // backup liveries
            bool backupLiveryFailed = false;
            // Only platforms for which IsP3DorFSX is true get a livery backup. A failed backup
            // also suppresses the restore step below.
            if (UpdaterUtils.IsP3DorFSX(pi.Platform))
            {
                if (!BackupLiveries(pi))
                {
                    backupLiveryFailed = true;
                    AddToLog("Aircraft.cfg livery entries could not be backed up!", false);
                }
            }

            foreach (CVersionInfo vi in pi.Versions)
            {
                // check if the update is above our current version
                if (pi.CurrentVersion >= vi.Release || vi.Obsolete)
                {
                    // not a newer version, ignore
                    continue;
                }

                // check config level
                if (vi.Experimental && !config.Experimental)
                {
                    // update requires experimental isntalled
                    continue;
                }

                // chec for private versions
                if (!config.Private && vi.Private)
                {
                    // not configured for private versions
                    continue;
                }

                // Open log file
                CreateLog(pi, vi);

                // One version that needs a reboot is enough for the reboot notice to be shown at
                // the end.
                if (vi.RequireReboot)
                {
                    rebootNeeded = true;
                }

                // A version that needs a higher starting version stops the whole run. For example,
                // with current 1.0 and MinVersion 1.1 the run stops, even though later versions
                // might not need that.
                if (pi.CurrentVersion < vi.MinVersion)
                {
                    AddToLog(string.Format(_res("updMinVersion"), vi.MinVersion), false);
                    cancelUpdate = true;
                    break;
                }


                // Process files
                foreach (CFileInfo fi in vi.Files)
                {
                    // Each action returns true to cancel, and the loop stops at the first such
                    // action. Removes and executes return their own result, which overwrites the
                    // field here.
                    switch (fi.Action)
                    {
                        case EFileAction.Add:
                            cancelUpdate = FileActionAdd(fi, downloadUri);
                            break;
                        case EFileAction.Remove:
                            cancelUpdate = FileActionRemove(fi, downloadUri);
                            break;
                        case EFileAction.RemoveFolder:
                            cancelUpdate = FileActionRemoveFolder(fi, downloadUri);
                            break;
                        case EFileAction.Execute:
                            cancelUpdate = FileActionExecute(fi, downloadUri);
                            break;
                        default:
                            // cant happen
                            break;
                    }

                    if(cancelUpdate)
                    {
                        break;
                    }
                }

                // Fonts are skipped when a file action has already cancelled.
                foreach (CFontsInfo fi in vi.Fonts)
                {
                    if (cancelUpdate)
                    {
                        break;
                    }
                    switch (fi.Action)
                    {
                        case EFontsAction.Install:
                            cancelUpdate = FontsActionAdd(fi, downloadUri);
                            break;
                        default:
                            // cant happen
                            break;
                    }
                }

                if (cancelUpdate)
                {
                    break;
                }

                // Records only versions whose actions all finished, so newVersion holds the last
                // version that was fully applied.
                newVersion = vi.Release;
            }

            if(UpdaterUtils.IsP3DorFSX(pi.Platform) && !backupLiveryFailed)
            {
                if(!RestoreLiveries(pi))
                {
                    AddToLog("Restoring liveries in aircraft.cfg files failed!", false);
                }
            }

            pbProgress.Visibility = Visibility.Hidden;

            // The stored version is updated only when no step cancelled and at least one version
            // ran.
            if(!cancelUpdate && newVersion != null)
            {
                // write new version number
                pi.UpdateVersion(newVersion);
                AddToLog(newVersion.ToString(), false);
            }

            // These lines go to the last version's update log; if no version qualified, ls is null
            // and nothing is written.
            if(cancelUpdate)
            {
                WriteLog(System.Environment.NewLine + "Update cancelled!");
            }
            else
            {
                if(rebootNeeded)
                {
                    AddToLog("*************************************************************************************", false);
                    AddToLog(_res("updReboot"), false );
                    AddToLog("*************************************************************************************", false);
                }
                WriteLog(System.Environment.NewLine + "Update successful!");
            }
            CloseLog();

            Mouse.OverrideCursor = null;
            return !cancelUpdate;
        }

        /// <summary>
        /// Raised by WebClient when a file download ends. An error or cancellation sets
        /// cancelUpdate, which ends the wait loop in FileActionAdd. Otherwise every entry of the
        /// zip is extracted below curFI.Dest, overwriting existing files, and downloadComplete is
        /// set.
        /// </summary>
        private void HandleFileDownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            if(e.Error != null)
            {
                AddToLog(string.Format(_res("updDownloadError"), curFI.Source, System.Environment.NewLine, e.Error), false);
                AddToLog(_res("updUpdateCancel"), false);
                cancelUpdate = true;
                return;
            }
            if(e.Cancelled)
            {
                AddToLog( string.Format(_res("updDownloadCancel"), curFI.Source), false);
                AddToLog(_res("updUpdateCancel"), false);
                cancelUpdate = true;
                return;
            }
            // Keeps the window responsive for about 300 ms before the archive is opened.
            DoEvents();
            Thread.Sleep(100);
            DoEvents();
            Thread.Sleep(100);
            DoEvents();
            Thread.Sleep(100);
            DoEvents();
            // File downloaded successfully
            AddToLog(string.Format(_res("updInstalling"), curFI.Source), false);

            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(tempFile))
                {
                    foreach (ZipArchiveEntry zae in archive.Entries)
                    {
                        // Entries with an empty Name (directory entries) and names starting with a
                        // dot are skipped. Only the file name is checked, not the folders in its
                        // path.
                        if (zae.Name.StartsWith(".") || String.IsNullOrEmpty(zae.Name))
                        {
                            continue;
                        }
                        string dest = Path.Combine(curFI.Dest, zae.FullName);
                        // in case the archive was created using linux:
                        dest = dest.Replace("/", "\\");
                        // An entry such as "../x.dll" would resolve outside Dest. It throws, which
                        // the catch below turns into a cancelled update.
                        if (!IsInsideFolder(dest, curFI.Dest))
                        {
                            throw new IOException(string.Format("Archive entry {0} lies outside the target folder", zae.FullName));
                        }
                        string d = Path.GetDirectoryName(dest);
                        if (!Directory.Exists(d))
                        {
                            Directory.CreateDirectory(d);
                        }
                        zae.ExtractToFile(dest, true);
                        WriteLog(zae.Name, dest);
                        DoEvents();
                    }
                }
            }
            catch (Exception ex)
            {
                // Entries extracted before the failing one stay on disk.
                AddToLog(string.Format(_res("updInstallErrorB"), curFI.Source, System.Environment.NewLine, ex.ToString()), false);
                AddToLog(_res("updUpdateCancel"), false);
                cancelUpdate = true;
                return;
            }
            DoEvents();
            // delete temp file
            try
            {
                // A temp file that cannot be deleted is ignored and does not affect the result.
                File.Delete(tempFile);
            }
            catch (Exception)
            {
            }

            downloadComplete = true;
        }

        /// <summary>
        /// Extracts the font zip into a fresh __AlviTra folder under the temp path. Next, it copies
        /// the FontReg build matching the OS bitness there as FontReg.exe and runs it hidden with
        /// /copy. It then waits until no fontreg process is left, and finally deletes the folder
        /// and the zip. An error or a cancelled download sets cancelUpdate just as in the file
        /// handler.
        /// </summary>
        private void HandleFontDownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                AddToLog(string.Format(_res("updDownloadError"), curFontInfo.Source, System.Environment.NewLine, e.Error), false);
                AddToLog(_res("updUpdateCancel"), false);
                cancelUpdate = true;
                return;
            }
            if (e.Cancelled)
            {
                AddToLog(string.Format(_res("updDownloadCancel"), curFontInfo.Source), false);
                AddToLog(_res("updUpdateCancel"), false);
                cancelUpdate = true;
                return;
            }
            DoEvents();
            Thread.Sleep(100);
            DoEvents();
            Thread.Sleep(100);
            DoEvents();
            Thread.Sleep(100);
            DoEvents();
            // File downloaded successfully
            AddToLog(string.Format(_res("updInstalling"), curFontInfo.Source), false);

            string tmpFolder = Path.Combine(Path.GetTempPath(), "__AlviTra");
            // Deleting any earlier folder first means only files from this archive are in it when
            // the tool runs.
            if (Directory.Exists(tmpFolder))
            {
                Directory.Delete(tmpFolder, true);
            }

            Directory.CreateDirectory(tmpFolder);

            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(tempFile))
                {
                    foreach (ZipArchiveEntry zae in archive.Entries)
                    {
                        if (zae.Name.StartsWith(".") || String.IsNullOrEmpty(zae.Name))
                        {
                            continue;
                        }
                        string dest = Path.Combine(tmpFolder, zae.FullName);
                        // in case the archive was created using linux:
                        dest = dest.Replace("/", "\\");
                        if (!IsInsideFolder(dest, tmpFolder))
                        {
                            throw new IOException(string.Format("Archive entry {0} lies outside the target folder", zae.FullName));
                        }
                        string d = Path.GetDirectoryName(dest);
                        if (!Directory.Exists(d))
                        {
                            Directory.CreateDirectory(d);
                        }
                        zae.ExtractToFile(dest, true);
                        WriteLog(zae.Name, dest);
                        DoEvents();
                    }
                }
            }
            catch (Exception ex)
            {
                AddToLog(string.Format(_res("updInstallErrorB"), curFontInfo.Source, System.Environment.NewLine, ex.ToString()), false);
                AddToLog(_res("updUpdateCancel"), false);
                cancelUpdate = true;
                return;
            }

            // Copy the font registration tool and run it
            string currentFolder = Process.GetCurrentProcess().MainModule.FileName;
            currentFolder = Path.GetDirectoryName(currentFolder);
            string fontReg = Path.Combine(tmpFolder, "FontReg.exe");
            if (Environment.Is64BitOperatingSystem)
            {
                currentFolder = Path.Combine(currentFolder, "FontReg_64.exe");
            }
            else
            {
                currentFolder = Path.Combine(currentFolder, "FontReg_32.exe");
            }
            File.Copy(currentFolder, fontReg);

            // The tool starts with the temp folder, which holds the extracted files, as its
            // working directory; the previous directory is restored once it ends.
            string currdir = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Path.GetDirectoryName(fontReg));
            Process.Start(new ProcessStartInfo { FileName = "FontReg.exe", Arguments = "/copy",
                                UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden});

            // Polls every 100 ms while pumping the UI; the wait ends once no process named fontreg
            // (in any case) exists.
            while(IsFontRegRunning())
            {
                DoEvents();
                Thread.Sleep(100);
            }

            Directory.SetCurrentDirectory(currdir);

            // delete temp folder
            try
            {
                if (Directory.Exists(tmpFolder))
                {
                    Directory.Delete(tmpFolder, true);
                }
            }
            catch (Exception)
            {
            }

            DoEvents();
            // delete temp file
            try
            {
                File.Delete(tempFile);
            }
            catch (Exception)
            {
            }

            downloadComplete = true;
        }

        /// <summary>
        /// The percentage (0 to 100) goes straight to the bar. The pump lets the bar repaint while
        /// the caller waits.
        /// </summary>
        private void HandleDownloadProgress(object sender, DownloadProgressChangedEventArgs e)
        {
            pbProgress.Value = e.ProgressPercentage;
            DoEvents();
        }

        /// <summary>
        /// Compares process names in lower case, so any process named FontReg, whatever its case,
        /// counts.
        /// </summary>
        private bool IsFontRegRunning()
        {
            Process[] processlist = Process.GetProcesses();

            foreach (Process theprocess in processlist)
            {
                if (theprocess.ProcessName.ToLower() == "fontreg")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// GetFullPath resolves ".." segments before the prefix test. The root gets a trailing
        /// separator so that a base of C:\T does not match C:\T2\x. The comparison ignores case,
        /// and an empty base means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string path, string baseFolder)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clears the cancel flag and sets curFI and tempFile for the handler. It then starts the
        /// async download and spins DoEvents until the handler sets downloadComplete or
        /// cancelUpdate. downloadComplete is reset for the next action, and the field's value is
        /// returned.
        /// </summary>
        private bool FileActionAdd(CFileInfo fi, string baseURI)
        {
            cancelUpdate = false;

            curFI = fi;
            string downloadURI = baseURI + curFI.Source;

            try
            {
                // download file to temp
                tempFile = UpdaterUtils.GetTempFile();
                if(File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }

                AddToLog(string.Format(_res("updDownloadUnzip"), curFI.Source), false);

                // WebClient raises its progress and completion events through the UI
                // synchronization context, so the handlers run during the DoEvents calls in the
                // wait loop.
                using (WebClient wc = new WebClient())
                {
                    wc.DownloadProgressChanged += HandleDownloadProgress;
                    wc.DownloadFileCompleted += HandleFileDownloadComplete;

                    wc.DownloadFileAsync(new Uri(downloadURI), tempFile);
                }

                while (!downloadComplete && !cancelUpdate)
                {
                    DoEvents();
                }
                downloadComplete = false;
            }
            catch(Exception e)
            {
                AddToLog(string.Format(_res("updInstallErrorA"), curFI.Source, e.ToString()), false);
                AddToLog(_res("updUpdateCancel"), false);
                cancelUpdate = true;
            }

            return cancelUpdate;
        }

        /// <summary>
        /// The target is Dest combined with Source, or Dest alone when CustomDest is set. A file
        /// that does not exist is passed over without any log entry. If the delete throws,
        /// CancelOnFail decides whether to stop. The local cancelUpdate hides the field, and
        /// InstallUpdate stores the returned value.
        /// </summary>
        private bool FileActionRemove(CFileInfo fi, string baseURI)
        {
            bool cancelUpdate = false;

            curFI = fi;
            string delFile;

            if (!fi.CustomDest)
            {
                delFile = Path.Combine(curFI.Dest, curFI.Source);
            }
            else
            {
                delFile = curFI.Dest;
            }
            // in case the archive was created using linux:
            delFile = delFile.Replace("/", "\\");

            try
            {
                if (File.Exists(delFile))
                {
                    File.Delete(delFile);
                    AddToLog(string.Format(_res("updRemoveSuccess"), delFile), false);
                    WriteLog(fi, "Delete", "successful");
                }
            }
            catch(Exception)
            {
                if (fi.CancelOnFail)
                {
                    AddToLog(string.Format(_res("updRemoveFileNotFound"), delFile), false);
                    WriteLog(fi, "Delete", "failed: File not found");
                    cancelUpdate = true;
                }
                else
                {
                    AddToLog(string.Format(_res("updRemoveFileNotFoundSkip"), delFile), false);
                    WriteLog(fi, "Delete", "failed: File not found");
                    cancelUpdate = false;
                }
            }

            return cancelUpdate;
        }

        /// <summary>
        /// Same rules as FileActionRemove, but the whole folder is deleted recursively. A folder
        /// that does not exist is passed over silently.
        /// </summary>
        private bool FileActionRemoveFolder(CFileInfo fi, string baseURI)
        {
            bool cancelUpdate = false;

            curFI = fi;
            string delFolder;

            if (!fi.CustomDest)
            {
                delFolder = Path.Combine(curFI.Dest, curFI.Source);
            }
            else
            {
                delFolder = curFI.Dest;
            }
            // in case the archive was created using linux:
            delFolder = delFolder.Replace("/", "\\");

            try
            {
                if (Directory.Exists(delFolder))
                {
                    Directory.Delete(delFolder, true);
                    AddToLog(string.Format(_res("updRemoveFolderSuccess"), delFolder), false);
                    WriteLog(fi, "Delete", "successful");
                }
            }
            catch (Exception)
            {
                if (fi.CancelOnFail)
                {
                    AddToLog(string.Format(_res("updRemoveFolderNotFound"), delFolder), false);
                    WriteLog(fi, "Delete", "failed: Folder not found. Update cancelled.");
                    cancelUpdate = true;
                }
                else
                {
                    AddToLog(string.Format(_res("updRemoveFolderNotFoundSkip"), delFolder), false);
                    WriteLog(fi, "Delete", "failed: Folder not found. Operation skipped.");
                    cancelUpdate = false;
                }
            }

            return cancelUpdate;
        }

        /// <summary>
        /// The path is always Dest plus Source; CustomDest is not used here. A missing program
        /// cancels the update. WaitCompletion is in seconds, so 30 waits up to 30000 ms, after
        /// which the run goes on even if the program is still running. A value of 0 or less does
        /// not wait at all.
        /// </summary>
        private bool FileActionExecute(CFileInfo fi, string baseURI)
        {
            bool cancelUpdate = false;
            curFI = fi;
            string execPath = Path.Combine(curFI.Dest, curFI.Source);
            // in case the archive was created using linux:
            execPath = execPath.Replace("/", "\\");

            if (!File.Exists(execPath))
            {
                AddToLog(string.Format(_res("updExecFileNotFound"), curFI.Source), false);
                return true;
            }

            try
            {
                string wdir = Path.GetDirectoryName(execPath);
                
                Process p = Process.Start(new ProcessStartInfo { FileName = execPath, WorkingDirectory = wdir, 
                                UseShellExecute = false, Arguments = fi.ActionParams });
                if(fi.WaitCompletion > 0)
                {
                    p.WaitForExit(fi.WaitCompletion * 1000);
                }
                AddToLog(string.Format(_res("updExecDone"), execPath), false);
                WriteLog(fi, "Execute", "successful");
            }
            catch(Exception e)
            {
                AddToLog(string.Format(_res("updExecError"), execPath, e.ToString()), false);
                WriteLog(fi, "Delete", "failed");
                cancelUpdate = true;
            }

            return cancelUpdate;
        }

        /// <summary>
        /// Same flow as FileActionAdd, but completion goes to HandleFontDownloadComplete, which
        /// installs the fonts instead of unpacking into a target folder.
        /// </summary>
        private bool FontsActionAdd(CFontsInfo fi, string baseURI)
        {
            cancelUpdate = false;

            curFontInfo = fi;
            string downloadURI = baseURI + curFontInfo.Source;

            try
            {
                // download file to temp
                tempFile = UpdaterUtils.GetTempFile();
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }

                AddToLog(string.Format(_res("updDownloadUnzip"), curFontInfo.Source), false);

                using (WebClient wc = new WebClient())
                {
                    wc.DownloadProgressChanged += HandleDownloadProgress;
                    wc.DownloadFileCompleted += HandleFontDownloadComplete;

                    wc.DownloadFileAsync(new Uri(downloadURI), tempFile);
                }

                while (!downloadComplete && !cancelUpdate)
                {
                    DoEvents();
                }
                downloadComplete = false;
            }
            catch (Exception e)
            {
                AddToLog(string.Format(_res("updInstallErrorA"), curFontInfo.Source, e.ToString()), false);
                AddToLog(_res("updUpdateCancel"), false);
                cancelUpdate = true;
            }

            return cancelUpdate;
        }

        #region Livery backup/restore

        /// <summary>
        /// For each livery path, it saves the livery entries of that aircraft.cfg under
        /// AddonName\SimObjects\Airplanes into a new temp file kept on the CLiveryInfo. It stops at
        /// the first failure.
        /// </summary>
        private bool BackupLiveries(CProductInfo pi)
        {
            foreach(CLiveryInfo li in pi.Liveries)
            {
                string file = Path.Combine(pi.AddonName, "SimObjects", "Airplanes", li.Path, "aircraft.cfg");
                li.TempFile = UpdaterUtils.GetTempFile();
                if (!AircraftConfig.SaveLiveries(file, li.TempFile))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Writes each saved file back into its aircraft.cfg and deletes it. It stops at the first
        /// failure, leaving the later temp files in place.
        /// </summary>
        private bool RestoreLiveries(CProductInfo pi)
        {
            foreach (CLiveryInfo li in pi.Liveries)
            {
                string file = Path.Combine(pi.AddonName, "SimObjects", "Airplanes", li.Path, "aircraft.cfg");
                if (!AircraftConfig.RestoreLiveries(file, li.TempFile))
                {
                    return false;
                }
                File.Delete(li.TempFile);

            }
            return true;
        }


        #endregion

        #region CheckForUpdaterUpdates

        /// <summary>
        /// Reads two lines from the .dat file in the Documents folder: the first is decrypted as
        /// the EU server and the second as the world server. A missing file gets its own message.
        /// Every failure shows an error and returns false.
        /// </summary>
        private bool LoadURIs()
        {
            try
            {
                AddToLog("LoadURIs: Create path", true);
                // get our documents folder
                string persDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                // Retreive URIs
                string uriFile = Path.Combine(persDir, "Telrebex", "AlviTra", "AlviTra.dat");
                AddToLog("LoadURIs: Reading server URIs", true);
                using (StreamReader sr = new StreamReader(uriFile))
                {
                    string serv = sr.ReadLine();
                    serverEU = serv.Decrypt("URI_KEY_EU_PLACEHOLDER");
                    AddToLog("LoadURIs: Server EU done", true);

                    serv = sr.ReadLine();
                    serverWorld = serv.Decrypt("URI_KEY_WORLD_PLACEHOLDER");
                    AddToLog("LoadURIs: Server World done", true);
                }
                return true;
            }
            catch (FileNotFoundException)
            {
                UpdaterUtils.ShowError(_res("uriDatNotFound"));
            }
            catch (Exception e)
            {
                UpdaterUtils.ShowError(_res("uriDatNotLoaded"),e);
            }

            return false;
        }

        /// <summary>
        /// Returns false, after logging ErrorText, when either the installed or the available
        /// version cannot be determined. The version label is set only after the installed version
        /// was read. exitApp comes from UpdateUpdater.
        /// </summary>
        private bool CheckForUpdaterUpdates(ref bool exitApp)
        {
            CUpdaterInfo updaterUpdt = new CUpdaterInfo();

            if(!updaterUpdt.GetInstalledVersion())
            {
                AddToLog(updaterUpdt.ErrorText, false);
                return false;
            }

            AssemblyName a = Assembly.GetExecutingAssembly().GetName();
            Version v = a.Version;

            // Show version
            lblVersion.Content = "v" + v.ToString();

            if (!updaterUpdt.GetAvailableVersion(server))
            {
                AddToLog(updaterUpdt.ErrorText, false);
                return false;
            }

            // check for update
            exitApp = updaterUpdt.UpdateUpdater(server);

            return true;
        }

        #endregion

        #region log handling

        /// <summary>
        /// Unless fileOnly is set, the text is appended to the text box, the view is scrolled to
        /// the end and the UI is pumped. The disk log file is opened in append mode, written and
        /// closed on every call.
        /// </summary>
        private void AddToLog(string text, bool fileOnly = false)
        {
            if (!fileOnly)
            {
                tbLog.Text += text + System.Environment.NewLine;

                tbLog.CaretIndex = tbLog.Text.Length;
                tbLog.ScrollToEnd();
                svLog.ScrollToEnd();
                DoEvents();
            }

            using (StreamWriter sw = new StreamWriter(GetDiskLogName(), true))
            {
                sw.WriteLine(text);
                sw.Flush();
            }
        }

        /// <summary>
        /// Empties the text box and overwrites the disk log with a single header line holding the
        /// UTC date.
        /// </summary>
        private void ClearLog()
        {
            tbLog.Text = "";

            using (StreamWriter sw = new StreamWriter(GetDiskLogName()))
            {
                sw.WriteLine("New Log started: " + System.DateTime.UtcNow.ToLongDateString());
                sw.Flush();
            }
        }

        /// <summary>
        /// Creates the Logs folder under Documents when needed and returns an empty string if that
        /// fails. The same app log file name is used for every run.
        /// </summary>
        private string GetDiskLogName()
        {
            string persDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string logPath = Path.Combine(persDir, "Telrebex", "AlviTra", "Logs");
            if (!Directory.Exists(logPath))
            {
                try
                {
                    Directory.CreateDirectory(logPath);
                }
                catch (Exception)
                {
                    return "";
                }
            }

            string logFile = "AlviTra_App_Log.txt";
            logPath = Path.Combine(logPath, logFile);
            return logPath;
        }

        /// <summary>
        /// Writes to the visible log which update channel is active and whether private updates are
        /// enabled.
        /// </summary>
        private void LogConfigInfo()
        {
            if (!config.Experimental)
            {
                AddToLog(_res("cfgRegUpd"), false);
            }
            else
            {
                AddToLog(_res("cfgExpUpd"), false);
            }
            if (config.Private)
            {
                AddToLog("Private Updates available!", false);
            }
            AddToLog(System.Environment.NewLine, false);
        }

        /// <summary>
        /// Synchronously invokes an empty delegate at Background priority. This makes the
        /// dispatcher first process pending input, layout and rendering, which have higher
        /// priority, so the window stays responsive during blocking loops. It does nothing once the
        /// application object is gone.
        /// </summary>
        protected void DoEvents()
        {
            if(Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(delegate { }));
            }
        }

        #region product update log

        private bool CreateLog(CProductInfo pi, CVersionInfo vi)
        {
            CloseLog();

            // get our documents log folder
            string persDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string logPath = Path.Combine(persDir, "Telrebex", "AlviTra", "Logs");
            if (!Directory.Exists(logPath))
            {
                try
                {
                    Directory.CreateDirectory(logPath);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            string logFile = FilterName(pi.Productname) + "_" + vi.Release.ToString() + "_Log.txt";
            logPath = Path.Combine(logPath, logFile);

            try
            {
                ls = new StreamWriter(logPath);
                string logEntry = string.Format("Installing {0} Version {1}", pi.Productname, vi.Release.ToString());
                int cnt = logEntry.Length;
                ls.WriteLine(logEntry);
                logEntry = "";
                logEntry = logEntry.PadRight(cnt, '=');
                ls.WriteLine(logEntry);
                ls.WriteLine();
                ls.Flush();
                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Closing sets ls to null, which makes later WriteLog calls no-ops until CreateLog runs
        /// again.
        /// </summary>
        private void CloseLog()
        {
            if(ls != null)
            {
                ls.Close();
                ls.Dispose();
                ls = null;
            }
        }

        private void WriteLog(string text)
        {
            if (ls == null)
            {
                return;
            }

            string logEntry = string.Format("{0}", text);
            ls.WriteLine(logEntry);
            ls.Flush();
        }

        /// <summary>
        /// Writes the operation and the entry's Source, plus the result when it is not empty, for
        /// example "Delete x.dll: successful".
        /// </summary>
        private void WriteLog(CFileInfo fi, string operation, string result = "")
        {
            if (ls == null)
            {
                return;
            }

            string logEntry;

            if (string.IsNullOrEmpty(result))
            {
                logEntry = string.Format("{0} {1}", operation, fi.Source);
            }
            else
            {
                logEntry = string.Format("{0} {1}: {2}", operation, fi.Source, result);
            }

            ls.WriteLine(logEntry);
            ls.Flush();
        }

        /// <summary>
        /// Writes "Unpacking" followed by the destination path of the extracted entry.
        /// </summary>
        private void WriteLog(string filename, string dest)
        {
            if (ls == null)
            {
                return;
            }

            string logEntry = string.Format("Unpacking {0}", dest);

            ls.WriteLine(logEntry);
            ls.Flush();
        }

        /// <summary>
        /// Replaces characters that are not allowed in Windows file names. For example, "A/B?"
        /// becomes "A_Bx".
        /// </summary>
        private string FilterName(string name)
        {
            return name.Replace('/', '_').Replace('\\', '_').Replace('*', 'x').Replace('?', 'x').Replace(':', '_').Replace('"', '_').Replace('<', '_').Replace('>', '_').Replace('|', '_');
        }

        #endregion

        #endregion

        #region Localization
        /// <summary>
        /// Chooses the dictionary by culture prefix: "de-AT" picks German, while a culture with no
        /// region such as "de" falls back to the default file. The dictionary is merged into the
        /// application resources so that _res can find the strings.
        /// </summary>
        private void SetLanguageDictionary()
        {
            AddToLog("Retrieving Resource Dictionary", true);
            ResourceDictionary dict = new ResourceDictionary();
            string culture = System.Threading.Thread.CurrentThread.CurrentCulture.ToString();
            AddToLog("Culture: " + culture, true);
            if (culture.StartsWith("de-"))
            {
                dict.Source = new Uri("..\\Resources\\StringResources.de-DE.xaml", UriKind.Relative);
            }
            else if (culture.StartsWith("fr-"))
            {
                dict.Source = new Uri("..\\Resources\\StringResources.fr-FR.xaml", UriKind.Relative);
            }
            else if (culture.StartsWith("es-"))
            {
                dict.Source = new Uri("..\\Resources\\StringResources.es-ES.xaml", UriKind.Relative);
            }
            else
            {
                dict.Source = new Uri("..\\Resources\\StringResources.xaml", UriKind.Relative);
            }
            AddToLog("Selected source: " + dict.Source?.ToString(), true);
            Application.Current.Resources.MergedDictionaries.Add(dict);
            AddToLog("Dictionary merged", true);
        }

        /// <summary>
        /// FindResource throws for an unknown key. The exception is then shown in a message box and
        /// an empty string is returned, so callers format an empty text.
        /// </summary>
        private string _res(string resName)
        {
            string str = "";
            try
            {
                str = (string)Application.Current.FindResource(resName);
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.ToString());
            }

            return str;
        }
        #endregion
    }

}
