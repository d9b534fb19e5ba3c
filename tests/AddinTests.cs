using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using EmailToCloudStorage;
using Microsoft.Win32;
using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;
using NetOffice.OutlookApi.Tools;
using OutlookHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The add-in as the example's host loads it, against the client stand-in's store in a folder of its own.
public class AddinTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder under temp and the
    /// Guid keeps runs from colliding.
    /// </summary>
    readonly string files = Path.Combine(Path.GetTempPath(), "etc-tests-" + Guid.NewGuid().ToString("N"));
    readonly string store;
    readonly StringWriter trace = new StringWriter();
    readonly TextWriterTraceListener listener;
    readonly Host host = new Host();

    public AddinTests()
    {
        store = Directory.CreateDirectory(Path.Combine(files, "store")).FullName;
        // The environment variable, the registry keys and Trace.Listeners are shared by the whole
        // process and user, so the assembly attribute keeps tests serial. J11 points this variable
        // elsewhere before loading.
        Environment.SetEnvironmentVariable("TALLANOR_STORE", store);
        // J8 sets a size floor. It is removed here so later tests get the default. Passing false
        // makes a missing value no error.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Tallanor"))
            key.DeleteValue("OutlookSize", false);
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Tallanor\\OutlookPlugin"))
            key.SetValue("autoconvert", "1");
        Trace.Listeners.Add(listener = new TextWriterTraceListener(trace));
    }

    public void Dispose()
    {
        // The listener must leave the global list, or later tests keep writing into this
        // instance's writer.
        Trace.Listeners.Remove(listener);
        Directory.Delete(files, true);
    }

    string File(string name, int size)
    {
        string path = Path.Combine(files, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        System.IO.File.WriteAllBytes(path, new byte[size]);
        return path;
    }

    MailItem Start(string subject)
    {
        Assert.True(host.Load(host.Outlook));
        return host.NewMail(subject);
    }

    // Answers the next dialog from inside its modal loop, as a person would.
    static System.Windows.Forms.Timer Answer(Action<Form> answer)
    {
        // A WinForms timer ticks on the UI thread, which lets it run inside the dialog's modal
        // loop while the test's call is still blocked.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };
        timer.Tick += (sender, e) =>
        {
            // The last visible form is taken to be the dialog. Until one shows, each tick does
            // nothing and the timer keeps running.
            Form dialog = System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
            if (dialog == null)
                return;
            // It stops before answering so a dialog opened by the answer is not answered again by
            // the same handler.
            timer.Stop();
            answer(dialog);
        };
        timer.Start();
        // Callers dispose it with using, which ends it even when no dialog appeared. J3 and J8
        // rely on that to show no prompt came.
        return timer;
    }

    static T Find<T>(Control parent, Func<T, bool> match) where T : Control
    {
        foreach (Control control in parent.Controls)
        {
            // The search is depth first and returns the first match in control order, or null when
            // nothing matches.
            T found = control as T != null && match((T)control) ? (T)control : Find(control, match);
            if (found != null)
                return found;
        }
        return null;
    }

    static void Press(Form dialog, string text)
    {
        Button button = Find<Button>(dialog, b => b.Text == text);
        if (button != null)
            button.PerformClick();
        else
            dialog.Close();
    }

    // Adds a file as Outlook does, answering the add-in's prompt with Yes.
    static void AttachThroughCloud(MailItem mail, string path)
    {
        using (Answer(dialog => Press(dialog, "Yes")))
            mail.Attachments.Add(path);
    }

    static bool Wait(Func<bool> condition)
    {
        // It polls up to 100 times, 200 ms apart, which is about 20 s. The final call decides, so
        // a condition that turns true after the last sleep still counts.
        for (int i = 0; i < 100 && !condition(); i++)
            Thread.Sleep(200);
        return condition();
    }

    [Fact]
    public void J1_registration_and_load_hook_sending()
    {
        MailItem mail = Start("plain");
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(COMAddin.AddinsKey + "EmailToCloudStorage.Addin"))
        {
            Assert.Equal("EmailToCloudStorage", key.GetValue("FriendlyName"));
            Assert.Equal("This Addin allow you to send file through cloud storage.", key.GetValue("Description"));
            // 3 means the add-in loads at startup and is currently loaded.
            Assert.Equal(3, key.GetValue("LoadBehavior"));
        }

        mail.Send();

        Assert.Contains(mail, host.Folder(OlDefaultFolders.olFolderSentMail));
        Assert.Empty(host.Folder(OlDefaultFolders.olFolderOutbox));
        // The mail has no cloud attachment, so the add-in lets it send straight away.
        Assert.Contains("[ETC]Application_ItemSendEvent, not cloud send:plain", trace.ToString());
    }

    [Fact]
    public void J2_every_ribbon_control_answers_through_its_callbacks()
    {
        Start("ribbon");
        foreach (XAttribute callback in host.Ribbon.Root.DescendantsAndSelf().Attributes().Where(a => a.Name.LocalName.StartsWith("get") || a.Name.LocalName.StartsWith("on")))
            Assert.NotNull(typeof(EmailToCloudStorageAddin).GetMethod(callback.Value));
        string[] switchIds = { "menuHome", "menuSendReceive", "autoConvert", "btnHomeDisable", "btnHomeAbout", "btnSendReceiveDisable", "btnSendReceiveAbout", "groupSendReceive", "groupComposeItem", "btnAddFile", "btnAddFolder", "btnRequestFile" };
        foreach (string id in switchIds)
            Assert.NotNull(host.Element(id));

        Assert.Equal("Tallanor", host.Callback("groupSendReceive", "getLabel"));
        Assert.Equal("Tallanor", host.Callback("groupComposeItem", "getLabel"));
        Assert.Equal("Disable", host.Callback("btnHomeDisable", "getLabel"));
        Assert.Equal("Disable", host.Callback("autoConvert", "getLabel"));
        Assert.Equal(true, host.Callback("autoConvert", "getPressed"));
        Assert.Equal("Tallanor Outlook Plugin Enabled", host.Callback("autoConvert", "getDescription"));
        Assert.Equal(true, host.Callback("btnAddFile", "getVisible"));
    }

    [Fact]
    public void J3_auto_convert_off_hides_buttons_and_leaves_attachments_and_outbox_alone()
    {
        MailItem held = Start("held");
        AttachThroughCloud(held, File("held.png", 10));
        // This is sent while auto convert is on and an upload is pending, so it waits in the
        // outbox.
        held.Send();
        List<string> invalidated = new List<string>();
        host.Invalidated += invalidated.Add;

        host.Click("autoConvert");

        using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Tallanor\\OutlookPlugin"))
            Assert.Equal("0", key.GetValue("autoconvert"));
        // The order matters: the toggle first, then the three compose buttons.
        Assert.Equal(new[] { "autoConvert", "btnAddFile", "btnAddFolder", "btnRequestFile" }, invalidated);
        Assert.Equal("Enable", host.Callback("autoConvert", "getLabel"));
        foreach (string id in new[] { "btnAddFile", "btnAddFolder", "btnRequestFile" })
            Assert.Equal(false, host.Callback(id, "getVisible"));
        MailItem mail = host.NewMail("plain attachment");
        bool prompted = false;
        using (Answer(dialog => { prompted = true; Press(dialog, "No"); }))
            mail.Attachments.Add(File("plain.png", 10));
        Assert.False(prompted);
        Assert.Single(mail.Attachments);
        Assert.Equal("", mail.HTMLBody);
        // This gives the outbox time to act, to show that switching off leaves the held mail where
        // it is. Switching back on releases it.
        Thread.Sleep(6000);
        Assert.Contains(held, host.Folder(OlDefaultFolders.olFolderOutbox));

        host.Click("autoConvert");
        Assert.True(Wait(() => host.Folder(OlDefaultFolders.olFolderSentMail).Contains(held)));
    }

    [Fact]
    public void J4_attach_files_uploads_each_and_inserts_a_card_per_file()
    {
        MailItem mail = Start("files");
        string picture = File("pic.png", 10), document = File("report.pdf", 10);

        using (Answer(dialog =>
        {
            // The editable combo box takes several files as quoted paths separated by spaces.
            Find<ComboBox>(dialog, c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = "\"" + picture + "\" \"" + document + "\"";
            Press(dialog, "Open");
        }))
            host.Click("btnAddFile");

        Assert.Contains("{uploading:pic.png}", mail.HTMLBody);
        Assert.Contains("[uploading:report.pdf]", mail.HTMLBody);
        Assert.Contains("<a href='file://" + picture + "-gladabc789'>pic.png</a>", mail.HTMLBody);
        Assert.Contains("<a href='file://" + document + "-gladabc789'>report.pdf</a>", mail.HTMLBody);
        // Each uploaded file leaves one file in the store.
        Assert.Equal(2, Directory.GetFiles(store).Length);
    }

    [Fact]
    public void J5_attach_folder_uploads_it_and_inserts_a_folder_card()
    {
        MailItem mail = Start("folder");
        string folder = Path.GetDirectoryName(File("album/pic.png", 10));

        using (Answer(dialog =>
        {
            TreeView tree = Find<TreeView>(dialog, t => true);
            // Mono's folder dialog keeps the path chosen in its tree on the dialog itself.
            ((FolderBrowserDialog)tree.GetType().GetField("parentDialog", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tree)).SelectedPath = folder;
            Press(dialog, "OK");
        }))
            host.Click("btnAddFolder");

        Assert.Contains("folder1.png", mail.HTMLBody);
        Assert.Contains("<a href='file://" + folder + "-gladabc789'>album</a>", mail.HTMLBody);
        // A folder upload lands as a subdirectory of the store that holds the folder's file.
        Assert.Single(Directory.GetFiles(Directory.GetDirectories(store).Single()), f => Path.GetFileName(f) == "pic.png");
    }

    [Fact]
    public void J6_request_files_hands_password_and_expiration_to_the_client()
    {
        MailItem mail = Start("request");
        // Cancelling leaves the body untouched.
        using (Answer(dialog => Press(dialog, "Cancel")))
            host.Click("btnRequestFile");
        Assert.Equal("", mail.HTMLBody);

        using (Answer(dialog =>
        {
            Find<TextBox>(dialog, t => true).Text = "s3cret";
            Find<DateTimePicker>(dialog, d => true).Value = new DateTime(2030, 5, 17);
            Press(dialog, "OK");
        }))
            host.Click("btnRequestFile");

        string request = Directory.GetFiles(store).Single();
        // The request file holds the password, a newline, then the date as yyyy-MM-dd.
        Assert.Equal("s3cret\n2030-05-17", System.IO.File.ReadAllText(request));
        // The link id is the request file's name without its first 8 characters.
        Assert.Contains("<a target='_blank' href='http://cloud.example/upload.dn?id=" + Path.GetFileName(request).Substring(8) + "'>Click to upload files</a>", mail.HTMLBody);
    }

    [Fact]
    public void J7_about_box_shows_product_and_version()
    {
        Start("about");
        string shown = null;
        using (Answer(dialog =>
        {
            shown = Find<Label>(dialog, l => true).Text;
            Press(dialog, "OK");
        }))
            host.Click("btnHomeAbout");
        Assert.Equal("EmailToCloudStorage 1.0.0.0", shown);
    }

    [Fact]
    public void J8_an_attachment_over_the_size_floor_becomes_a_link_card()
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Tallanor"))
            key.SetValue("OutlookSize", 1);
        MailItem mail = Start("convert");
        bool prompted = false;
        using (Answer(dialog => { prompted = true; Press(dialog, "No"); }))
            mail.Attachments.Add(File("small.txt", 1000));
        Assert.False(prompted);

        AttachThroughCloud(mail, File("large.txt", 1024));

        Assert.Equal(new[] { "small.txt" }, mail.Attachments.Select(a => a.FileName));
        Assert.Contains("[uploading:large.txt]", mail.HTMLBody);
        Assert.Contains("large.txt-gladabc789", mail.HTMLBody);
        Assert.DoesNotContain("small.txt", mail.HTMLBody);
    }

    [Fact]
    public void J9_a_mail_with_pending_uploads_is_held_in_the_outbox()
    {
        MailItem mail = Start("pending");
        AttachThroughCloud(mail, File("pic.png", 10));

        mail.Send();

        Assert.Contains(mail, host.Folder(OlDefaultFolders.olFolderOutbox));
        // A delivery time over 300 days ahead is what holds the mail in the outbox.
        Assert.True(mail.DeferredDeliveryTime > DateTime.Now.AddDays(300));
    }

    [Fact]
    public void J10_the_outbox_sends_a_mail_once_its_links_are_ready()
    {
        MailItem ready = Start("ready");
        AttachThroughCloud(ready, File("pic.png", 10));
        AttachThroughCloud(ready, File("report.pdf", 10));
        MailItem failed = host.NewMail("failed");
        AttachThroughCloud(failed, File("gone.txt", 10));
        // Deleting the source after attaching makes its upload fail, so this mail must stay in the
        // outbox.
        System.IO.File.Delete(Path.Combine(files, "gone.txt"));
        MailItem scheduled = host.NewMail("scheduled");
        DateTime later = DateTime.Now.AddDays(1);
        // A delivery time set by the user must survive and must not be force sent.
        scheduled.DeferredDeliveryTime = later;
        scheduled.Send();
        ready.Send();
        failed.Send();

        Assert.True(Wait(() => host.Folder(OlDefaultFolders.olFolderSentMail).Contains(ready)));

        string[] links = ready.HTMLBody.Split('\'').Where(s => s.StartsWith("http://cloud.example/")).ToArray();
        // There are 4 links: a thumbnail for the picture, a viewer for the PDF, and one download
        // for each file.
        Assert.Equal(4, links.Length);
        Assert.Contains(links, l => l.StartsWith("http://cloud.example/thumb.dn?id=") && l.EndsWith("&w=192&h=192"));
        Assert.Contains(links, l => l.StartsWith("http://cloud.example/view.dn?id=") && l.EndsWith("&f=report.pdf"));
        Assert.Equal(2, links.Count(l => l.StartsWith("http://cloud.example/download.dn?id=")));
        Assert.DoesNotContain("uploading:", ready.HTMLBody);
        Assert.Contains(failed, host.Folder(OlDefaultFolders.olFolderOutbox));
        Assert.Contains(scheduled, host.Folder(OlDefaultFolders.olFolderOutbox));
        Assert.Equal(later, scheduled.DeferredDeliveryTime);
        Assert.DoesNotContain("force send:scheduled", trace.ToString());
    }

    [Fact]
    public void J11_without_the_client_the_buttons_say_so_and_do_nothing()
    {
        // A store path that doesn't exist makes the add-in treat the client as stopped.
        Environment.SetEnvironmentVariable("TALLANOR_STORE", Path.Combine(files, "missing"));
        MailItem mail = Start("no client");
        Assert.Equal("Client Stopped", host.Callback("groupComposeItem", "getLabel"));
        Assert.Equal("Enable", host.Callback("btnSendReceiveDisable", "getLabel"));

        string shown = null;
        using (Answer(dialog =>
        {
            shown = dialog.GetType().Name;
            Press(dialog, "OK");
        }))
            host.Click("btnAddFile");

        Assert.Equal("MessageBoxForm", shown);
        Assert.Equal("", mail.HTMLBody);
    }

    [Fact]
    public void J12_an_exception_in_the_start_reaches_the_error_handler()
    {
        // A null application makes the startup throw, so the error reaches the handler's trace.
        Assert.True(host.Load(null));
        Assert.Contains("[ETC]Error:An error occurend in OnStartupComplete- Error -", trace.ToString());
    }
}
