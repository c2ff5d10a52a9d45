/*
 * Checks an XML update feed and replaces outdated local files, doing all of the work inside the
 * form's constructor. The constructor fetches the feed with FetchPage and takes the first Version
 * node marked IsLatest whose number is above the current version. It asks the user, ends processes
 * with the given name, then downloads each newer file through FetchPage, checking executables with
 * VerifyEXEFormat before writing them to the working directory. Every path, including failures,
 * ends by calling InitializeComponent, whose Load handler exits the application, so the form is
 * never left running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;

namespace AutoUpdate
{
    public partial class AutoUpdater : Form
    {
        /// <summary>
        /// These four stay empty when the constructor returns early because the URL or process name
        /// is missing.
        /// </summary>
        public string strUpdateURL = "";
        public string strAppVersion = "";
        public string strAppName = "";
        public string strProcessName = "";
        public string strExtraData = "";

        /// <summary>
        /// Runs the whole update before the form is shown; each error path shows a message box and
        /// still calls InitializeComponent, so Application.Run gets a form whose Load event ends
        /// the program.
        /// </summary>
        public AutoUpdater(string updateURL, string appVersion, string appName, string processName, string extraData = "")
        {
            try
            {
                strExtraData = extraData;
				// Check for Application To Update definition and if found go for it else return
                if (string.IsNullOrEmpty(appName))
                {
                    // A missing name only affects message text, so a placeholder replaces it
                    // instead of aborting.
                    appName = "Software";
                }

                // Unlike the name and version, which get defaults, a missing URL or process name
                // stops the update.
                if (string.IsNullOrEmpty(updateURL))
                {
                    MessageBox.Show(string.Format("{0} does not know where to get update definitions for {1}\nContact support to get new version", Application.ProductName, appName), Application.ProductName + " (" + appName + ")", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.InitializeComponent();
                    return;
                }
                if (string.IsNullOrEmpty(appVersion))
                {
                    appVersion = "1.0.0.0";
                }
                if (string.IsNullOrEmpty(processName))
                {
                    MessageBox.Show(string.Format("{0} does not know which application to update\nContact support to get new version", appName), Application.ProductName + " (" + appName + ")", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.InitializeComponent();
                    return;
                }
                this.strUpdateURL = updateURL;
                this.strAppVersion = appVersion;
                this.strAppName = appName;
                this.strProcessName = processName;

                // The cookie arguments are null, so no cookies are sent; a null result stands for
                // any network or HTTP failure, because FetchPage swallows its exceptions.
                byte[] bHtml = FetchPage(this.strUpdateURL, null, null, this.strExtraData, this.strAppName);
                if (bHtml == null)
                {
                    MessageBox.Show(string.Format("{0} found issues finding update definitions\nContact support to get new version", strAppName), Application.ProductName + " (" + strAppName + ")", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.InitializeComponent();
                    return;
                }
                XmlDocument MyXml = new XmlDocument();
                try
                {
                    // Parse errors are caught here so that the message can include the parser's
                    // error text.
                    MyXml.Load(new MemoryStream(bHtml));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format("{0} found issues loading update definitions\nError: {1}\nContact support to get new version", strAppName, ex.Message), Application.ProductName + " (" + strAppName + ")", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.InitializeComponent();
                    return;
                }
                XmlElement docEl = MyXml.DocumentElement;
                // The XPath is absolute: the root element must be named Root and the attribute
                // must equal the exact string true, so a feed with no such node stops here.
                XmlNodeList NewVersionDetails = docEl.SelectNodes("/Root/Version[@IsLatest='true']");
                if (NewVersionDetails.Count < 1)
                {
                    MessageBox.Show(string.Format("{0} did not find any latest version\nCan not upgrade. Please contact support to get new version", strAppName), Application.ProductName + " (" + strAppName + ")", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.InitializeComponent();
                    return;
                }
                foreach (XmlNode child in NewVersionDetails)
                {
                    // A malformed version string throws and falls to the outer catch, which shows
                    // only the exception message and applies no update.
                    Version myCurrentVersion = new Version(this.strAppVersion);
                    Version myUpdateVersion = new Version(child.Attributes["number"].Value);
                    // Check if its latest version
                    if (myCurrentVersion < myUpdateVersion)
                    {
                        string strMessage = "There is new version available for {0}\nYour current version : {1}; Updated Version : {2}\nThis version contains following changes:\n{3}\n\nDo you want to upgrade to latest version?";
                        // The Version element's first child is read as the change notes, with each
                        // [NewLine] token turned into a line break; the later children are file
                        // entries.
                        string UpdateMessage = string.Format(strMessage, this.strAppName, this.strAppVersion, child.Attributes["number"].Value, (child.ChildNodes[0].InnerText).Replace("[NewLine]", "\n"));
                        if (MessageBox.Show(UpdateMessage, this.strAppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {

                            //Kill all the processes running with the given name
                            Process[] myProcesses = Process.GetProcessesByName(this.strProcessName);
                            // Processes are ended before any file is replaced; an exception from
                            // Kill goes to the outer catch and stops the update.
                            foreach (Process myProcess in myProcesses)
                            {
                                myProcess.Kill();
                            }
                            //Download files 
                            bool bExeUpdated = false;
                            // Only child indices 1 to 4 are read, so at most four file entries per
                            // version are handled, and a missing index ends the loop early.
                            for (int c = 1; c < 5; c++)
                            {
                                //Current XML Node corresponds to <File> property
                                XmlNode nodeFile = child.ChildNodes[c];
                                if (nodeFile == null)
                                {
                                    break;
                                }
                                string strFileURL = nodeFile.InnerText;
                                // If a file entry lacks one of these attributes, the lookup yields
                                // null and the access throws, ending the whole update through the
                                // outer catch.
                                string strFileVersion = nodeFile.Attributes["number"].Value;
                                string strFileName = nodeFile.Attributes["fileName"].Value;
                                string strFileType = nodeFile.Attributes["type"].Value;
                                // If local file is not available skip it
                                if (!File.Exists(strFileName))
                                {
                                    continue;
                                }
                                // Get Current File Version
                                Version myCurrentFileVersion;
                                try
                                {
                                    // GetAssemblyName succeeds only on files with assembly
                                    // metadata, so other files fail here and are skipped whatever
                                    // their type attribute says.
                                    myCurrentFileVersion = AssemblyName.GetAssemblyName(strFileName).Version;
                                }
                                catch (Exception)
                                {
                                    continue;
                                }
                                Version myNewFileVersion = new Version(strFileVersion);
                                // If local file is old, download it
                                if (myCurrentFileVersion >= myNewFileVersion)
                                {
                                    continue;
                                }
                                //Download updated file
                                byte[] myNewExecutable = FetchPage(strFileURL, null, null, this.strExtraData, this.strAppName);
                                // A failed download is reported and skipped, leaving the old file
                                // in place, and the remaining entries are still tried.
                                if (myNewExecutable == null)
                                {
                                    MessageBox.Show(string.Format("Issues downloading latest version of {0}\nPlease try again later or contact support to get latest version", strAppName), Application.ProductName + " (" + strAppName + ")", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    continue;
                                }
                                
                                //If the file downloaded is .exe verify its format
                                if (strFileType.ToLower() == "exe")
                                {
                                    // Only data that passes the header check replaces the old
                                    // executable; when the check fails, the old file stays on
                                    // disk.
                                    if (VerifyEXEFormat(myNewExecutable))
                                    {
                                        if (File.Exists(strFileName))
                                        {
                                            File.Delete(strFileName);
                                        }
                                        using (FileStream fs = new FileStream(Path.Combine(".", strFileName), FileMode.Create))
                                        using (BinaryWriter w = new BinaryWriter(fs))
                                        {
                                            w.Write(myNewExecutable);    // Write the data
                                        }
                                        // Only an executable write sets this flag, so updates that
                                        // touch only other file types never show the message or
                                        // relaunch anything.
                                        bExeUpdated = true;
                                    }
                                    else
                                    {
                                        MessageBox.Show(string.Format("Issues downloading latest version of {0}\nPlease try again later or contact support to get latest version", strAppName), Application.ProductName + " (" + strAppName + ")", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    }
                                }
                                else
                                {
                                    // Non-executable files are written without any content check.
                                    if (File.Exists(strFileName))
                                    {
                                        File.Delete(strFileName);
                                    }
                                    using (FileStream fs = new FileStream(Path.Combine(".", strFileName), FileMode.Create))
                                    using (BinaryWriter w = new BinaryWriter(fs))
                                    {
                                        w.Write(myNewExecutable);    // Write the data
                                    }
                                }
                            }
                            if (bExeUpdated)
                            {
                                MessageBox.Show(string.Format("{0} has been updated", strAppName), Application.ProductName + " (" + strAppName + ")", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                // The program is relaunched from the working directory by the
                                // process name plus .exe, so the executable's file name must match
                                // the process name.
                                System.Diagnostics.Process.Start(Path.Combine(".", this.strProcessName + ".exe"));
                            }
                        }
                        // The loop breaks after the first newer version whether the user accepted
                        // or declined, so later IsLatest nodes are never offered.
                        break;
                    }
                }
                
                this.InitializeComponent();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                this.InitializeComponent();
            }
        }

        private bool VerifyEXEFormat(byte[] fileData)
        {
            // Compares the first seven bytes with a fixed sequence; data shorter than seven bytes
            // always fails.
            if (fileData.Length >= 7)
            {
                if ((fileData[0] == 0x4D) && (fileData[1] == 0x5A) && (fileData[2] == 0x90) && (fileData[3] == 0x00) && (fileData[4] == 0x03) && (fileData[5] == 0x00) && (fileData[6] == 0x00))
                {
                    return true;
                }
            }
            return false;
        }

        private void AutoUpdater_Load(object sender, EventArgs e)
        {
            // Runs when the form loads and ends the message loop started by Application.Run, so
            // the updater closes as soon as the constructor's work is done.
            Application.Exit();
        }

        /// <summary>
        /// Downloads a URL into a byte array by copying the response one byte at a time into a
        /// MemoryStream; any exception, including an error status thrown by GetResponse, yields
        /// null instead.
        /// </summary>
        private static byte[] FetchPage(string strPage, string[] strCookies, string strCookieDomain, string strExtraData, string strAppName)
        {
            byte[] pageHTML = null;
            try
            {
                HttpWebRequest MyRequest = (HttpWebRequest)WebRequest.Create(strPage);
                // The Referer is formatted with the application name as the host part and the
                // extra data as the path.
                MyRequest.Referer = string.Format("http://www.{1}.com/{0}", strExtraData, strAppName);
                MyRequest.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/535.1 (KHTML, like Gecko) Chrome/14.0.814.0 Safari/535.1";
                CookieContainer intcookies = new CookieContainer();
                if (strCookies != null)
                {
                    foreach (string strCookie in strCookies)
                    {
                        // Each cookie string is split on = into a name and a value, and every
                        // cookie is given strCookieDomain as its domain.
                        string[] strCookieCompnents = strCookie.Split(new[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                        Cookie nCookie = new Cookie(strCookieCompnents[0], strCookieCompnents[1]);
                        nCookie.Domain = strCookieDomain;
                        intcookies.Add(nCookie);
                    }
                    MyRequest.CookieContainer = intcookies;
                }
                HttpWebResponse MyResp = (HttpWebResponse)MyRequest.GetResponse();
                Stream respStream = MyResp.GetResponseStream();
                MemoryStream pageStream = new MemoryStream();
                while (true)
                {
                    int a = respStream.ReadByte();
                    // ReadByte returns -1 at the end of the stream, which ends the copy.
                    if (a == -1)
                    {
                        break;
                    }
                    pageStream.WriteByte((byte)a);
                }
                pageHTML = pageStream.ToArray();
                MyResp.Close();
                return pageHTML;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
