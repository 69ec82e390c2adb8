using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace KBpRptlcBD.Tests
{
    /// <summary>Runs the stand-in application server under Mono on a free port.</summary>
    public sealed class AppServerProcess : IDisposable
    {
        public string Port { get; }
        public string Output = "";
        private Process process;

        public AppServerProcess()
        {
            // Binding port 0 lets the system choose an unused port, which is read and then
            // released so the server can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
            probe.Stop();
            Start();
        }

        public void Start()
        {
            string dir = AppContext.BaseDirectory;
            // Walks up from the test binaries to the first directory that holds stubs.
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) { dir = Path.GetDirectoryName(dir); }
            process = Process.Start(new ProcessStartInfo("mono", Path.Combine(dir, "stubs/AppServer/bin/Debug/net48/AppServer.exe") + " " + Port)
            {
                RedirectStandardOutput = true,
            });
            StreamReader output = process.StandardOutput;
            string line = output.ReadLine();
            // Waiting for this first line means an instance is only returned once the server has
            // opened its host.
            if (line == null || !line.Contains("listening")) { throw new InvalidOperationException("AppServer did not start: " + line); }
            // Later lines, such as the ActualizarSalidas log lines tests poll for, are appended in
            // the background until the process ends.
            Task.Run(() => { while ((line = output.ReadLine()) != null) { Output += line + "\n"; } });
        }

        public void Restart()
        {
            Dispose();
            Start();
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
