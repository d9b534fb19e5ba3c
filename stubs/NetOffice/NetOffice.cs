// Stand-in for NetOffice (1.7 API) and for the Outlook it wraps: only the types and members that the add-in,
// the example and the tests call. Mails and folders are held in memory; no Office runs here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using NetOffice.OfficeApi;
using NetOffice.OutlookApi.Enums;
using NetOffice.Tools;

namespace NetOffice
{
    public class COMObject
    {
    }
}

namespace NetOffice.Tools
{
    public enum RegistrySaveLocation { LocalMachine }
    public enum ext_ConnectMode { ext_cm_Startup }
    public enum ErrorMethodKind { OnConnection, OnStartupComplete, GetCustomUI }
    public enum RegisterErrorMethodKind { Register }

    public delegate void OnConnectionEventHandler(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
    public delegate void OnStartupCompleteEventHandler(ref Array custom);

    public class COMAddinAttribute : Attribute
    {
        public COMAddinAttribute(string name, string description, int loadBehavior)
        {
            Name = name;
            Description = description;
            LoadBehavior = loadBehavior;
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
        public int LoadBehavior { get; private set; }
    }

    public class RegistryLocationAttribute : Attribute
    {
        public RegistryLocationAttribute(RegistrySaveLocation value) { Value = value; }
        public RegistrySaveLocation Value { get; private set; }
    }

    public class CustomUIAttribute : Attribute
    {
        public CustomUIAttribute(string value) { Value = value; }
        public string Value { get; private set; }
    }

    public class ErrorHandlerAttribute : Attribute
    {
    }

    public class RegisterErrorHandlerAttribute : Attribute
    {
    }

    // What Office calls on every COM add-in it loads.
    public interface IDTExtensibility2
    {
        void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        void OnStartupComplete(ref Array custom);
    }
}

namespace NetOffice.OfficeApi
{
    public interface IRibbonUI
    {
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }
}

namespace NetOffice.OutlookApi.Enums
{
    public enum OlAttachmentType { olByValue = 1 }
    public enum OlBodyFormat { olFormatHTML = 2 }
    public enum OlDefaultFolders { olFolderOutbox = 4, olFolderSentMail = 5 }
    public enum OlEditorType { olEditorHTML = 2, olEditorWord = 4 }
    public enum OlItemType { olMailItem = 0 }
}

namespace NetOffice.OutlookApi
{
    public delegate void Application_ItemSendEventHandler(COMObject Item, ref bool Cancel);
    public delegate void Application_ItemLoadEventHandler(COMObject Item);
    public delegate void MailItem_BeforeAttachmentAddEventHandler(Attachment Attachment, ref bool Cancel);

    public class Application : COMObject
    {
        readonly _NameSpace mapi = new _NameSpace();
        internal _Inspector inspector;

        public event Application_ItemSendEventHandler ItemSendEvent;
        public event Application_ItemLoadEventHandler ItemLoadEvent;

        /// <summary>
        /// Type is ignored here and one in-memory namespace is returned; Outlook accepts only
        /// "MAPI".
        /// </summary>
        public _NameSpace GetNamespace(string Type)
        {
            return mapi;
        }

        public _Inspector ActiveInspector()
        {
            return inspector;
        }

        public object CreateItem(OlItemType ItemType)
        {
            MailItem mail = new MailItem(this);
            if (ItemLoadEvent != null)
                ItemLoadEvent(mail);
            return mail;
        }

        internal bool RaiseItemSend(MailItem mail)
        {
            bool cancel = false;
            if (ItemSendEvent != null)
                ItemSendEvent(mail, ref cancel);
            return cancel;
        }
    }

    public class _NameSpace : COMObject
    {
        readonly Dictionary<OlDefaultFolders, MAPIFolder> folders = new Dictionary<OlDefaultFolders, MAPIFolder>();

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            lock (folders)
            {
                if (!folders.ContainsKey(FolderType))
                    folders[FolderType] = new MAPIFolder();
                return folders[FolderType];
            }
        }
    }

    public class MAPIFolder : COMObject
    {
        internal readonly List<MailItem> mails = new List<MailItem>();

        public _Items Items
        {
            // Items here is a copy taken when it is read, so mails sent afterwards do not appear
            // in it; Outlook's Items is a live collection.
            get { lock (mails) return new _Items(mails.ToArray()); }
        }
    }

    // A snapshot of a folder's items, walked by GetFirst and GetNext.
    public class _Items : COMObject
    {
        readonly MailItem[] items;
        int next;

        internal _Items(MailItem[] items) { this.items = items; }

        public object GetFirst()
        {
            next = 0;
            return GetNext();
        }

        public object GetNext()
        {
            return next < items.Length ? items[next++] : null;
        }
    }

    public class _Inspector : COMObject
    {
        internal _Inspector(MailItem item) { CurrentItem = item; }

        public object CurrentItem { get; private set; }
        public OlEditorType EditorType { get { return OlEditorType.olEditorHTML; } }
        public object WordEditor { get { return null; } }

        /// <summary>
        /// Always false in this stub, where WordEditor is null as well; current Outlook edits mail
        /// with Word, so IsWordMail is true and WordEditor gives the Word document.
        /// </summary>
        public bool IsWordMail()
        {
            return false;
        }
    }

    public class MailItem : COMObject
    {
        readonly Application application;
        MAPIFolder folder;

        internal MailItem(Application application)
        {
            this.application = application;
            Attachments = new Attachments(this);
        }

        public event MailItem_BeforeAttachmentAddEventHandler BeforeAttachmentAddEvent;

        public string Subject { get; set; }
        public string HTMLBody { get; set; } = "";
        /// <summary>
        /// Body here is HTMLBody with its tags cut out by a regex, so entities stay encoded and no
        /// line breaks are added; Outlook keeps its own plain-text body.
        /// </summary>
        public string Body { get { return Regex.Replace(HTMLBody, "<[^>]*>", ""); } }
        /// <summary>
        /// Fixed to HTML and read-only in this stub, unlike Outlook, where BodyFormat can be set to
        /// plain text or rich text.
        /// </summary>
        public OlBodyFormat BodyFormat { get { return OlBodyFormat.olFormatHTML; } }
        // Outlook's "None" for a mail that is not deferred.
        public DateTime DeferredDeliveryTime { get; set; } = new DateTime(4501, 1, 1);
        public Attachments Attachments { get; private set; }

        public void Display()
        {
            application.inspector = new _Inspector(this);
        }

        public void Send()
        {
            if (application.RaiseItemSend(this))
                return;
            if (application.inspector != null && application.inspector.CurrentItem == this)
                application.inspector = null;

            // A mail that is not deferred goes straight into Sent Mail here; Outlook first places
            // a sent mail in the Outbox and moves it only after the transport sends it.
            OlDefaultFolders target = DeferredDeliveryTime > DateTime.Now ? OlDefaultFolders.olFolderOutbox : OlDefaultFolders.olFolderSentMail;
            if (folder != null)
                lock (folder.mails) folder.mails.Remove(this);
            folder = application.GetNamespace("MAPI").GetDefaultFolder(target);
            lock (folder.mails) folder.mails.Add(this);
        }

        internal bool RaiseBeforeAttachmentAdd(Attachment attachment)
        {
            bool cancel = false;
            if (BeforeAttachmentAddEvent != null)
                BeforeAttachmentAddEvent(attachment, ref cancel);
            return cancel;
        }
    }

    public class Attachments : List<Attachment>
    {
        readonly MailItem parent;

        internal Attachments(MailItem parent) { this.parent = parent; }

        // The file is kept unless a BeforeAttachmentAdd handler cancels it.
        public Attachment Add(object Source)
        {
            // Source is cast to string, so only a file path works here; Outlook also accepts an
            // Outlook item, and its Add takes further optional arguments.
            Attachment attachment = new Attachment(parent, (string)Source);
            if (!parent.RaiseBeforeAttachmentAdd(attachment))
                base.Add(attachment);
            return attachment;
        }
    }

    public class Attachment : COMObject
    {
        readonly string path;

        internal Attachment(MailItem parent, string path)
        {
            Parent = parent;
            this.path = path;
        }

        public object Parent { get; private set; }
        public OlAttachmentType Type { get { return OlAttachmentType.olByValue; } }
        public string FileName { get { return Path.GetFileName(path); } }
        public string PathName { get { return ""; } }
        public int Position { get { return 0; } }

        public string GetTemporaryFilePath()
        {
            // Returns the source path; Outlook returns the path of a temporary copy it makes of
            // the attached file.
            return path;
        }
    }
}

namespace NetOffice.OutlookApi.Tools
{
    public class COMAddin : IDTExtensibility2, IRibbonExtensibility
    {
        public const string AddinsKey = "Software\\Microsoft\\Office\\Outlook\\Addins\\";

        public OutlookApi.Application Application { get; private set; }

        public event OnConnectionEventHandler OnConnection;
        public event OnStartupCompleteEventHandler OnStartupComplete;

        void IDTExtensibility2.OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            try
            {
                Application = (OutlookApi.Application)application;
                if (OnConnection != null)
                    OnConnection(application, connectMode, addInInst, ref custom);
            }
            catch (Exception exception)
            {
                CallHandler(GetType(), this, typeof(ErrorHandlerAttribute), ErrorMethodKind.OnConnection, exception);
            }
        }

        void IDTExtensibility2.OnStartupComplete(ref Array custom)
        {
            try
            {
                if (OnStartupComplete != null)
                    OnStartupComplete(ref custom);
            }
            catch (Exception exception)
            {
                CallHandler(GetType(), this, typeof(ErrorHandlerAttribute), ErrorMethodKind.OnStartupComplete, exception);
            }
        }

        string IRibbonExtensibility.GetCustomUI(string RibbonID)
        {
            try
            {
                string name = ((CustomUIAttribute)Attribute.GetCustomAttribute(GetType(), typeof(CustomUIAttribute))).Value;
                using (StreamReader reader = new StreamReader(GetType().Assembly.GetManifestResourceStream(name)))
                    return reader.ReadToEnd();
            }
            catch (Exception exception)
            {
                CallHandler(GetType(), this, typeof(ErrorHandlerAttribute), ErrorMethodKind.GetCustomUI, exception);
                return null;
            }
        }

        // What regasm calls: writes the add-in's entry where [RegistryLocation] says.
        [ComRegisterFunction]
        public static void RegisterFunction(Type type)
        {
            try
            {
                COMAddinAttribute addin = (COMAddinAttribute)Attribute.GetCustomAttribute(type, typeof(COMAddinAttribute));
                RegistryLocationAttribute location = (RegistryLocationAttribute)Attribute.GetCustomAttribute(type, typeof(RegistryLocationAttribute));
                RegistryKey hive = location != null && location.Value == RegistrySaveLocation.LocalMachine ? Registry.LocalMachine : Registry.CurrentUser;
                string progId = ((ProgIdAttribute)Attribute.GetCustomAttribute(type, typeof(ProgIdAttribute))).Value;
                using (RegistryKey key = hive.CreateSubKey(AddinsKey + progId))
                {
                    key.SetValue("FriendlyName", addin.Name);
                    key.SetValue("Description", addin.Description);
                    key.SetValue("LoadBehavior", addin.LoadBehavior);
                }
            }
            catch (Exception exception)
            {
                CallHandler(type, null, typeof(RegisterErrorHandlerAttribute), RegisterErrorMethodKind.Register, exception);
            }
        }

        static void CallHandler(Type type, object addin, Type attribute, object methodKind, Exception exception)
        {
            MethodInfo handler = type.GetMethods().FirstOrDefault(m => m.IsDefined(attribute, true));
            if (handler == null)
                throw exception;
            handler.Invoke(handler.IsStatic ? null : addin ?? Activator.CreateInstance(type), new object[] { methodKind, exception });
        }
    }
}
