/*
 * Checks how the configurator window loads, migrates, locks and edits gateway settings. Every test
 * starts and ends with neither the settings file at Env.ConfigPath nor the legacy file beside the
 * test binaries. Tests write a settings file only when they need one, open the form through Window
 * and read its private controls by field name. Env.Until waits for changes that land on the UI
 * thread after the driving call has returned.
 */
namespace ElriTec.Gateway.Configurator.Tests;

public sealed class EditingTests : IDisposable
{
    /// <summary>
    /// The legacy file sits in this process's base directory, which is where the form runs from
    /// during these tests.
    /// </summary>
    private static readonly string LegacyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.Production.json");

    public EditingTests()
    {
        File.Delete(Env.ConfigPath);
        File.Delete(LegacyPath);
    }

    public void Dispose()
    {
        File.Delete(Env.ConfigPath);
        File.Delete(LegacyPath);
    }

    [Fact]
    public void OpenShowsTheSevenTabsAndLoadsTheSavedSettings()
    {
        Env.WriteSettings(Env.ConfigPath, Env.Profile("http://127.0.0.1:9", "Endpoint=sb://127.0.0.1:5672;SharedAccessKeyName=send;SharedAccessKey=c2VjcmV0;UseDevelopmentEmulator=true"));
        using var window = Window.Open();

        // Walks the whole control tree on the UI thread, since the tab control need not be a
        // direct child of the form.
        var tabs = UiThread.Invoke(() => AllControls(window.Form).OfType<TabControl>().First().TabPages.Cast<TabPage>().Select(page => page.Text).ToArray());
        Assert.Equal(["Gateway Configuration", "Facilities", "Delivery", "MLLP Listener", "SFTP Folders", "EDI X12", "Vendor API"], tabs);
        Assert.Equal(("t1", "H1", "gw1", "adt-events"), (window.Text("_tenantId"), window.Text("_hospitalId"), window.Text("_gatewayId"), window.Text("_serviceBusQueueOrTopic")));
        Assert.Equal(("adt-feed", "ADT"), (window.Text("_listenerName"), window.Text("_allowedMessageTypes")));
        // Only the prefix is pinned; the fingerprint after it is derived from the key.
        Assert.StartsWith("Configured: 127.0.0.1 (send, fingerprint ", window.Text("_serviceBusCredentialStatus"));
        Assert.Equal("Configured: PFX gateway-client.pfx", window.Text("_clientCertificateStatus"));
    }

    /// <summary>
    /// Yields each control before its descendants, depth first, through every nested Controls
    /// collection.
    /// </summary>
    private static IEnumerable<Control> AllControls(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(AllControls(child)));

    [Fact]
    public void OpenMigratesTheLegacySettingsFileWhenOnlyItExists()
    {
        Env.WriteSettings(LegacyPath, Env.Profile("http://127.0.0.1:9"));
        using var window = Window.Open();

        // The migrated file must be an exact text copy of the legacy file.
        Assert.Equal(File.ReadAllText(LegacyPath), File.ReadAllText(Env.ConfigPath));
        Assert.Equal("gw1", window.Text("_gatewayId"));
        Assert.Equal("Migrated existing configuration to " + Env.ConfigPath, window.Status);
    }

    [Fact]
    public void InputsStayReadOnlyAndChangesRefuseUntilEnableEdit()
    {
        using var window = Window.Open();
        Assert.True(window.Get<TextBox>("_tenantId").ReadOnly);
        Assert.False(window.Get<Button>("_saveButton").Enabled);

        // Call runs SaveConfiguration although its button is disabled, so the lock check inside
        // the method itself is tested, and no file may appear.
        window.Call("SaveConfiguration");
        Assert.Equal("Configuration is locked. Click Enable Edit before changing or saving gateway settings.", Window.Message());
        Assert.False(File.Exists(Env.ConfigPath));

        window.Click("_enableEditButton");
        Env.Until(() => !window.Get<TextBox>("_tenantId").ReadOnly);
        Assert.True(window.Get<Button>("_saveButton").Enabled);
        window.Click("_disableEditButton");
        Env.Until(() => window.Get<TextBox>("_tenantId").ReadOnly);
    }

    [Fact]
    public void MultiFacilityListIsEditedAndTheHospitalSelectorsFollowIt()
    {
        using var window = Window.Open();
        window.Click("_enableEditButton");
        window.Type("_hospitalId", "H1");
        window.Choose("_deploymentModel", "Multi Facility");
        window.Type("_facilityId", "H2");
        window.Type("_facilityName", "North Campus");
        window.Click("_addFacilityButton");
        // The hospital H1 typed above is the first row, so adding H2 makes two.
        Env.Until(() => window.Rows("_facilityGrid") == 2);
        var picker = window.Get<ComboBox>("_listenerHospital");
        Assert.Contains("H2 - North Campus", UiThread.Invoke(() => picker.Items.Cast<object>().Select(picker.GetItemText).ToArray()));

        window.Choose("_deploymentModel", "Single Facility");
        // Switching back is refused while a second facility exists, and the selector must stay on
        // Multi Facility.
        Assert.Equal("Remove additional facilities before changing this gateway to Single Facility mode.", Window.Message());
        Assert.Equal("Multi Facility", UiThread.Invoke(() => window.Get<ComboBox>("_deploymentModel").SelectedItem));

        window.SelectRow("_facilityGrid", 1);
        window.Type("_facilityName", "North Tower");
        window.Click("_updateFacilityButton");
        Env.Until(() => window.Status == "Facility 'H2' updated. Save the configuration to persist it.");
        window.SelectRow("_facilityGrid", 1);
        window.Click("_removeFacilityButton");
        Env.Until(() => window.Rows("_facilityGrid") == 1);
        // After H2 is removed, the API hospital list must offer only H1.
        Assert.Equal(["H1"], UiThread.Invoke(() => window.Get<ComboBox>("_apiHospitalId").Items.Cast<MainForm.HospitalChoice>().Select(choice => choice.HospitalId).ToArray()));
    }
}
