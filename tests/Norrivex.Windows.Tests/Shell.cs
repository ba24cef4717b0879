using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Norrivex.Windows.Tests;

/// <summary>
/// Starts MainForm as Program does, shows it, and finds its parts through the control tree.
/// </summary>
internal sealed class Shell : IDisposable
{
    public Shell(string? dataHome = null, bool shown = true)
    {
        // Mono keeps local application data under XDG_DATA_HOME.
        DataHome = dataHome ?? NewFolder();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        ApplicationConfiguration.Initialize();
        Form = new MainForm();
        if (shown)
        {
            Show();
        }
    }

    public string DataHome { get; }

    public MainForm Form { get; }

    public TableLayoutPanel Table => (TableLayoutPanel)Form.Controls[0];

    public Button Reload => Buttons[0];

    public Button Home => Buttons[1];

    public WebView2 WebView => (WebView2)Table.GetControlFromPosition(0, 1);

    public CoreWebView2 Core => WebView.CoreWebView2;

    public string Status => Table.GetControlFromPosition(0, 2).Text;

    private Button[] Buttons => Table.GetControlFromPosition(0, 0).Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().ToArray();

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public void Show()
    {
        Form.Show();
        Application.DoEvents();
    }

    /// <summary>Raises a control's event as WinForms does, through its protected On method.</summary>
    public static void Raise<TArgs>(Control control, string onEvent, TArgs args) =>
        typeof(Control).GetMethod(onEvent, BindingFlags.Instance | BindingFlags.NonPublic, null, [typeof(TArgs)], null)!
            .Invoke(control, [args]);

    /// <summary>A key reaching the form, which previews every key; returns whether it was handled.</summary>
    public static bool Press(Form form, Keys keys)
    {
        var args = new KeyEventArgs(keys);
        Raise(form, "OnKeyDown", args);
        return args.Handled;
    }

    /// <summary>
    /// Answers each message box that opens, from a WinForms timer: true presses Yes, false presses
    /// the focused default button as Enter does. The captions answered are added to the list.
    /// </summary>
    public static System.Windows.Forms.Timer AnswerBoxes(List<string> captions, params bool[] answers)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 20 };
        timer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal);
            if (box is not null)
            {
                var yes = captions.Count < answers.Length && answers[captions.Count];
                captions.Add(box.Text);
                ((Button)(yes ? box.Controls.OfType<Button>().Single(b => b.Text == "Yes") : box.ActiveControl)).PerformClick();
            }
        };
        timer.Start();
        return timer;
    }

    public void Dispose() => Form.Dispose();
}
