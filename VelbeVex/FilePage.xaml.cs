/*
 * Lists data files on a Xamarin.Forms modal page and passes the chosen file back to the app
 * through static App fields. The shared Files collection holds one of two lists: files that exist
 * in the local app-data folder, or names from App.RemoteFileNames mapped to where they would be
 * stored in that folder. RemoteFile records which list is showing. Selecting a row writes
 * App.fileName and keeps the entry in selectedFile, which the delete, share and return handlers
 * depend on. The return handler sets App.Downloaded to choose between the local copy and a cloud
 * fetch, then closes the page; labels follow App.CN, and an auto-save flag is kept in
 * SecureStorage.
 */
using Acr.UserDialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using System.Linq;

namespace VelbeVex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilePage : ContentPage
    {
        /// <summary>
        /// False shows local files and true shows cloud names. It starts false, so the page opens
        /// on the local list. Only RemoveButton_Clicked flips it, and the two filter handlers call
        /// that method.
        /// </summary>
        private bool RemoteFile;
        /// <summary>
        /// The row last picked, or null. Every view switch and every delete clears it, so actions
        /// need a fresh pick after those.
        /// </summary>
        private FilePage.DownloadFile selectedFile;

        /// <summary>
        /// Bound once as FileListView.ItemsSource in the constructor. Every listing method clears
        /// and refills this same instance, so the view updates without rebinding.
        /// </summary>
        public ObservableCollection<FilePage.DownloadFile> Files
        {
            get;
            set;
        }

        /// <summary>
        /// Lists cloud names without touching the disk. FullName is where the file would be stored
        /// locally: "H3x.hex" becomes the app-data folder, a slash, then "H3x.hex", whether or not
        /// that file exists yet. Any exception stops the loop and keeps the entries added so far.
        /// </summary>
        public void ReadCloudFileName()
        {
            try
            {
                this.Files.Clear();
                string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                foreach (String item in App.RemoteFileNames)
                {
                    string path1 = string.Format("{0}/{1}", path, item);
                    FilePage.DownloadFile downloadFile = new FilePage.DownloadFile();
                    downloadFile.FullName = path1;
                    downloadFile.SingleName = item;
                    Files.Add(downloadFile);
                }
            }
            catch (System.Exception ex)
            {

            }
        }


        /// <summary>
        /// Lists files that are actually in the local app-data folder, top level only, because
        /// Directory.GetFiles gets no subdirectory option. Any exception stops the listing quietly
        /// and keeps the entries added before it.
        /// </summary>
        public void ReadLocalFileName()
        {
            try
            {
                string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                this.Files.Clear();
                String[] allfiles = Directory.GetFiles(path, "*.*");
                foreach (String localfile in allfiles)
                {
                    FilePage.DownloadFile downloadFile = new FilePage.DownloadFile();
                    downloadFile.FullName = localfile;
                    string resultStr = localfile;
                    // The display name is the text after the last '/', so "/data/user/app/abc.hex"
                    // gives "abc.hex". A path with no '/' gives -1 here and is kept whole.
                    int index = resultStr.LastIndexOf('/');
                    if (index >= 0)
                    {
                        resultStr = resultStr.Substring(index + 1);
                    }
                    downloadFile.SingleName = resultStr;
                       
                    this.Files.Add(downloadFile);
                }
            }
            catch (System.Exception ex)
            {

            }
        }
        public FilePage()
        {
            selectedFile = null;
            // InitializeComponent creates FileListView and the Cmd* buttons from XAML, so it must
            // run before any of them is used below.
            this.InitializeComponent();
            // Files has to exist before ReadLocalFileName runs, because that method starts by
            // calling Files.Clear.
            this.Files = new ObservableCollection<FilePage.DownloadFile>();
            this.FileListView.ItemsSource = this.Files;

            this.ReadLocalFileName();
            if (App.CN)
            {
                CmdRemove.Text = "获取云文件";
                CmdDelete.Text = "移除文件";
                CmdReturn.Text = "读取并返回";
                CmdShare.Text = "分享";
                CmdFlush.Text = "筛选接口文件";
                CmdList.Text = "筛选主程序文件";
                // Any autosave value other than "0" counts as on, the same rule
                // AutoSaveButton_Clicked uses.
                if (App.autosave != "0")
                {
                    CmdAutoSave.Text = "自动保存开";
                }
                else
                {
                    CmdAutoSave.Text = "自动保存关";
                }
            }
            else
            {
                CmdRemove.Text = "LocalFiles";
                CmdDelete.Text = "DeleteFile";
                CmdReturn.Text = "Read & Return";
                CmdShare.Text = "Share";
                CmdFlush.Text = "Filter Interface Files";
                CmdList.Text = "Filter Main Files";
                if (App.autosave != "0")
                {
                    CmdAutoSave.Text = "AutoSave On";
                }
                else
                {
                    CmdAutoSave.Text = "AutoSave Off";
                }
            }
        }

        private void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // The event can arrive with a null item when the selection is cleared. That case is
            // skipped, so FullName is never read from null and the current choice is kept.
            if (e.SelectedItem == null)
            {
                return;
            }
            // App.fileName and selectedFile are set together here. ShareButton_Clicked reads the
            // path from App.fileName, while the other handlers test selectedFile.
            App.fileName = ((FilePage.DownloadFile)e.SelectedItem).FullName;
            this.selectedFile = (FilePage.DownloadFile)e.SelectedItem;
            App.loadfile = false;
        }
        private async void DelButton_Clicked(object sender, EventArgs e)
        {

            // Nothing happens without a pick. The button is disabled in cloud view, so it can only
            // act on entries from the local listing.
            if (selectedFile != null)
            {
                bool confirmed = false;
                if (App.CN)
                {
                    confirmed = await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync("确认删除文件？", null, "确认删除", "不删除");
                }
                else
                {
                    confirmed = await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync("Delect This File？", null, "Delete", "Cancel");
                }
                if (confirmed == true)
                {
                    // The entry leaves the list before the file is removed from disk. The
                    // selection and App.fileName are then cleared, so no later action points at
                    // the deleted path.
                    this.Files.Remove(selectedFile);
                    File.Delete(selectedFile.FullName);
                    this.selectedFile = null;
                    App.fileName = null;
                }
            }
        }
        /// <summary>
        /// Toggles between the cloud and local lists. Each switch clears selectedFile, because the
        /// old entry does not belong to the new list. Share and delete are disabled in cloud view,
        /// since cloud entries may not exist on disk yet.
        /// </summary>
        private void RemoveButton_Clicked(object sender, EventArgs e)
        {
            RemoteFile = !RemoteFile;
            if (RemoteFile)
            {
                this.CmdShare.IsEnabled = false;
                this.selectedFile = null;
                this.CmdDelete.IsEnabled = false;
                this.ReadCloudFileName();
                if (App.CN)
                {
                    this.CmdRemove.Text = "查看本地文件";
                }
                else
                {
                    this.CmdRemove.Text = "View Local Files";
                }
            }
            else
            {
                this.CmdShare.IsEnabled = true;
                this.selectedFile = null;
                this.CmdDelete.IsEnabled = true;
                this.ReadLocalFileName();
                if (App.CN)
                {
                    this.CmdRemove.Text = "查看云文件";
                }
                else
                {
                    this.CmdRemove.Text = "View Cloud Files";
                }
            }
        }

        /// <summary>
        /// Needs a pick; without one, only an alert is shown. The path comes from App.fileName,
        /// which was set together with selectedFile on selection, and goes to the platform share
        /// sheet through Xamarin.Essentials.
        /// </summary>
        private async void ShareButton_Clicked(object sender, EventArgs e)
        {
            if (this.selectedFile == null)
            {
                if (App.CN)
                {
                    UserDialogs.Instance.Alert("没有选择一个数据文件", null, null);
                }
                else
                {
                    UserDialogs.Instance.Alert("Select a Data File", null, null);
                }
            }
            else
            {
                var shareFile = new ShareFile(App.fileName);
                var shareFileRequest = new ShareFileRequest();
                shareFileRequest.Title = "共享数据文件";
                shareFileRequest.File = shareFile;
                await Share.RequestAsync(shareFileRequest);
            }
        }

        /// <summary>
        /// Passes the choice back through App.fileName and App.Downloaded, then closes the modal
        /// page on every path. When nothing is picked, the alert is shown and the page still
        /// closes.
        /// </summary>
        private async void ReturnButton_Clicked(object sender, EventArgs e)
        {
            if (this.selectedFile == null)
            {
                if (App.CN)
                {
                    UserDialogs.Instance.Alert("没有选择一个数据文件", null, null);
                }
                else
                {
                    UserDialogs.Instance.Alert("Select a Data File", null, null);
                }
                await this.Navigation.PopModalAsync();
                return;
            }
            else if (this.RemoteFile)
            {
                // In cloud view, looks for a local file with exactly the same display name to
                // decide between keeping the local copy and downloading a fresh one.
                bool exist = false;
                bool usecloud = false;
                String[] localfiles = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "*.*");
                foreach (String filename in localfiles)
                {
                    string resultStr = filename;
                    int index = resultStr.LastIndexOf('/');
                    if (index >= 0)
                    {
                        resultStr = resultStr.Substring(index + 1);
                    }
                    if (this.selectedFile.SingleName == resultStr)
                    {
                        exist = true;
                        if (App.CN)
                        {
                            usecloud = await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync("本地有该文件，下载远程数据覆盖本地文件？", null, "覆盖本地文件", "使用本地文件");
                        }
                        else
                        {
                            usecloud = await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync("Local file existed,Download and replace it？", null, "Downlaod & Replace", "Use Local File");
                        }
                        // The first match decides, so the user is asked at most once.
                        break;
                    }
                }
                // Downloaded becomes 2 when the user picks the cloud copy or no local copy exists,
                // and 1 when the local copy is kept. For example, with "H3x.hex" already on disk
                // and the user choosing the local button, Downloaded is 1 and fileName is the
                // app-data path for that name.
                if (exist)
                {
                    if (usecloud)
                    {
                        App.Downloaded = 2;
                    }
                    else
                    {
                        App.Downloaded = 1;
                    }
                    App.fileName = this.selectedFile.FullName;
                }
                else
                {
                    App.fileName = this.selectedFile.FullName;
                    App.Downloaded = 2;
                }
            }
            else
            {
                // Local view: the path was already stored in App.fileName on selection, so only
                // Downloaded is set.
                App.Downloaded = 1;
            }
            await this.Navigation.PopModalAsync();
        }

        /// <summary>
        /// Filters only the cloud list (App.RemoteFileNames). Local files showing switch to the
        /// cloud view first, so a pick is fetched rather than read as local. A name passes when it
        /// starts with one of the two letters paired with App.HardVer followed by a digit. For 'H'
        /// or 'L', "H3x.hex" passes, while "A3x.hex" is dropped. An App.HardVer outside every
        /// pairing leaves the list empty.
        /// </summary>
        private void CmdList_Clicked(object sender, EventArgs e)
        {
            // Runs the same switch as the cloud/local button, which also disables share and delete
            // and clears the pick.
            if (!RemoteFile) RemoveButton_Clicked(sender, e);
            this.Files.Clear();
            String path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (String item in App.RemoteFileNames)
            {
                string path1 = string.Format("{0}/{1}", path, item);
                // Because && binds tighter than ||, a name also passes when ".HEB", in any case,
                // appears after its first character, whatever its prefix; "zz.heb" passes. An
                // empty name, or a one-character name starting with a paired letter, throws
                // IndexOutOfRangeException, which nothing here catches.
                if (App.HardVer == 'H' || App.HardVer == 'L')
                {
                    if ((item[0] == 'H' || item[0] == 'L') && (item[1] >= '0' && item[1]  <= '9') || item.ToUpper().IndexOf(".HEB") > 0)
                    {
                        FilePage.DownloadFile downloadFile = new FilePage.DownloadFile();
                        downloadFile.FullName = path1;
                        downloadFile.SingleName = item;
                        this.Files.Add(downloadFile);

                    }
                }
                else if (App.HardVer == 'I' || App.HardVer == 'J')
                {
                    // Every later pair repeats this exact test; only the two letters change.
                    if ((item[0] == 'I' || item[0] == 'J') && (item[1] >= '0' && item[1] <= '9') || item.ToUpper().IndexOf(".HEB") > 0)
                    {
                        FilePage.DownloadFile downloadFile = new FilePage.DownloadFile();
                        downloadFile.FullName = path1;
                        downloadFile.SingleName = item;
                        this.Files.Add(downloadFile);

                    }
                }
                else if (App.HardVer == 'M' || App.HardVer == 'N')
                {
                    if ((item[0] == 'M' || item[0] == 'N') && (item[1] >= '0' && item[1] <= '9') || item.ToUpper().IndexOf(".HEB") > 0)
                    {
                        FilePage.DownloadFile downloadFile = new FilePage.DownloadFile();
                        downloadFile.FullName = path1;
                        downloadFile.SingleName = item;
                        this.Files.Add(downloadFile);

                    }
                }
                else if (App.HardVer == 'O' || App.HardVer == 'P')
                {
                    if ((item[0] == 'O' || item[0] == 'P') && (item[1] >= '0' && item[1] <= '9') || item.ToUpper().IndexOf(".HEB") > 0)
                    {
                        FilePage.DownloadFile downloadFile = new FilePage.DownloadFile();
                        downloadFile.FullName = path1;
                        downloadFile.SingleName = item;
                        this.Files.Add(downloadFile);

                    }
                }
                else if (App.HardVer == 'Q' || App.HardVer == 'R')
                {
                    if ((item[0] == 'Q' || item[0] == 'R') && (item[1] >= '0' && item[1] <= '9') || item.ToUpper().IndexOf(".HEB") > 0)
                    {
                        FilePage.DownloadFile downloadFile = new FilePage.DownloadFile();
                        downloadFile.FullName = path1;
                        downloadFile.SingleName = item;
                        this.Files.Add(downloadFile);

                    }
                }
                else if (App.HardVer == 'S' || App.HardVer == 'T')
                {
                    if ((item[0] == 'S' || item[0] == 'T') && (item[1] >= '0' && item[1] <= '9') || item.ToUpper().IndexOf(".HEB") > 0)
                    {
                        FilePage.DownloadFile downloadFile = new FilePage.DownloadFile();
                        downloadFile.FullName = path1;
                        downloadFile.SingleName = item;
                        this.Files.Add(downloadFile);
                    }
                }
                else if (App.HardVer == 'U' || App.HardVer == 'V')
                {
                    if ((item[0] == 'U' || item[0] == 'V') && (item[1] >= '0' && item[1] <= '9') || item.ToUpper().IndexOf(".HEB") > 0)
                    {
                        FilePage.DownloadFile downloadFile = new FilePage.DownloadFile();
                        downloadFile.FullName = path1;
                        downloadFile.SingleName = item;
                        this.Files.Add(downloadFile);

                    }
                }
                else if (App.HardVer == 'X' || App.HardVer == 'Y')
                {
                    if ((item[0] == 'X' || item[0] == 'Y') && (item[1] >= '0' && item[1] <= '9') || item.ToUpper().IndexOf(".HEB") > 0)
                    {
                        FilePage.DownloadFile downloadFile = new FilePage.DownloadFile();
                        downloadFile.FullName = path1;
                        downloadFile.SingleName = item;
                        this.Files.Add(downloadFile);

                    }
                }
                else
                if (App.HardVer == 'G' || App.HardVer == 'A')
                {
                    // G and A use a different rule. The first two characters must be uppercase
                    // A-Z, and the character three places before the last ".hex" (case-sensitive)
                    // must be 'A'. In "XYZA12.hex", ".hex" starts at 6 and item[3] is 'A', so it
                    // passes; "XY12B3.hex" fails.
                    if ((item[0] >= 'A') && (item[0] <= 'Z') && (item[1] >= 'A') && (item[1] <= 'Z'))
                    {
                        // Requiring idx > 3 rules out a missing ".hex" (-1) and keeps idx - 3
                        // inside the string.
                        int idx = item.LastIndexOf(".hex");
                        if ((idx > 3) && (item[idx - 3] == 'A'))
                        {
                            FilePage.DownloadFile downloadFile = new FilePage.DownloadFile();
                            downloadFile.FullName = path1;
                            downloadFile.SingleName = item;
                            this.Files.Add(downloadFile);
                        }
                    }
                }
                else
                if (App.HardVer == 'B')
                {
                    if ((item[0] >= 'A') && (item[0] <= 'Z') && (item[1] >= 'A') && (item[1] <= 'Z'))
                    {
                        // B follows the same shape with ".bin" and a 'B' three places before it,
                        // so "XYZB12.bin" passes.
                        int idx = item.LastIndexOf(".bin");
                        if ((idx > 3) && (item[idx - 3] == 'B'))
                        {
                            FilePage.DownloadFile downloadFile = new FilePage.DownloadFile();
                            downloadFile.FullName = path1;
                            downloadFile.SingleName = item;
                            this.Files.Add(downloadFile);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Keeps only cloud names that contain "BN485", case-sensitive. Local files are not
        /// considered; as with CmdList, the cloud view is switched to first.
        /// </summary>
        private void CmdFlush_Clicked(object sender, EventArgs e)
        {
            if (!RemoteFile) RemoveButton_Clicked(sender, e);
            this.Files.Clear();
            String path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (String item in App.RemoteFileNames)
            {
                // FullName again points where the file would be stored in app data, so
                // ReturnButton_Clicked can check for a local copy with the same name.
                string path1 = string.Format("{0}/{1}", path, item);
                if (item.Contains("BN485"))
                {
                    FilePage.DownloadFile downloadFile = new FilePage.DownloadFile();
                    downloadFile.FullName = path1;
                    downloadFile.SingleName = item;
                    this.Files.Add(downloadFile);
                }
            }
        }
        /// <summary>
        /// Flips the flag between "0" and "1". Any value other than "0" counts as on and becomes
        /// "0". The new value goes to SecureStorage under "AutoSave" without waiting for the call,
        /// while App.autosave is updated directly so the label below reflects it at once.
        /// </summary>
        private void AutoSaveButton_Clicked(object sender, EventArgs e)
        {
            if (App.autosave != "0")
            {
                SecureStorage.SetAsync("AutoSave", "0");
                App.autosave = "0";
            }
            else
            {
                SecureStorage.SetAsync("AutoSave", "1");
                App.autosave = "1";
            }

            if (App.CN)
            {
                if (App.autosave != "0")
                {
                    this.CmdAutoSave.Text = "自动保存开";
                }
                else
                {
                    this.CmdAutoSave.Text = "自动保存关";
                }
            }
            else
            {
                if (App.autosave != "0")
                {
                    this.CmdAutoSave.Text = "AutoSave On";
                }
                else
                {
                    this.CmdAutoSave.Text = "AutoSave Off";
                }
            }
        }
        /// <summary>
        /// One list row. SingleName is the name shown and compared against local files. FullName is
        /// the path in the local app-data folder, which for cloud entries is where the file would
        /// be stored.
        /// </summary>
        public class DownloadFile
        {
            public string SingleName
            {
                get;
                set;
            }

            public string FullName
            {
                get;
                set;
            }
        }

    }
}
