using System;
using System.ComponentModel;
using System.Linq;
using System.Text;

using System.Runtime.InteropServices;

using Microsoft.Win32;

using System.IO;

using System.Timers;
using System.Diagnostics;

using System.Drawing;
using System.Windows.Forms;

using NetOffice;
using OfficeApi = NetOffice.OfficeApi;
using OutlookApi = NetOffice.OutlookApi;
using NetOffice.Tools;
using NetOffice.OutlookApi.Enums;


namespace EmailToCloudStorage
{
    //Name that appears in the COM Add-In manager
    [COMAddin("EmailToCloudStorage",    //ProgId that appears in the Registry and in CustomUI.xml file
             "This Addin allow you to send file through cloud storage.",
                3)]
    //Where the COM Add-In manager saves the addin registration (CurrentUser is recommend)
    [RegistryLocation(RegistrySaveLocation.LocalMachine)]
    //Ribbon XML File Name
    [CustomUI("EmailToCloudStorage.RibbonUI.xml")]
    //Generated Guid
    [Guid("b12c96c5-746e-46c5-b56f-51c101f06240")]
    //Generated ProgId
    [ProgId("EmailToCloudStorage.Addin")]
    public class EmailToCloudStorageAddin : NetOffice.OutlookApi.Tools.COMAddin
    {
        /// <summary>
        /// Ribbon handle stored by AddInInitialize; ToggleButtonOnAction uses it to make Office
        /// query control state again, so it must be set before a toggle is clicked.
        /// </summary>
        public OfficeApi.IRibbonUI CustomUI { get; set; }
        /// <summary>
        /// Polls the Outbox every five seconds once startup completes; each tick stops it and
        /// restarts it on exit.
        /// </summary>
        private System.Timers.Timer EmailHandleTimer { get; set; }
        /// <summary>
        /// True once m_ProductName holds its final value, which lets GetButtonLable skip the helper
        /// call.
        /// </summary>
        private bool m_ProductNameSet;
        /// <summary>
        /// Default Outbox folder, opened on the first timer tick and reused by later ticks.
        /// </summary>
        private OutlookApi.MAPIFolder m_OutBox;

        /// <summary>
        /// Display name used in prompts and ribbon labels; the constructor replaces it with the
        /// helper's answer or a fallback.
        /// </summary>
        string m_ProductName = "Cloud";

        /// <summary>
        /// Creates a new EmailToCloudStorageAddin instance.
        /// </summary>
        public EmailToCloudStorageAddin()
        {
            // Only the add-in's own events are wired here; Outlook item events are subscribed
            // later, in Addin_OnStartupComplete.
            this.OnStartupComplete += new OnStartupCompleteEventHandler(Addin_OnStartupComplete);
            this.OnConnection += new OnConnectionEventHandler(Addin_OnConnection);

            // The helper writes its answer into sb, size passes the buffer capacity by reference,
            // and a return of 0 means success; the answer to the "#" request becomes the product
            // name.
            StringBuilder sb = new StringBuilder(8192);
            int size = 8192;

            Trace.WriteLine("[ETC]EmailToCloudStorageAddin, starts:" + m_ProductName);
            int res = TallanorClientHelper.GladGenerateFileLink("#", sb, ref size);
            if (res == 0)
            {
                m_ProductName = sb.ToString();
            }
            else
            {
                // Any non-zero result falls back to a fixed name, so prompts and labels always
                // have text.
                m_ProductName = "Cloud Outbox";
            }

            m_ProductNameSet = true;
            InitData();
        }

        private void InitData()
        {
            // 5000 ms interval; AutoReset keeps it ticking, but the handler stops and restarts it
            // itself. It is not started here but in Addin_OnStartupComplete.
            EmailHandleTimer = new System.Timers.Timer(5000);
            EmailHandleTimer.AutoReset = true;
            EmailHandleTimer.Elapsed += new System.Timers.ElapsedEventHandler(EmailHandleTimer_Elapsed);
            
            
        }

        #region Events
        private void Addin_OnStartupComplete(ref Array custom)
        {
            // The send hook defers mails with pending uploads; the load hook attaches the per-mail
            // attachment hook.
            Application.ItemSendEvent += new OutlookApi.Application_ItemSendEventHandler(Application_ItemSendEvent);
            Application.ItemLoadEvent += new OutlookApi.Application_ItemLoadEventHandler(Application_ItemLoadEvent);
         
             // Outbox polling begins only once startup has completed.
             EmailHandleTimer.Start();

        }


        private void Addin_OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
         

            
        }


        /// <summary>
        /// Runs as Outlook sends an item; non-mail items are ignored. A mail with a pending upload
        /// marker is deferred 365 days, so it waits in the Outbox, where the timer treats any
        /// deferral between 10 and 1000 days as waiting on uploads.
        /// </summary>
        public void Application_ItemSendEvent(NetOffice.COMObject Item, ref bool Cancel)
        {
            var email = Item as OutlookApi.MailItem;
            if (email == null)
                return;

            if (CheckIfSendToCloud(email) == true)
            {
                Trace.WriteLine("[ETC]Application_ItemSendEvent:" + email.Subject + "," + email.DeferredDeliveryTime.ToString());
                // Sent today, this gives the timer a ts of about 365 days, inside its
                // 10-to-1000-day window, so it calls CheckEmailStatus instead of sending.
                email.DeferredDeliveryTime = System.DateTime.Now.AddDays(365);
                email = null;

                return;
            }
            else
            {
                Trace.WriteLine("[ETC]Application_ItemSendEvent, not cloud send:" + email.Subject + "," + email.DeferredDeliveryTime.ToString());
                // A plain mail still carrying a deferral over 10 days is pulled back to five
                // minutes ago so it goes out at once; e.g. 30 days ahead is reset, while a 3-day
                // deferral is kept.
                if ((email.DeferredDeliveryTime - System.DateTime.Now).TotalDays > 10)
                    email.DeferredDeliveryTime = System.DateTime.Now.AddMinutes(-5);

                if (CheckAttachments(email) == true)
                {
                    email.DeferredDeliveryTime = System.DateTime.Now.AddSeconds(5);

                    email = null;
                    return;
                }
            }

            email = null;
        }

        private bool CheckAttachments(OutlookApi.MailItem email)
        {
           
            return false;
        }


        /// <summary>
        /// Fires when Outlook loads an item; each mail gets the BeforeAttachmentAdd hook so
        /// attachments added to it can be offered as cloud links. Exceptions are only traced and
        /// don't reach Outlook.
        /// </summary>
        public void Application_ItemLoadEvent(NetOffice.COMObject Item)
        {

            try
            {
                if (Item == null)
                    return;

                OutlookApi.MailItem mi = Item as OutlookApi.MailItem;
                if (mi == null)
                    return;
                mi.BeforeAttachmentAddEvent += new NetOffice.OutlookApi.MailItem_BeforeAttachmentAddEventHandler(Mail_BeforeAttachmentAdd);
                return;
            }
            catch (Exception excep)
            {
                Trace.WriteLine("[ETC]New email created:excep:" + excep.Message);
            }

        }

        /// <summary>
        /// Called before Outlook adds an attachment to a mail, and only by-value attachments are
        /// handled. If conversion is on and the file reaches the configured size, the user is
        /// asked; on Yes the file becomes a link card in the body and Cancel stops the real
        /// attachment.
        /// </summary>
        public void Mail_BeforeAttachmentAdd(OutlookApi.Attachment a, ref bool Cancel)
        {
            Trace.WriteLine("[ETC]Add Attachment");

            if (ConvertEnabled() == false)
                return;

            if (a.Type == OutlookApi.Enums.OlAttachmentType.olByValue)
            {
                try
                {
                    // The registry size is in kilobytes: 500 gives 512000 bytes, so a 300 KB file
                    // returns early and is attached normally. A size of 0, from an unset or
                    // unreadable value, skips the check and every file is offered.
                    long size = GetConvertSize() * 1024;
                    Trace.WriteLine("[ETC]check size limit:" + size);
                    if (size != 0)
                    {
                        // Measures the temporary copy Outlook keeps for the pending attachment.
                        FileInfo fi = new FileInfo(a.GetTemporaryFilePath());
                        long fileSize = fi.Length;
                        Trace.WriteLine("[ETC]check size limit, file length:" + fileSize);

                        if (fileSize < size)
                        {
                            Trace.WriteLine("[ETC]check size limit, too small");
                            return;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // When the size check fails, the code falls through to the prompt instead of
                    // returning.
                    Trace.WriteLine("[ETC]check size limit, excep:" + e.Message);
                }

            }

            if (a.Type == OutlookApi.Enums.OlAttachmentType.olByValue)
            {

                // Modal prompt; any answer but Yes leaves Cancel false and Outlook attaches the
                // file as usual.
                if (MessageBox.Show("Do you want to send the attachment via " + m_ProductName + "?", m_ProductName, MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    try
                    {
                        Trace.WriteLine("[ETC]Add Attachment:" + a.FileName + "," + a.Position + "," + a.PathName + "," + a.GetTemporaryFilePath());
                        string[] fileNames = new string[1];
                        // The temporary copy is the file that gets uploaded and linked.
                        fileNames[0] = a.GetTemporaryFilePath();

                        // The attachment's parent is the mail being composed, and the card goes
                        // into its body.
                        OutlookApi.MailItem email = (OutlookApi.MailItem)a.Parent;
                        string Attachment = CreateFileAttachment(fileNames);
                        AddAttachment(email, Attachment);
                        // Set only after the card was inserted; if any step above throws, Cancel
                        // stays false and the file is attached normally.
                        Cancel = true;
                    }
                    catch (System.Exception e)
                    {
                        Trace.WriteLine("[ETC]Add Attachment, excep:" + e.Message);
                    }
                }
            }
  
        }

        #endregion


        #region Outlook events

        #endregion

        #region EmailTimer
        /// <summary>
        /// Each tick scans the Outbox. Mails deferred more than 10 and less than 1000 days are
        /// treated as waiting on uploads, mails already due or deferred 1000 days or more are sent
        /// at once, and deferrals between 0 and 10 days are left to Outlook.
        /// </summary>
        void EmailHandleTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            System.Timers.Timer _myTimer = sender as System.Timers.Timer;

            // Stopped during the pass and restarted on every exit path, so the next five seconds
            // count from the end of this pass.
            _myTimer.Stop();

            // With conversion off, waiting mails stay in the Outbox untouched until it is turned
            // back on.
            if (ConvertEnabled() == false)
            {
                Trace.WriteLine("[ETC]EmailHandleTimer_Elapsed-111, disabled");
                _myTimer.Start();
                return;
            }

            Trace.WriteLine("[ETC]EmailHandleTimer_Elapsed-112");
            try
            {
                if (m_OutBox == null)
                {
                    Trace.WriteLine("[ETC]open outbox");
                    // Opened lazily and cached in m_OutBox for later ticks.
                    m_OutBox = Application.GetNamespace("MAPI").GetDefaultFolder(OutlookApi.Enums.OlDefaultFolders.olFolderOutbox);
                }

                OutlookApi._Items outboxItems = m_OutBox.Items;
                OutlookApi.MailItem email = outboxItems.GetFirst() as OutlookApi.MailItem;
                while (email != null)
                {

                    try
                    {
                        // Deferral minus now: 365 days ahead gives about 365 (waiting), five
                        // minutes ago gives a negative value (send now).
                        TimeSpan ts = email.DeferredDeliveryTime - System.DateTime.Now;
                        Trace.WriteLine("[ETC]EmailHandleTimer_Elapsed:" + email.Subject + "," + email.DeferredDeliveryTime.ToString());

                        if (ts.TotalDays > 10 && ts.TotalDays < 1000)
                        {
                            CheckEmailStatus(email);
                        }
                        else if (ts.TotalDays <= 0 || ts.TotalDays >= 1000)
                        {
                            Trace.WriteLine("[ETC]EmailHandleTimer_Elapsed, force send:" + email.Subject + "," + email.DeferredDeliveryTime.ToString());
                            // Send raises ItemSendEvent again, which decides afresh from the body
                            // whether to defer.
                            email.Send();
                        }
                    }
                    catch (System.Exception excep)
                    {
                        // A failure on one mail is traced and the walk moves on to the next item.
                        Trace.WriteLine("[ETC]EmailHandleTimer_Elapsed:check email excep:" + excep.Message);
                    }

                    email = outboxItems.GetNext() as OutlookApi.MailItem;
                }
            }
            catch (Exception excep)
            {
                Trace.WriteLine("[ETC]EmailHandleTimer_Elapsed:excep:" + excep.Message);
            }

            _myTimer.Start();

        }

        private void CheckEmailStatus(OutlookApi.MailItem email)
        {

            try
            {
                while (true)
                {

                    Trace.WriteLine("[ETC]CheckEmailStatus:process attachment:-1");
                    // HTMLBody is read again on each pass because the previous pass rewrote it.
                    int beginIndex = email.HTMLBody.IndexOf("file://");
                    if (beginIndex == -1)
                    {
                        Trace.WriteLine("[ETC]CheckEmailStatus:process attachment, no begin");
                        // Moving the deferral into the past lets Send, and the ItemSendEvent it
                        // raises, treat the mail as a plain one due now.
                        email.DeferredDeliveryTime = System.DateTime.Now.AddMinutes(-5);
                        break;
                    }

                    string partialBody = email.HTMLBody.Substring(beginIndex);

                    // The marker is searched only after the link start, and its index becomes the
                    // link's length.
                    int realEndIndex = partialBody.IndexOf("-gladabc789");
                    if (realEndIndex == -1)
                    {
                        Trace.WriteLine("[ETC]CheckEmailStatus:process attachment, no end:" + partialBody);
                        // A link without the marker can't be resolved, so the mail is released as
                        // it is.
                        email.DeferredDeliveryTime = System.DateTime.Now.AddMinutes(-5);
                        break;
                    }


                    partialBody = partialBody.Substring(0, realEndIndex);

                    // Drops the first eight characters of the link and percent-decodes the rest,
                    // e.g. %20 back to a space, giving the path the helper is asked about.
                    string file = System.Uri.UnescapeDataString(partialBody.Substring(8));
                    // Only a Success status lets this file's link be replaced; any other status
                    // stops the whole mail for this tick.
                    UploadFileResult ufr = TallanorClientHelper.UploadFile(file);
                    if (ufr.FileUploadStatus != UploadFileStatus.Success)
                    {
                        Trace.WriteLine("[ETC]CheckEmailStatus:process attachment:" + partialBody + "," + file + ", not ready:" + ufr.FileUploadStatus);
                        // Returns without Send: the deferral stays in the 10-to-1000-day window,
                        // so the next tick tries again.
                        return;
                    }

                    Trace.WriteLine("[ETC]CheckEmailStatus:process attachment:" + partialBody + "<=>" + file);
                    email.HTMLBody = email.HTMLBody.Replace(partialBody + "-gladabc789", ufr.Link);
                    // Thumbnail and view URLs come from the download link by swapping that path
                    // segment and adding 192x192 size parameters; the view URL also carries the
                    // file name.
                    string thumbUrl = ufr.Link.Replace("download.dn", "thumb.dn") + "&w=192&h=192";
                    string[] pathParts = file.Replace('/', '\\').Split('\\');
                    Trace.WriteLine("[ETC]CheckEmailStatus:patten:" + pathParts[pathParts.Length - 1]);

                    // {uploading:name} marks a picture card and gets the thumbnail,
                    // [uploading:name] below marks a document card and gets the view image; both
                    // are keyed on the file name alone, without its folder.
                    email.HTMLBody = email.HTMLBody.Replace("{uploading:" + pathParts[pathParts.Length - 1] + "}", "<img style='display:block; margin: auto;'  src='" + thumbUrl + "'/>");

                    string viewUrl = ufr.Link.Replace("download.dn", "view.dn") + "&w=192&h=192&f=" + pathParts[pathParts.Length - 1];

                    email.HTMLBody = email.HTMLBody.Replace("[uploading:" + pathParts[pathParts.Length - 1] + "]", "<img style='display:block; margin: auto;'  src='" + viewUrl + "'/>");


                }

                Trace.WriteLine("[ETC]CheckEmailStatus:force send:" + email.Subject + "," + email.HTMLBody);
                Trace.WriteLine("[ETC]CheckEmailStatus:force send:" + email.Subject + "," + email.DeferredDeliveryTime.ToString());
                // Reached only through a break, with the deferral already set in the past.
                email.Send();
            }
            catch (System.Exception excep)
            {
                Trace.WriteLine("[ETC]CheckEmailStatus:excep:" + excep.Message);
            }

        }
        #endregion

        #region Ribbon
        /// <summary>
        /// Stores the ribbon UI instance of this addin
        /// </summary>
        /// <param name="control"></param>
        public void AddInInitialize(OfficeApi.IRibbonUI control)
        {
            CustomUI = control;
        }


        /// <summary>
        /// Reads an image path from a string value under a per-user registry key and loads it. A
        /// missing key, a missing value or a load failure yields null, and callers then keep the
        /// plain icon.
        /// </summary>
        private System.Drawing.Image LoadProductImage()
        {
            try
            {
                RegistryKey TallanorKey = Registry.CurrentUser.OpenSubKey("Tallanor");
                if (TallanorKey == null)
                    return null;

                string imagefile = TallanorKey.GetValue("213") as String;

                if (imagefile == null)
                    return null;

                return System.Drawing.Image.FromFile(imagefile, true);
            }
            catch (System.Exception)
            {
            }

            return null;
        }


        /// <summary>
        /// Builds a 48x48 icon: the product image fills the canvas and OrigImage is drawn over its
        /// bottom-right 24x24 quarter. Without a product image the original is returned unchanged.
        /// The rendering settings favour speed over smoothing.
        /// </summary>
        private System.Drawing.Image LoadOverLayImage(System.Drawing.Image OrigImage)
        {

            System.Drawing.Image imgOverLayer = LoadProductImage();
            if (imgOverLayer == null)
                return OrigImage;


            System.Drawing.Bitmap bm = new System.Drawing.Bitmap(48, 48);
            System.Drawing.Graphics canvas = System.Drawing.Graphics.FromImage(bm);

            canvas.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
            canvas.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
            canvas.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Low;
            canvas.DrawImage(imgOverLayer, 0, 0, 48, 48);
            canvas.DrawImage(OrigImage, 24, 24, 24, 24);

            canvas.Dispose();

            return bm;
        }

        /// <summary>
        /// Ribbon image callback: each known control id gets its resource icon combined with the
        /// product image, and unknown ids get null.
        /// </summary>
        public stdole.IPictureDisp GetButtonImage(OfficeApi.IRibbonControl control)
        {
            switch (control.Id)
            {
                case "menuHome":
                case "menuSendReceive":
                    return PictureConverter.ImageToPictureDisp(LoadOverLayImage(EmailToCloudStorage.Properties.Resources.cloud_64x64));
                    
                case "btnAddFile":
                    return PictureConverter.ImageToPictureDisp(LoadOverLayImage(EmailToCloudStorage.Properties.Resources.AddDocument));
                case "btnAddFolder":
                    return PictureConverter.ImageToPictureDisp(LoadOverLayImage(EmailToCloudStorage.Properties.Resources.AddFolder));
                case "btnRequestFile":
                    return PictureConverter.ImageToPictureDisp(LoadOverLayImage(EmailToCloudStorage.Properties.Resources.cloud_64x64));
                case "autoConvert":
                    return PictureConverter.ImageToPictureDisp(LoadOverLayImage(EmailToCloudStorage.Properties.Resources.cloud_64x64));
                default:
                    return null;

            }
        }

        /// <summary>
        /// Ribbon description callback; only autoConvert has text, built from the product name.
        /// </summary>
        public string GetDescription(OfficeApi.IRibbonControl control)
        {
            Trace.WriteLine("[ETC]GetDescription:" + control.Id);
            switch (control.Id)
            {
                case "menuHome":
                case "menuSendReceive":
                    return "";
                case "autoConvert":
                    return m_ProductName + " Outlook Plugin Enabled";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Ribbon label callback. Disable buttons show Disable or Enable by whether the client is
        /// running, the two group ids show the product name or Client Stopped, and autoConvert
        /// reflects the registry switch. Other ids get an empty label.
        /// </summary>
        public string GetButtonLable(OfficeApi.IRibbonControl control)
        {
            string buttonLabel = string.Empty;

            Trace.WriteLine("[ETC]GetButtonLable:" + control.Id);
            switch (control.Id)
            {

                case "btnHomeDisable": case "btnSendReceiveDisable":
                {
                    if (TallanorClientHelper.IsTallanorClientRunning() == true)
                        buttonLabel = "Disable";
                    else
                        buttonLabel = "Enable";
                    break;
                }
                case "groupSendReceive": case "groupComposeItem":
                {
                    if (TallanorClientHelper.IsTallanorClientRunning() == false)
                        return "Client Stopped";

                    StringBuilder sb = new StringBuilder(8192);
                    int size = 8192;

                    Trace.WriteLine("[ETC]EmailToCloudStorageAddin, groupComposeItem:" + m_ProductName);
                    // Fetches the name with the same helper request as the constructor, only when
                    // it isn't set yet.
                    if (m_ProductNameSet == false)
                    {
                        int res = TallanorClientHelper.GladGenerateFileLink("#", sb, ref size);
                        if (res == 0)
                        {
                            m_ProductName = sb.ToString();
                        }
                        else
                        {
                            m_ProductName = "Cloud";
                        }

                        m_ProductNameSet = true;
                    }

                    buttonLabel = m_ProductName;
                    break;
                }
                
                case "autoConvert":
                {
                    if (ConvertEnabled() == true)
                        buttonLabel = "Disable";
                    else
                        buttonLabel = "Enable";
                    break;
                }
               
                default:
                    break;
            }

            return buttonLabel;
        }

        /// <summary>
        /// The toggle state for any control is the conversion switch, whatever the control id.
        /// </summary>
        public Boolean GetPressed(OfficeApi.IRibbonControl control)
        {

            return ConvertEnabled();
        }

        /// <summary>
        /// The three insert buttons are hidden while conversion is off; every other control stays
        /// visible.
        /// </summary>
        public Boolean GetControlVisable(OfficeApi.IRibbonControl control)
        {
            switch (control.Id)
            {
                case "btnRequestFile":
                case "btnAddFile":
                case "btnAddFolder":
                    if (ConvertEnabled() == false)
                        return false;
                    break;
                default:
                    break;
            }
            return true;
        }

        #endregion




        #region Ribbon Events

        /// <summary>
        /// Toggle callback. For autoConvert it writes 1 or 0 to the switch ConvertEnabled reads,
        /// then invalidates the toggle and the three insert buttons so Office calls GetPressed,
        /// GetButtonLable and GetControlVisable again. Registry errors are swallowed and the old
        /// state stays.
        /// </summary>
        public void ToggleButtonOnAction(OfficeApi.IRibbonControl control, Boolean pressed)
        {
            Trace.WriteLine("[ETC]ButtonOnAction:" + control.Id + "," + pressed.ToString() + "," + control.GetType());
            switch (control.Id)
            {
                case "autoConvert":
                    {
                        try
                        {
                            // CreateSubKey opens the key, or creates it if it is absent.
                            RegistryKey rk = Registry.CurrentUser.CreateSubKey("Tallanor\\OutlookPlugin");

                            if (rk == null)
                                return;

                            if (pressed == true)
                                rk.SetValue("autoconvert", "1");
                            else
                                rk.SetValue("autoconvert", "0");

                            CustomUI.InvalidateControl("autoConvert");
                            CustomUI.InvalidateControl("btnAddFile");
                            CustomUI.InvalidateControl("btnAddFolder");
                            CustomUI.InvalidateControl("btnRequestFile");
                        }
                        catch (System.Exception)
                        {

                        }
          
                       
                        break;
                    }
       
                default:
                    break;
            }

        }

        /// <summary>
        /// Late-bound property read through reflection, used for Word objects known only as object.
        /// A missing property makes GetProperty return null, and the call then throws.
        /// </summary>
        public static object GetPropValue(object src, string propName)
        {
            return src.GetType().GetProperty(propName).GetValue(src, null);
        }


        /// <summary>
        /// Puts an HTML card into a mail. Under the Word editor, the card is wrapped in a one-row
        /// table, written to a temporary .htm file and inserted at the cursor with Word's
        /// Selection.InsertFile, then the method returns. Otherwise, or if that path throws, the
        /// card is spliced into HTMLBody inside a table row with id attch.
        /// </summary>
        public void AddAttachment(OutlookApi.MailItem email, string attachment)
        {
            string htmlBody = email.HTMLBody;
            // The Word path works on the active inspector's editor, not on the email argument.
            OutlookApi._Inspector curInspector = Application.ActiveInspector();
            try
            {
                if (curInspector.IsWordMail() && (curInspector.EditorType == OlEditorType.olEditorWord) && curInspector.WordEditor != null)
                {
                    Trace.WriteLine("[ETC]AddAttachment:try insert at  cursor");
                    object word = GetPropValue(curInspector.WordEditor, "Application");

                    if (word != null)
                    {
                        Trace.WriteLine("[ETC]AddAttachment:try insert at  cursor, get app");
                        object selection = GetPropValue(word, "Selection");
                        if (selection != null)
                        {
                            Trace.WriteLine("[ETC]AddAttachment:try insert at  cursor, get sel");
                            // A GUID file name keeps each insert's temporary file separate, and
                            // the file is deleted right after InsertFile.
                            string htmlFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".htm");
                            File.WriteAllText(htmlFile, "<html><body><table><tr>" + attachment + "</tr></table></body></html>", Encoding.UTF8);
                            selection.GetType().InvokeMember("InsertFile",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null, selection, new object[] { htmlFile });
                            File.Delete(htmlFile);
                        }
                    }

                    return;
                }
            }
            catch (System.Exception excep)
            {
                Trace.WriteLine("[ETC]AddAttachment:try insert at  cursor, exce:" + excep.Message);
            }

            // The attch row is created once, before </body> when that tag is present or appended
            // after a line break otherwise; later cards reuse it.
            if (htmlBody.Contains("<tr id='attch'>") == false)
            {
                if (htmlBody.Contains("</body>"))
                {
                    htmlBody = htmlBody.Replace("</body>", "<table><tr id='attch'></tr></table></body>");
                }
                else
                {
                    htmlBody += "<br/><table><tr id='attch'></tr></table>";
                }
            }

            // New cards go right after the opening tag, so adding card A and then card B makes the
            // row read B, A.
            htmlBody = htmlBody.Replace("<tr id='attch'>", "<tr id='attch'>" + attachment);


            // Writing HTMLBody back replaces the whole body.
            email.HTMLBody = htmlBody;

            Trace.WriteLine("[ETC]AddAttachment:" + email.BodyFormat + "," + htmlBody);

        }

        /// <summary>
        /// Builds a request card with a Click to upload files link to s and inserts it into the
        /// active inspector's mail. The (uploading) slot is swapped for the anchor before the card
        /// is closed.
        /// </summary>
        protected void AddRequestLink(string s)
        {

            OutlookApi.MailItem email = (OutlookApi.MailItem)Application.ActiveInspector().CurrentItem;

            string Attachment = "";
            Attachment += "<td><table style='display:inline;'><tr><td  style=' padding:10px;padding-left:10px; padding-right:10px;border:1px solid #d0d0d0;-moz-box-shadow: 0 0 5px #ccc;-webkit-box-shadow: 0 0 5px#ccc;box-shadow: 0 0 5px #ccc;'><div style='width:212px; height:30px;padding-left:10px;'>";
            Attachment += "<table><tr><td width='32px' style='padding-right:10px;'><img width='24px' height='24px'  src='http://images.example/webui/image-gray/tree-24.png'/></td>";
            Attachment += "<td >(uploading)";

            Attachment = Attachment.Replace("(uploading)", "<a target='_blank' href='" + s + "'>Click to upload files</a>");

            Attachment += "</td></tr></table></div>";
            Attachment += "</td></tr></table></td>";
            AddAttachment(email, Attachment);
        }

        /// <summary>
        /// Shows RequestFileForm and, on OK, asks the helper for a request link with an argument of
        /// @, the password, a newline and the expiration. Only a 0 result inserts the link;
        /// cancelling or a failed call leaves the mail unchanged.
        /// </summary>
        protected void InsertRequestLink()
        {
            StringBuilder sb = new StringBuilder(8192);
            int size = 8192;


            Trace.WriteLine("[ETC]EmailToCloudStorageAddin, InsertRequestLink");

            RequestFileForm ff = new RequestFileForm();
            if (ff.ShowDialog() != DialogResult.OK)
                return;

            try
            {
                int res = TallanorClientHelper.GladGenerateFileLink("@" + ff.mPwd + "\n" + ff.mExpiration, sb, ref size);
                if (res == 0)
                {
                    AddRequestLink(sb.ToString());
                }
            }

            catch (System.Exception excep)
            {
                Trace.WriteLine("[ETC]EmailToCloudStorageAddin, InsertRequestLink, exception:" + excep.Message);
            }
        }

        /// <summary>
        /// Button callback. While the client isn't running, every action, About included, is
        /// refused with a message.
        /// </summary>
        public void ButtonOnAction(OfficeApi.IRibbonControl control)
        {
            if (TallanorClientHelper.IsTallanorClientRunning() == false)
            {
                MessageBox.Show("Client of cloud storage is not running.");
                return;
            }

            Trace.WriteLine("[ETC]ButtonOnAction:" + control.Id);
            switch (control.Id)
            {
                case "btnRequestFile":
                InsertRequestLink();
                break;

                case "btnAddFile":

                // Several files may be picked; all are uploaded and rendered into one string of
                // cards, inserted together.
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.Multiselect = true;
                ofd.CheckFileExists = true;
                if (ofd.ShowDialog() != DialogResult.OK)
                    return;
                string[] fileNames = ofd.FileNames;


                // The target is the active inspector's current item; the cast throws if it isn't a
                // MailItem.
                OutlookApi.MailItem email = (OutlookApi.MailItem)Application.ActiveInspector().CurrentItem;
                string Attachment = CreateFileAttachment(fileNames);
                AddAttachment(email, Attachment);
                break;

                case "btnAddFolder":
                FolderBrowserDialog folderDialog = new FolderBrowserDialog();
                folderDialog.ShowNewFolderButton = true;
                folderDialog.Description = "Please select folder to attached.";
                DialogResult result = folderDialog.ShowDialog();
                Trace.WriteLine("[ETC]btnAddFolder");
                // Only an existing folder is uploaded, as a single folder card.
                if (result == DialogResult.OK &&
                    Directory.Exists(folderDialog.SelectedPath))
                {
                    Trace.WriteLine("[ETC]btnAddFolder:" + folderDialog.SelectedPath);

                    string[] folderNames = new string[1];
                    folderNames[0] = folderDialog.SelectedPath;

                    OutlookApi.MailItem m = (OutlookApi.MailItem)Application.ActiveInspector().CurrentItem;
                    string folderAttachment = CreateFolderAttachment(folderNames);
                    AddAttachment(m, folderAttachment);
                    Trace.WriteLine("[ETC]btnAddFile:" + m.BodyFormat + "," + m.Body);
                }

                break;

                case "btnHomeAbout": case "btnSendReceiveAbout":
                AboutForm aboutForm = new AboutForm();
                aboutForm.ShowDialog();
                break;

                case "autoConvert":
                Trace.WriteLine("[ETC]ButtonOnAction:auto convert");
                break;

                // These buttons have no action here; their labels only reflect the client state.
                case "btnHomeDisable":
                case "btnSendReceiveDisable":
                break;

            }
        }
        #endregion

        #region Helper
        /// <summary>
        /// Conversion switch. Only a stored value of "0" turns it off; a missing key or value, an
        /// empty string, any other value or a registry error all count as on.
        /// </summary>
        private bool ConvertEnabled()
        {
            try
            {
                // CreateSubKey creates the key if absent, so reading the switch also makes sure
                // the key exists.
                RegistryKey rk = Registry.CurrentUser.CreateSubKey("Tallanor\\OutlookPlugin");

                if (rk == null)
                    return true;

                string onoff = rk.GetValue("autoconvert") as string;
                rk.Close();

                if (string.IsNullOrEmpty(onoff))
                    return true;
                if (onoff == "0")
                    return false;
            }
            catch (System.Exception)
            {


            }
       
            return true;
        }

        /// <summary>
        /// Size threshold in kilobytes from the OutlookSize value. A missing value makes the int
        /// cast throw, and that, like a missing key, yields 0, which Mail_BeforeAttachmentAdd reads
        /// as no limit; a value stored as a string fails the cast the same way.
        /// </summary>
        private int GetConvertSize()
        {

            try
            {
                RegistryKey rk = Registry.CurrentUser.CreateSubKey("Tallanor");

                if (rk == null)
                {
                    Trace.WriteLine("[ETC]GetConvertSize:key = null");
                    return 0;
                }


                int value = (int)(rk.GetValue("OutlookSize"));
                rk.Close();
                Trace.WriteLine("[ETC]GetConvertSize: value = " + value);

                return value;

            }
            catch (System.Exception excep)
            {
                Trace.WriteLine("[ETC]GetConvertSize:excep:" + excep.Message);
            }

            return 0;
        
        }




        private string CreateFolderAttachment(string[] fileNames)
        {
            string Attachment = "";

            foreach (string p in fileNames)
            {
                UploadFileResult r = TallanorClientHelper.UploadFile(p);
                // The label is the text after the last slash or backslash.
                string[] pathParts = p.Replace('/', '\\').Split('\\');

                Attachment += "<td><table ><tr><td  style='padding:10px;padding-left:20px; padding-right:20px;border:1px solid #d0d0d0;-moz-box-shadow: 0 0 5px #ccc;-webkit-box-shadow: 0 0 5px#ccc;box-shadow: 0 0 5px #ccc;'><div style=' width:212px; height:30px;'>";
                Attachment += "<table><tr><td width='32px' style='padding-right:10px;'><img width='24px' height='24px' src='http://images.example/webui/image-gray/folder1.png'/></td>";
                Attachment += "<td >";
                if (r.FileUploadStatus == UploadFileStatus.Success)
                {

                    Attachment += "<a href='" + r.Link + "'>" + pathParts[pathParts.Length - 1] + "</a>";
                }
                else
                    if (r.FileUploadStatus == UploadFileStatus.Uploading)
                    {
                        Attachment += "<a href='file://" + p + "-gladabc789'>" + pathParts[pathParts.Length - 1] + "</a>";
                    }
                    else
                    {

                        Attachment += "<a href='file://" + p + "-gladabc789'>" + pathParts[pathParts.Length - 1] + "</a>:" + r.FileUploadStatus;
                    }

                Attachment += "</td></tr></table></div>";
                Attachment += "</td></tr></table></td>";
            }
            return Attachment;
        }

        /// <summary>
        /// Keeps equal head and tail pieces around "..." to fit MaxLen. With MaxLen 15 and
        /// quarterly_report.xlsx (21 chars), half is 6, giving quarte...t.xlsx, 15 characters; an
        /// even MaxLen gives one less, so 16 still yields 15.
        /// </summary>
        public string GetShortString(string src, int MaxLen)
        {
            if (src.Length <= MaxLen)
                return src;

            int half = (MaxLen - 3) / 2;

            string str1 = src.Substring(0, half);
            string str2 = src.Substring(src.Length - half);

            return str1 + "..." + str2;
        }

  

        /// <summary>
        /// Builds one file card per path like CreateFolderAttachment, plus a preview placeholder
        /// chosen by SuffixMap's class for the file name: filepic gets {uploading:name}, filedoc
        /// gets [uploading:name], and anything else none. CheckEmailStatus later replaces those
        /// placeholders with thumbnail or view images.
        /// </summary>
        private string CreateFileAttachment(string[] fileNames)
        {

            string Attachment = "";

            foreach (string p in fileNames)
            {
                UploadFileResult r = TallanorClientHelper.UploadFile(p);
                string[] pathParts = p.Replace('/', '\\').Split('\\');
                string fileClass = SuffixMap.GetFileClass(pathParts[pathParts.Length - 1]);
                Attachment += "<td><table style='display:inline;'><tr><td  style=' padding:10px;padding-left:10px; padding-right:10px;border:1px solid #d0d0d0;-moz-box-shadow: 0 0 5px #ccc;-webkit-box-shadow: 0 0 5px#ccc;box-shadow: 0 0 5px #ccc;'><div style='width:212px; height:30px;padding-left:10px;'>";
                // A slot that is filled or cleared below, before the card's link is added.
                Attachment += "(uploading)";
                Attachment += "<table><tr><td width='32px' style='padding-right:10px;'><img width='24px' height='24px'  src='http://images.example/webui/image-gray/tree-24.png'/></td>";
                Attachment += "<td >";

                if (String.Compare("filepic", fileClass, true) == 0)
                {
                    Attachment = Attachment.Replace("(uploading)", "{uploading:" + pathParts[pathParts.Length - 1] + "}");
                }
                else if (String.Compare("filedoc", fileClass, true) == 0)
                {
                    Attachment = Attachment.Replace("(uploading)", "[uploading:" + pathParts[pathParts.Length - 1] + "]");
                }
                else
                {
                    Attachment = Attachment.Replace("(uploading)", "");
                }

                // If the upload already finished, the placeholders are replaced with images right
                // away, and this file leaves no marker for the timer to resolve.
                if (r.FileUploadStatus == UploadFileStatus.Success)
                {

                    string thumbUrl = r.Link.Replace("download.dn", "thumb.dn") + "&w=192&h=192";
                    string viewUrl = r.Link.Replace("download.dn", "view.dn") + "&w=192&h=192&f=" + pathParts[pathParts.Length -1];
               
                    Attachment = Attachment.Replace("{uploading:" + pathParts[pathParts.Length - 1] + "}", "<img width='192px' style='display:block; margin: auto;' src='" + thumbUrl + "'/>");
                    Attachment = Attachment.Replace("[uploading:" + pathParts[pathParts.Length - 1] + "]", "<img width='192px' style='display:block; margin: auto;'  src='" + viewUrl + "'/>");

                    // The link text is shortened to 15 characters through GetShortString, while
                    // the href keeps the full link.
                    Attachment += "<a href='" + r.Link + "'>" + GetShortString(pathParts[pathParts.Length - 1], 15) + "</a>";
                }
                else
                    if (r.FileUploadStatus == UploadFileStatus.Uploading)
                    {
                        Attachment += "<a href='file://" + p + "-gladabc789'>" + GetShortString(pathParts[pathParts.Length - 1], 15) + "</a>";
                    }
                    else
                    {

                        Attachment += "<a href='file://" + p + "-gladabc789'>" + GetShortString(pathParts[pathParts.Length - 1], 15) + "</a>:" + r.FileUploadStatus;
                    }

                Attachment += "</td></tr></table></div>";
                Attachment += "</td></tr></table></td>";
            }

            return Attachment;
        }

        bool CheckIfSendToCloud(OutlookApi.MailItem email)
        {

            if (email.HTMLBody.Contains("file://") && email.HTMLBody.Contains("-gladabc"))
            {
                return true;
            }
            return false;

        }
        #endregion

        #region Error Handling

        /// <summary>
        /// Receives exceptions raised during registration, through the NetOffice attribute, and
        /// only traces them.
        /// </summary>
        [RegisterErrorHandler]
        public void RegisterErrorHandler(RegisterErrorMethodKind methodKind, Exception exception)
        {

            AppendToLogFile("An error occurend in " + methodKind.ToString() + " - Error - " + exception.Message);

        }

        /// <summary>
        /// Receives exceptions from the add-in's other NetOffice-dispatched methods and traces
        /// them.
        /// </summary>
        [ErrorHandler]
        public void GeneralErrorHandler(ErrorMethodKind methodKind, Exception exception)
        {
            AppendToLogFile("An error occurend in " + methodKind.ToString() + "- Error -" + exception.Message);
        }

        /// <summary>
        /// Writes only to Trace, with the [ETC]Error prefix.
        /// </summary>
        private void AppendToLogFile(string message)
        {
            Trace.WriteLine("[ETC]Error:" + message);
        }
        #endregion
    }
}
