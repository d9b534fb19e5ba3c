/*
 * Acts as Outlook for the EmailToCloudStorage add-in from a console. Host registers the add-in
 * class, reads LoadBehavior back from the registry, makes the IDTExtensibility2 startup calls,
 * parses the Explorer ribbon XML and then turns ribbon callback names into calls on the add-in's
 * public methods by reflection. Main reads one command per line from standard input and maps it to
 * a ribbon listing, a click or a mail action on the shared Outlook Application, printing the
 * result or any exception. Load must return true before any ribbon command, since Addin and Ribbon
 * are set only there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using EmailToCloudStorage;
using Microsoft.Win32;
using NetOffice.OfficeApi;
using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;
using NetOffice.OutlookApi.Tools;
using NetOffice.Tools;

namespace OutlookHost
{
    // Outlook's part: registers and loads the add-in, shows its ribbon through the callbacks, opens, attaches and sends mails.
    public class Host : IRibbonUI
    {
        /// <summary>
        /// The one Application behind every mail command; Main also passes it to Load, so the
        /// add-in connects to the same instance whose mails the host creates and sends.
        /// </summary>
        public readonly Application Outlook = new Application();
        public EmailToCloudStorageAddin Addin;
        /// <summary>
        /// Null until Load succeeds, so Element, Callback and PrintRibbon throw if used before
        /// then.
        /// </summary>
        public XDocument Ribbon;
        /// <summary>
        /// Fires with a control id each time the add-in calls InvalidateControl on the IRibbonUI it
        /// got through onLoad.
        /// </summary>
        public event Action<string> Invalidated;

        /// <summary>
        /// Passed as the first argument of every control callback; it carries only the id.
        /// </summary>
        class Control : IRibbonControl
        {
            public string Id { get; set; }
        }

        // What regasm and then Outlook do: register, read the entry back, load when LoadBehavior is 3.
        public bool Load(Application application)
        {
            // Registration runs first so the lookup below reads the entry it has just written.
            COMAddin.RegisterFunction(typeof(EmailToCloudStorageAddin));
            object loadBehavior = null;
            // The current user hive is checked before the local machine hive; ?? keeps the first
            // value found, and key? skips a hive that has no entry.
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
                using (RegistryKey key = hive.OpenSubKey(COMAddin.AddinsKey + "EmailToCloudStorage.Addin"))
                    loadBehavior = loadBehavior ?? key?.GetValue("LoadBehavior");
            // A missing entry or a value that is not an int gives false, as does any LoadBehavior
            // other than 3, e.g. 2.
            if (!(loadBehavior is int) || (int)loadBehavior != 3)
                return false;

            Addin = new EmailToCloudStorageAddin();
            // An empty custom array, passed by ref as the interface requires.
            Array custom = new object[0];
            ((IDTExtensibility2)Addin).OnConnection(application, ext_ConnectMode.ext_cm_Startup, Addin, ref custom);
            ((IDTExtensibility2)Addin).OnStartupComplete(ref custom);
            // Only the Explorer ribbon is requested; if GetCustomUI returns null or XML without an
            // onLoad attribute on its root, Parse or .Value throws.
            Ribbon = XDocument.Parse(((IRibbonExtensibility)Addin).GetCustomUI("Microsoft.Outlook.Explorer"));
            // onLoad receives this host as its IRibbonUI, which is how the add-in's
            // InvalidateControl calls reach the Invalidated event.
            Call(Ribbon.Root.Attribute("onLoad").Value, this);
            return true;
        }

        public void InvalidateControl(string ControlID)
        {
            Invalidated?.Invoke(ControlID);
        }

        /// <summary>
        /// An unknown callback name makes GetMethod return null, so Invoke throws
        /// NullReferenceException.
        /// </summary>
        object Call(string callback, params object[] arguments)
        {
            try
            {
                return typeof(EmailToCloudStorageAddin).GetMethod(callback).Invoke(Addin, arguments);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the add-in's own exception, so callers print its type and message
                // instead of the reflection wrapper's.
                throw e.InnerException;
            }
        }

        public XElement Element(string id)
        {
            // Single throws when no element or more than one element has this id, so ids must be
            // unique in the ribbon XML.
            return Ribbon.Descendants().Single(e => (string)e.Attribute("id") == id);
        }

        // Calls the control's callback named by the attribute (getLabel, getVisible, onAction, ...).
        public object Callback(string id, string attribute, params object[] arguments)
        {
            // The control comes first, then the caller's arguments; e.g. Callback("x", "onAction",
            // true) invokes the add-in's onAction method with (Control{Id="x"}, true). A control
            // without the attribute throws on .Value.
            return Call(Element(id).Attribute(attribute).Value, new object[] { new Control { Id = id } }.Concat(arguments).ToArray());
        }

        public void Click(string id)
        {
            // A toggle button's onAction receives the new pressed state, so the current state is
            // read through getPressed and negated; e.g. getPressed false leads to
            // onAction(control, true).
            if (Element(id).Name.LocalName == "toggleButton")
                Callback(id, "onAction", !(bool)Callback(id, "getPressed"));
            else
                Callback(id, "onAction");
        }

        public MailItem NewMail(string subject)
        {
            MailItem mail = (MailItem)Outlook.CreateItem(OlItemType.olMailItem);
            mail.Subject = subject;
            // Display opens the mail in an inspector, and the OpenMail property reads the active
            // inspector.
            mail.Display();
            return mail;
        }

        public MailItem OpenMail
        {
            // ActiveInspector gives null when no mail is open, so this throws; the cast throws for
            // an item that is not a mail.
            get { return (MailItem)Outlook.ActiveInspector().CurrentItem; }
        }

        public MailItem[] Folder(OlDefaultFolders folder)
        {
            _Items items = Outlook.GetNamespace("MAPI").GetDefaultFolder(folder).Items;
            List<MailItem> mails = new List<MailItem>();
            // GetNext returns null after the last item, which ends the loop; each item is cast, so
            // an item that is not a mail throws InvalidCastException.
            for (object mail = items.GetFirst(); mail != null; mail = items.GetNext())
                mails.Add((MailItem)mail);
            return mails.ToArray();
        }
    }

    static class Program
    {
        static void Print(MailItem mail)
        {
            // DeferredDeliveryTime is printed as is, so a mail that is not deferred shows
            // Outlook's far-future "None" date.
            Console.WriteLine("subject: " + mail.Subject + "\ndeferred: " + mail.DeferredDeliveryTime + "\nbody: " + mail.HTMLBody);
            foreach (Attachment attachment in mail.Attachments)
                Console.WriteLine("attachment: " + attachment.FileName);
        }

        static void PrintRibbon(Host host)
        {
            // Only elements with an id are listed.
            foreach (XElement control in host.Ribbon.Descendants().Where(e => e.Attribute("id") != null))
            {
                Console.Write(control.Name.LocalName + " " + control.Attribute("id").Value);
                // onAction is skipped because calling it would perform the action; id is already
                // printed.
                foreach (XAttribute attribute in control.Attributes().Where(a => a.Name != "id" && a.Name != "onAction"))
                {
                    object value = attribute.Value;
                    try
                    {
                        // Attributes whose names start with get hold callback names, so their
                        // printed value is the callback's result; all other attributes print their
                        // literal text.
                        if (attribute.Name.LocalName.StartsWith("get"))
                            value = host.Callback(control.Attribute("id").Value, attribute.Name.LocalName);
                    }
                    catch (Exception e)
                    {
                        // A failing callback is printed in place of its value, so one control does
                        // not stop the listing.
                        value = "error: " + e.GetType().Name + ": " + e.Message;
                    }
                    Console.Write(" | " + attribute.Name.LocalName + "=" + value);
                }
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Windows Forms dialogs and Office COM objects need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // true sends trace output to standard error.
            Trace.Listeners.Add(new ConsoleTraceListener(true));
            Host host = new Host();
            host.Invalidated += id => Console.WriteLine("invalidated: " + id);
            if (!host.Load(host.Outlook))
            {
                Console.WriteLine("The add-in is not registered to load.");
                return;
            }

            string line;
            // Stops at end of input or at a line that reads quit once trimmed.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // At most two parts, so the argument keeps its spaces; e.g. "new Weekly report"
                // gives the command new and the subject "Weekly report".
                string[] words = line.Trim().Split(new[] { ' ' }, 2);
                string argument = words.Length > 1 ? words[1] : "";
                try
                {
                    switch (words[0])
                    {
                        case "ribbon": PrintRibbon(host); break;
                        case "click": host.Click(argument); break;
                        case "new": host.NewMail(argument); break;
                        // attach, show and send act on the mail in the active inspector, so a new
                        // command has to come first.
                        case "attach": host.OpenMail.Attachments.Add(argument); break;
                        case "show": Print(host.OpenMail); break;
                        case "send": host.OpenMail.Send(); break;
                        case "outbox": Array.ForEach(host.Folder(OlDefaultFolders.olFolderOutbox), Print); break;
                        case "sent": Array.ForEach(host.Folder(OlDefaultFolders.olFolderSentMail), Print); break;
                        case "": break;
                        default: Console.WriteLine("commands: ribbon, click ID, new SUBJECT, attach PATH, show, send, outbox, sent, quit"); break;
                    }
                }
                catch (Exception e)
                {
                    // Any command error, including exceptions the add-in throws, is printed and
                    // the loop goes on.
                    Console.WriteLine("error: " + e.GetType().Name + ": " + e.Message);
                }
            }
        }
    }
}
