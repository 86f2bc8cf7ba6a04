/*
 * Supplies the shared machinery the configurator tests run on. Env holds fixed paths, settings
 * files, free ports and polling waits, and Child starts a helper process and blocks until its
 * output shows it is ready. UiThread owns one background STA thread running a message loop, on
 * which Window drives a MainForm through reflection. Reads are marshalled with Invoke, while
 * clicks and edits are posted so that a modal box they open does not block the test thread;
 * Message, ChooseFile and Dialog then poll Application.OpenForms to find and answer those boxes.
 * Parallel runs are disabled because all tests share one settings path, one service and one UI
 * thread.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElriTec.Gateway.Configurator.Tests;

/// <summary>Paths, settings files and waiting, shared by the configurator tests.</summary>
internal static class Env
{
    public const string ConfigPath = "/etc/elritec/gateway/appsettings.json";
    public const string PfxPassword = "test-pfx-password";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so WriteSettings writes a
    /// "gateway" key and ReadSettings maps it back to Gateway.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string Root { get; } = FindRoot();

    /// <summary>
    /// ELRITEC_TEST_ENV overrides the folder the certificates, keys and sshd_config are read from.
    /// </summary>
    public static string TestEnvironment => Environment.GetEnvironmentVariable("ELRITEC_TEST_ENV") ?? "/tmp/elritec-test-env";

    public static string ClientPfx => Path.Combine(TestEnvironment, "gateway-client.pfx");

    /// <summary>The built agent (Release, else Debug), as the sc.exe stand-in runs it.</summary>
    public static string AgentDll => new[] { "Release", "Debug" }
        .Select(configuration => Path.Combine(Root, "src", "ElriTec.Gateway.Agent", "bin", configuration, "net10.0", "ElriTec.Gateway.Agent.dll"))
        .First(File.Exists);

    /// <summary>
    /// Creates a new folder under the system temp path with a random 12-hex-character name; nothing
    /// here deletes it.
    /// </summary>
    public static string Temp()
    {
        var path = Path.Combine(Path.GetTempPath(), "elritec-configurator-tests", Guid.NewGuid().ToString("N").Substring(0, 12));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Binding port 0 lets the OS pick an unused loopback port, which is read back and released;
    /// the caller binds it later, so it is only known free at the moment of return.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Polls every 100 ms. The deadline is only checked after a false result, so a condition that
    /// is true at once passes even with seconds set to 0; a timeout fails through Assert.True with
    /// the because text or a default message.
    /// </summary>
    public static void Until(Func<bool> condition, int seconds = 60, Func<string>? because = null)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, because?.Invoke() ?? $"condition not met within {seconds} s");
            Thread.Sleep(100);
        }
    }

    /// <summary>A complete Service Bus gateway for hospital H1 as an onboarding profile would give it.</summary>
    public static GatewayOptions Profile(string cloudUrl, string serviceBusConnectionString = "", int mllpPort = 10141, string deliveryMode = "AzureServiceBus", string blobContainerUrl = "") => new()
    {
        TenantId = "t1", HospitalId = "H1", GatewayId = "gw1", ApiKey = "axg_profile_key", DeliveryMode = deliveryMode, BlobArchiveContainerUrl = blobContainerUrl,
        CloudEndpoint = new Uri(cloudUrl + "/gateway/events"), CloudHeartbeatEndpoint = new Uri(cloudUrl + "/gateway/heartbeat"),
        CloudActivityEndpoint = new Uri(cloudUrl + "/gateway/activity"), CloudDeliveryAuthorizationEndpoint = new Uri(cloudUrl + "/gateway/delivery-authorization"),
        ClientCertificatePath = ClientPfx, ClientCertificatePassword = PfxPassword,
        ServiceBusConnectionString = serviceBusConnectionString, ServiceBusQueueOrTopicName = "adt-events", OutboxPath = Temp(),
        Listeners = [new GatewayListenerOptions { Name = "adt-feed", HospitalId = "H1", BindIp = "127.0.0.1", Port = mllpPort, AllowedMessageTypes = ["ADT"], ExpectedSendingApplication = "EPIC", ExpectedSendingFacility = "ACME" }],
    };

    public static void WriteSettings(string path, GatewayOptions gateway)
    {
        // The directory is created first so the write works on a fresh machine; the anonymous
        // wrapper gives the file the shape { "gateway": { ... } }.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(new { gateway }, Json));
    }

    /// <summary>
    /// Reads the file at ConfigPath back through the same wrapper shape; a missing file throws.
    /// </summary>
    public static GatewayOptions ReadSettings() => JsonSerializer.Deserialize<JsonElementFile>(File.ReadAllText(ConfigPath), Json)!.Gateway;

    private sealed class JsonElementFile
    {
        public GatewayOptions Gateway { get; set; } = new();
    }

    private static string FindRoot()
    {
        // Walks up from the test assembly's folder to the first folder holding
        // ElriTec.Gateway.sln, and throws if the file system root is passed without finding one.
        var directory = new DirectoryInfo(Path.GetDirectoryName(typeof(Env).Assembly.Location)!);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "ElriTec.Gateway.sln")))
        {
            directory = directory.Parent;
        }

        return directory?.FullName ?? throw new InvalidOperationException("Repository root not found.");
    }
}

/// <summary>A stand-in or agent process, killed on dispose.</summary>
internal sealed class Child : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public Child(string fileName, string arguments, string readyText, string? workingDirectory = null)
    {
        // Both streams are redirected and read asynchronously into one buffer, so the process
        // never blocks on a full pipe and the ready text may come on either stream.
        _process = new Process { StartInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = workingDirectory ?? Env.Root } };
        // These handlers run on pool threads, so every append to the buffer and every read of it
        // takes the same lock.
        _process.OutputDataReceived += (_, line) => { lock (_output) _output.AppendLine(line.Data); };
        _process.ErrorDataReceived += (_, line) => { lock (_output) _output.AppendLine(line.Data); };
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Stops early if the process exits; the assert then fails with the captured output, so a
        // crash shows its log rather than a bare timeout.
        Env.Until(() => Output.Contains(readyText) || _process.HasExited, because: () => Output);
        Assert.True(Output.Contains(readyText), Output);
    }

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    public int Port => int.Parse(Regex.Match(Output, @"127\.0\.0\.1:(\d+)").Groups[1].Value);

    public static Child Node(string script, string readyText, params string[] arguments)
        => new("node", string.Join(" ", new[] { Path.Combine(Env.Root, "stubs", script) }.Concat(arguments)), readyText);

    public void Dispose()
    {
        // A process that has already exited is left as it is; otherwise it is killed and awaited
        // for up to ten seconds.
        if (!_process.HasExited)
        {
            _process.Kill();
            _process.WaitForExit(10_000);
        }
    }
}

/// <summary>One thread with a message loop for the whole run; every window lives on it.</summary>
internal static class UiThread
{
    /// <summary>
    /// Built on first use. The new thread creates a control and forces its handle so Invoke has a
    /// window to marshal to, signals the waiting caller, then runs the message loop for the rest of
    /// the process. STA is required by WinForms, and a background thread does not keep the test run
    /// alive.
    /// </summary>
    private static readonly Lazy<Control> Marshal = new(() =>
    {
        Control? marshal = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            marshal = new Control();
            marshal.CreateControl();
            _ = marshal.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return marshal!;
    });

    /// <summary>
    /// Blocks the caller until the delegate has run on the UI thread and returns its result.
    /// </summary>
    public static T Invoke<T>(Func<T> func) => (T)Marshal.Value.Invoke(func);

    public static void Invoke(Action action) => Marshal.Value.Invoke(action);

    /// <summary>
    /// BeginInvoke only queues the delegate, so Post returns before it runs.
    /// </summary>
    public static void Post(Action action) => Marshal.Value.BeginInvoke(action);

    /// <summary>
    /// Runs an edit that may open a modal message box; returns when it is done or when the box is
    /// open (the modal loop also runs the empty call).
    /// </summary>
    public static void Act(Action action)
    {
        Post(action);
        Invoke(() => { });
    }
}

/// <summary>Drives a real MainForm: its fields by name, its buttons' click handlers, its message boxes and dialogs.</summary>
internal sealed class Window : IDisposable
{
    /// <summary>
    /// Private and static members are included because the form's controls and handlers are private
    /// fields and methods.
    /// </summary>
    private const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

    private Window(MainForm form) => Form = form;

    public MainForm Form { get; }

    public string Status => Text("_status");

    public static Window Open() => new(UiThread.Invoke(() =>
    {
        var form = new MainForm();
        form.Show();
        return form;
    }));

    public static T Field<T>(object owner, string name)
    {
        // Walks the type and then each base type, because GetField does not find private fields
        // declared on a base class; MissingFieldException follows when no level has the name.
        for (var type = owner.GetType(); type is not null; type = type.BaseType)
        {
            if (type.GetField(name, Members) is { } field)
            {
                return (T)field.GetValue(owner)!;
            }
        }

        throw new MissingFieldException(owner.GetType().Name, name);
    }

    public T Get<T>(string name) => UiThread.Invoke(() => Field<T>(Form, name));

    public string Text(string control) => UiThread.Invoke(() => Field<Control>(Form, control).Text);

    /// <summary>
    /// Type, Choose and Check go through Act because setting a value can fire handlers that open a
    /// message box.
    /// </summary>
    public void Type(string control, string text) => UiThread.Act(() => Field<Control>(Form, control).Text = text);

    public void Choose(string comboBox, object item) => UiThread.Act(() => Field<ComboBox>(Form, comboBox).SelectedItem = item);

    public void Check(string checkBox, bool value) => UiThread.Act(() => Field<CheckBox>(Form, checkBox).Checked = value);

    public void SelectRow(string grid, int row) => UiThread.Act(() =>
    {
        var view = Field<DataGridView>(Form, grid);
        // Setting CurrentCell to the row's first cell makes that row current, as a user's click
        // would.
        view.CurrentCell = view.Rows[row].Cells[0];
    });

    public int Rows(string grid) => UiThread.Invoke(() => Field<DataGridView>(Form, grid).Rows.Count);

    /// <summary>Clicks an enabled button; the click runs on the UI thread without waiting, so it may open dialogs.</summary>
    public void Click(string button)
    {
        // The enabled state is read first, so clicking a disabled button fails the test instead of
        // quietly running its handler.
        Assert.True(UiThread.Invoke(() => Field<Button>(Form, button).Enabled), $"{button} is disabled");
        // OnClick is the protected method that raises Click, so invoking it runs the form's click
        // handlers directly.
        UiThread.Post(() => typeof(Button).GetMethod("OnClick", Members)!.Invoke(Field<Button>(Form, button), [EventArgs.Empty]));
    }

    /// <summary>Runs a form method as its button would, whether or not the button is enabled.</summary>
    public void Call(string method) => UiThread.Post(() => typeof(MainForm).GetMethod(method, Members)!.Invoke(Form, []));

    /// <summary>Waits for the next message box, closes it and returns its text.</summary>
    public static string Message(int seconds = 90)
    {
        Form? box = null;
        // The box is found by the type name MessageBoxForm and its text is read from its private
        // msgbox_text field; setting DialogResult closes it, letting the posted action that opened
        // it go on.
        Env.Until(() => (box = UiThread.Invoke(() => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name == "MessageBoxForm"))) is not null, seconds, () => "no message box appeared");
        return UiThread.Invoke(() =>
        {
            var text = Field<string>(box!, "msgbox_text");
            box!.DialogResult = DialogResult.OK;
            return text;
        });
    }

    /// <summary>Answers the open file dialog (Mono's own) with the given file.</summary>
    public static void ChooseFile(string path)
    {
        Form? form = null;
        // The dialog form keeps its FileDialog in a field named owner. The path is typed into that
        // dialog's file name box and its open button is clicked in a posted call, so the test
        // thread does not wait while the dialog closes.
        Env.Until(() => (form = UiThread.Invoke(() => Application.OpenForms.Cast<Form>().FirstOrDefault(candidate => candidate.GetType().Name == "DialogForm"))) is not null, because: () => "no file dialog appeared");
        UiThread.Post(() =>
        {
            var dialog = Field<FileDialog>(form!, "owner");
            Field<ComboBox>(dialog, "fileNameComboBox").Text = path;
            Field<Button>(dialog, "openSaveButton").PerformClick();
        });
    }

    public static TDialog Dialog<TDialog>() where TDialog : Form
    {
        TDialog? dialog = null;
        // Polls the open forms for the first form of the requested type, for up to the default 60
        // seconds.
        Env.Until(() => (dialog = UiThread.Invoke(() => Application.OpenForms.OfType<TDialog>().FirstOrDefault())) is not null, because: () => $"no {typeof(TDialog).Name} appeared");
        return dialog!;
    }

    /// <summary>Fills a dialog's inputs by field name, then runs its Save.</summary>
    public static void Submit(Form dialog, params (string Field, string Text)[] inputs) => UiThread.Post(() =>
    {
        foreach (var (name, text) in inputs)
        {
            Field<Control>(dialog, name).Text = text;
        }

        // Looks for Save on the dialog's type and then on each base type, so a Save declared on a
        // shared base dialog is found too; only the first match runs.
        for (var type = dialog.GetType(); type is not null; type = type.BaseType)
        {
            if (type.GetMethod("Save", Members) is { } save)
            {
                save.Invoke(dialog, []);
                return;
            }
        }
    });

    public void Dispose() => UiThread.Invoke(() =>
    {
        // Disposes every open form, including dialogs and boxes still showing; ToArray copies the
        // list first because disposing removes forms from OpenForms.
        foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
        {
            form.Dispose();
        }
    });
}
