/*
 * Runs the configurator window end to end against the settings file at the shared config path.
 * Each test writes a starting profile, opens the window, unlocks editing, drives the controls by
 * name, and then checks the status text, the message shown and what is on disk. The constructor
 * and Dispose both delete that file, so no test starts or ends with a leftover one. The first test
 * also launches the agent on the saved file.
 */
namespace ElriTec.Gateway.Configurator.Tests;

public sealed class SaveAndImportTests : IDisposable
{
    public SaveAndImportTests() => File.Delete(Env.ConfigPath);

    public void Dispose() => File.Delete(Env.ConfigPath);

    [Fact]
    public void SaveDraftWritesTheAgentsSettingsFileAndTheAgentStartsFromIt()
    {
        // The MLLP port goes into the starting profile and the API port is typed into the form, so
        // the agent's output can later be matched against both.
        int mllpPort = Env.FreePort(), apiPort = Env.FreePort();
        // The cloud base is loopback port 9, and the test only checks the endpoint path that
        // saving derives from it.
        Env.WriteSettings(Env.ConfigPath, Env.Profile("http://127.0.0.1:9", "Endpoint=sb://127.0.0.1:5672;SharedAccessKeyName=send;SharedAccessKey=c2VjcmV0;UseDevelopmentEmulator=true", mllpPort));
        var outbox = Env.Temp();
        using (var window = Window.Open())
        {
            window.Click("_enableEditButton");
            window.Type("_outboxPath", outbox);
            window.Check("_apiEnabled", true);
            window.Check("_apiRequireHttps", false);
            // The numeric box is set through its Value inside UiThread.Act rather than typed like
            // the text fields.
            UiThread.Act(() => window.Get<NumericUpDown>("_apiPort").Value = apiPort);
            window.Type("_apiBindIp", "127.0.0.1");
            // This is typed with a trailing slash and no leading one, and it is saved as
            // "/api/v2/events", so saving normalizes the path.
            window.Type("_apiPath", "api/v2/events/");
            window.Type("_vendorApiKey", "vendor-key");
            window.Click("_saveButton");
            // Saving is awaited by polling until the status names the config path, and the because
            // callback supplies the last status text for a timeout.
            Env.Until(() => window.Status == "Configuration saved to " + Env.ConfigPath, because: () => window.Status);
        }

        var saved = Env.ReadSettings();
        // The delivery mode comes from the profile untouched, and the authorization endpoint is
        // the cloud base plus /gateway/delivery-authorization.
        Assert.Equal(("AzureServiceBus", outbox, "http://127.0.0.1:9/gateway/delivery-authorization"), (saved.DeliveryMode, saved.OutboxPath, saved.CloudDeliveryAuthorizationEndpoint.ToString()));
        // The vendor key typed into the form lands on the first API listener, while the top-level
        // ApiKey keeps the profile's value.
        Assert.Equal(("/api/v2/events", "vendor-key", "axg_profile_key"), (saved.ApiListeners[0].Path, saved.ApiListeners[0].ApiKey, saved.ApiKey));
        // The agent is started from a new temp directory with the vendor-api start line passed in,
        // and the MLLP listener from the unchanged profile must also appear in its output.
        using var agent = new Child("dotnet", Env.AgentDll, "Gateway API listener vendor-api started", Env.Temp());
        Assert.Contains($"Gateway MLLP listener adt-feed started on 127.0.0.1:{mllpPort}", agent.Output);
    }

    [Fact]
    public void AnEmptyRequiredFieldGivesItsErrorAndWritesNothing()
    {
        Env.WriteSettings(Env.ConfigPath, Env.Profile("http://127.0.0.1:9"));
        var before = File.ReadAllText(Env.ConfigPath);
        using var window = Window.Open();
        window.Click("_enableEditButton");
        // A lone space must count as empty, so the required-field check trims first.
        window.Type("_tenantId", " ");

        window.Click("_saveButton");

        Assert.Equal("Tenant / Organization ID is required.", Window.Message());
        // The text is compared exactly to show that the rejected save left the file as it was.
        Assert.Equal(before, File.ReadAllText(Env.ConfigPath));
    }

    [Fact]
    public void ImportProfileLoadsAProfileIntoTheForm()
    {
        var profile = Path.Combine(Env.Temp(), "northwind-profile.json");
        Env.WriteSettings(profile, Env.Profile("http://127.0.0.1:9", deliveryMode: "AzureServiceBusAndBlobStorage"));
        using var window = Window.Open();
        window.Click("_enableEditButton");

        window.Click("_importButton");
        // Import shows this notice before the file is picked.
        Assert.StartsWith("Import is only for gateway profile JSON files.", Window.Message());
        Window.ChooseFile(profile);

        Assert.StartsWith("Secure profile imported.", Window.Message());
        // The mode AzureServiceBusAndBlobStorage is shown in the form as "Both", and the profile's
        // API key is loaded too.
        Assert.Equal(("t1", "gw1", "Both", "axg_profile_key"), (window.Text("_tenantId"), window.Text("_gatewayId"), window.Text("_deliveryMode"), window.Text("_apiKey")));
        Assert.False(File.Exists(Env.ConfigPath));
    }
}
