namespace TerminalAddMoney.Tests;

/// <summary>
/// The example run as a user starts it, in a folder of its own: lines typed, standard output read.
/// </summary>
internal sealed class ExampleProcess : System.IDisposable
{
    private readonly System.Diagnostics.Process process;
    private readonly System.Text.StringBuilder output = new();
    private int read;

    /// <param name="config">The plug-in's config file, or null for none.</param>
    public ExampleProcess(string config, params object[] args)
    {
        string directory = System.IO.Directory.CreateTempSubdirectory().FullName;
        if (config != null)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(directory, "BepInEx", "config"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(directory, "BepInEx", "config",
                "galrorex.fun.terminaladdmoney.cfg"), config);
        }
        System.Diagnostics.ProcessStartInfo start = new("dotnet")
        {
            WorkingDirectory = directory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.ArgumentList.Add(System.IO.Path.Combine(System.AppContext.BaseDirectory, "Example.dll"));
        foreach (object arg in args) start.ArgumentList.Add(arg.ToString());
        process = System.Diagnostics.Process.Start(start);
        process.OutputDataReceived += (_, line) => { lock (output) output.Append(line.Data).Append('\n'); };
        process.BeginOutputReadLine();
    }

    /// <summary>
    /// A host session whose handlers are registered.
    /// </summary>
    public static ExampleProcess Host(int port, string config = null)
    {
        ExampleProcess host = new(config, "host", port);
        host.WaitFor("server=True.");
        return host;
    }

    /// <summary>
    /// A client session joined to the host at port.
    /// </summary>
    public static ExampleProcess Client(int port)
    {
        ExampleProcess client = new(null, "client", port);
        client.WaitFor("server=False.");
        return client;
    }

    public void Type(string line) => process.StandardInput.WriteLine(line);

    /// <summary>
    /// Waits for text in the output not yet read, and returns that output up to the end of text.
    /// </summary>
    public string WaitFor(string text)
    {
        for (System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            watch.Elapsed.TotalSeconds < 30; System.Threading.Thread.Sleep(20))
            lock (output)
            {
                int at = output.ToString().IndexOf(text, read, System.StringComparison.Ordinal);
                if (at < 0) continue;
                string seen = output.ToString(read, at + text.Length - read);
                read = at + text.Length;
                return seen;
            }
        lock (output) throw new Xunit.Sdk.XunitException("No \"" + text + "\" in:\n" + output.ToString(read, output.Length - read));
    }

    /// <summary>
    /// Ends standard input and returns all the output once the example has ended.
    /// </summary>
    public string Close()
    {
        process.StandardInput.Close();
        Xunit.Assert.True(process.WaitForExit(30000), "The example did not end with its input.");
        process.WaitForExit();
        lock (output) return output.ToString();
    }

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
    }
}

/// <summary>
/// Named messages framed as the Netcode stand-in sends them, for peers that the tests play.
/// </summary>
internal static class Wire
{
    internal const string Request = "galrorex.fun.addmoney.request.v2";
    internal const string Quota = "galrorex.fun.addmoney.quota.v1";
    internal const string QuotaState = "galrorex.fun.addmoney.quota.state.v1";
    internal const string Shop = "galrorex.fun.addmoney.shop.v1";

    internal static int FreePort()
    {
        System.Net.Sockets.TcpListener listener = new(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    internal static void Send(System.IO.Stream stream, string name, params int[] values)
    {
        System.IO.BinaryWriter writer = new(stream);
        writer.Write(name);
        writer.Write(values.Length * sizeof(int));
        foreach (int value in values) writer.Write(value);
        writer.Flush();
    }

    internal static (string Name, Unity.Netcode.FastBufferReader Payload) Read(System.IO.Stream stream)
    {
        System.IO.BinaryReader reader = new(stream);
        return (reader.ReadString(), new Unity.Netcode.FastBufferReader(reader.ReadBytes(reader.ReadInt32())));
    }
}
