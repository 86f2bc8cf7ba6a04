using System.Text.RegularExpressions;
using Azure.Messaging.ServiceBus;

namespace ElriTec.Gateway.Agent.Tests.Harness;

/// <summary>Runs stubs/servicebus/server.js on a free loopback port.</summary>
public sealed class ServiceBusStub : IAsyncDisposable
{
    private readonly BackgroundProcess _process;

    private ServiceBusStub(BackgroundProcess process, int port)
    {
        _process = process;
        ConnectionString = $"Endpoint=sb://127.0.0.1:{port};SharedAccessKeyName=RootManageSharedAccessKey;SharedAccessKey=SAS_KEY_VALUE;UseDevelopmentEmulator=true";
        Client = new ServiceBusClient(ConnectionString);
    }

    public string ConnectionString { get; }

    public ServiceBusClient Client { get; }

    public static async Task<ServiceBusStub> StartAsync()
    {
        var process = BackgroundProcess.Start("node", [Path.Combine(Repo.Root, "stubs", "servicebus", "server.js"), "0"]);
        await process.WaitForOutputAsync("listening on");
        // If nothing matches, the empty group makes int.Parse throw a FormatException.
        return new ServiceBusStub(process, int.Parse(Regex.Match(process.Output, @"127\.0\.0\.1:(\d+)").Groups[1].Value));
    }

    /// <summary>Receives (and completes) the next message of the entity, or null after the wait.</summary>
    public async Task<ServiceBusReceivedMessage?> ReceiveAsync(string entity, int seconds = 20)
    {
        // Each call makes its own receiver, which is disposed on return; completing the message
        // removes it, so the next call gets the next message.
        await using var receiver = Client.CreateReceiver(entity);
        var message = await receiver.ReceiveMessageAsync(TimeSpan.FromSeconds(seconds));
        if (message is not null)
        {
            await receiver.CompleteMessageAsync(message);
        }

        return message;
    }

    public async ValueTask DisposeAsync()
    {
        await Client.DisposeAsync();
        _process.Dispose();
    }
}
