using System;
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
    readonly string files = Path.Combine(Path.GetTempPath(), "etc-tests-" + Guid.NewGuid().ToString("N"));
    readonly string store;
    readonly StringWriter trace = new StringWriter();
    readonly TextWriterTraceListener listener;
    readonly Host host = new Host();

    public AddinTests()
    {
        store = Directory.CreateDirectory(Path.Combine(files, "store")).FullName;
        Environment.SetEnvironmentVariable("TALLANOR_STORE", store);
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Tallanor"))
            key.DeleteValue("OutlookSize", false);
        SetAutoConvert("1");
        Trace.Listeners.Add(listener = new TextWriterTraceListener(trace));
    }

    public void Dispose()
    {
        Trace.Listeners.Remove(listener);
        Directory.Delete(files, true);
    }

    static void SetAutoConvert(string value)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Tallanor\\OutlookPlugin"))
            key.SetValue("autoconvert", value);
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
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };
        timer.Tick += (sender, e) =>
        {
            Form dialog = System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
            if (dialog == null)
                return;
            timer.Stop();
            answer(dialog);
        };
        timer.Start();
        return timer;
    }

    static T Find<T>(Control parent, Func<T, bool> match) where T : Control
    {
        foreach (Control control in parent.Controls)
        {
            T found = control as T != null && match((T)control) ? (T)control : Find(control, match);
            if (found != null)
                return found;
        }
        return null;
    }

    static void Press(Form dialog, string text)
    {
        Find<Button>(dialog, b => b.Text == text).PerformClick();
    }

    // Adds a file as Outlook does, answering the add-in's prompt with Yes.
    static void AttachThroughCloud(MailItem mail, string path)
    {
        using (Answer(dialog => Press(dialog, "Yes")))
            mail.Attachments.Add(path);
    }

    static bool Wait(Func<bool> condition)
    {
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
            Assert.Equal(3, key.GetValue("LoadBehavior"));
        }

        mail.Send();

        Assert.Contains(mail, host.Folder(OlDefaultFolders.olFolderSentMail));
        Assert.Empty(host.Folder(OlDefaultFolders.olFolderOutbox));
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
}
