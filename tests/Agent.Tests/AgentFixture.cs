using System;
using System.IO;
using System.Threading;
using IXVEVO.Displays.CommandEngine.PacketParser;
using IXVEVO.Displays.Common;
using IXVEVO.Displays.Common.Interop;
using IXVEVO.Landarex.Host.Agent.Communication;
using IXVEVO.Landarex.Host.Agent.Unity;
using IXVEVO.Landarex.ServerStandIn;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// The agent as MainWindow joins it (UnityManager's instances, the display events wired to the
/// server, the OSD poll, Connect, then ConnectionPoll), linked to the server stand-in, on a
/// copy of the monitors file that tests may edit.
/// </summary>
public sealed class AgentFixture : IDisposable
{
    public const string V2Serial = "CNC1234ABC";
    public const string LegacySerial = "ABC0001950";

    /// <summary>
    /// The server stand-in on this machine. The agent's own address comes from its exe's config
    /// (serverAddressPath), which a test host does not load under Mono, so tests name it here.
    /// </summary>
    public const string ServerAddress = "ws://127.0.0.1:18085/HPLandarexHostListener/";

    public AgentFixture()
    {
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\IXVEVO", false);
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\IXVEVO\DisplayService"))
        {
            key.SetValue("LogLevel", "Informational");
        }

        MonitorsPath = Path.Combine(Path.GetTempPath(), "monitors-" + Guid.NewGuid().ToString("N") + ".xml");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "monitors.xml"), MonitorsPath);
        Environment.SetEnvironmentVariable(MonitorsFile.EnvironmentVariable, MonitorsPath);

        Port = new Uri(ServerAddress).Port;
        Server = new ServerStandIn(Port);
        Server.Start();

        Agent = UnityManager.ServerConnectionHandlerInstance;
        CommandHandler = UnityManager.CommandHandlerInstance;
        CommandHandler.AddEvent += () => Agent.SendMonitorDto(true);
        CommandHandler.RemoveEvent += () => Agent.SendMonitorDto(true);
        Agent.StartOsdPoll();
        Agent.Connect(ServerAddress).Wait();
        new Thread(Agent.ConnectionPoll) { IsBackground = true }.Start();
        Expect((header, payload) => header.CommandType == CommandType.Initialize ? payload : null);
    }

    public string MonitorsPath { get; }
    public int Port { get; }
    public ServerStandIn Server { get; private set; }
    internal ServerConnectionHandler Agent { get; }
    internal CommandHandler CommandHandler { get; }

    /// <summary>Stops the server stand-in and starts a new one on the same port.</summary>
    public void RestartServer()
    {
        Server.Stop();
        Server = new ServerStandIn(Port);
        Server.Start();
    }

    /// <summary>Sends a server command line and returns the first packet the agent sends that matches.</summary>
    public T Send<T>(string line, Func<HeaderPacket, object, T> match, int seconds = 20) where T : class
    {
        Drain();
        Assert.True(Server.Execute(line), line);
        return Expect(match, seconds);
    }

    public T Expect<T>(Func<HeaderPacket, object, T> match, int seconds = 20) where T : class
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < until)
        {
            if (Server.TryTake(TimeSpan.FromMilliseconds(200), out var header, out var payload))
            {
                var found = match(header, payload);
                if (found != null)
                {
                    return found;
                }
            }
        }

        throw new TimeoutException("The agent sent no matching packet.");
    }

    public void Drain()
    {
        while (Server.TryTake(TimeSpan.Zero, out _, out _))
        {
        }
    }

    public static void WaitUntil(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.Now < until, "Timed out");
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        Server.Stop();
        Environment.SetEnvironmentVariable(MonitorsFile.EnvironmentVariable, null);
        File.Delete(MonitorsPath);
    }
}

[CollectionDefinition("Agent")]
public class AgentCollection : ICollectionFixture<AgentFixture>
{
}
