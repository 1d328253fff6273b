/*
 * Runs the updater executable under mono in a fresh temporary folder, against a local HTTP server
 * that serves one file. Each test starts a shell target process and passes its pid and a version
 * to Run. It then reads the updater's Log/log.txt and checks whether GEM_app.exe was written in
 * that folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

public class UpdaterTests
{
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/Updater.exe"));
    /// <summary>
    /// The updater's own bytes serve as the new version, so the byte comparison in the first test
    /// shows the file came from this server.
    /// </summary>
    static readonly byte[] NewVersion = File.ReadAllBytes(Exe);

    // Runs the updater in a new folder against a CDN that serves app/GEM_app_v2.exe only; returns that folder.
    static string Run(int pid, string version)
    {
        // Port 0 makes the OS pick a free port; the listener is stopped so HttpListener can bind
        // the same port.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        var cdn = new HttpListener();
        cdn.Prefixes.Add($"http://127.0.0.1:{port}/");
        cdn.Start();
        Task.Run(() =>
        {
            // cdn.Stop() makes GetContext throw HttpListenerException, which ends this loop
            // quietly.
            try
            {
                while (true)
                {
                    var ctx = cdn.GetContext();
                    if (ctx.Request.Url.AbsolutePath == "/app/GEM_app_v2.exe") ctx.Response.OutputStream.Write(NewVersion);
                    else ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
            }
            catch (HttpListenerException) { }
        });
        string dir = Directory.CreateTempSubdirectory().FullName;
        // The updater receives the app name, the target pid, the version and the server base URL;
        // the test fails if it has not exited within 60 seconds.
        using (var updater = Process.Start(new ProcessStartInfo("mono", $"{Exe} app {pid} {version} http://127.0.0.1:{port}") { WorkingDirectory = dir }))
            Assert.True(updater.WaitForExit(60000));
        cdn.Stop();
        return dir;
    }

    static Process Target(string command) => Process.Start("sh", new[] { "-c", command });

    static string Log(string dir) => File.ReadAllText(Path.Combine(dir, "Log/log.txt")).TrimEnd();

    [Fact]
    public void UpdatesWhenTheTargetHasAlreadyEnded()
    {
        // "true" exits at once, so the pid names a process that has already ended.
        var ended = Target("true");
        ended.WaitForExit();
        string dir = Run(ended.Id, "2");
        Assert.Contains("PASS !!", Log(dir));
        Assert.EndsWith("SUCCESS !!", Log(dir));
        Assert.Equal(NewVersion, File.ReadAllBytes(Path.Combine(dir, "GEM_app.exe")));
    }

    [Fact]
    public void FailedDownloadLogsAndLeavesTheTargetRunning()
    {
        var target = Target("exec sleep 30");
        try
        {
            string dir = Run(target.Id, "3");
            // Only the v2 file is served, so for version 3 the test expects FAIL and no
            // GEM_app.exe.
            Assert.Contains("app : 3", Log(dir));
            Assert.EndsWith("FAIL !!", Log(dir));
            Assert.False(File.Exists(Path.Combine(dir, "GEM_app.exe")));
            Assert.False(target.HasExited);
        }
        finally { target.Kill(); }
    }

    [Fact]
    public void ClosesTheTargetAndReplacesNothingWhileItRuns()
    {
        var target = Target("exec sleep 30");
        // Ignored SIGTERM stays ignored across exec, so this sleep survives a TERM signal.
        var stubborn = Target("trap '' TERM; exec sleep 30");
        try
        {
            Run(target.Id, "2");
            Assert.True(target.WaitForExit(5000));
            string dir = Run(stubborn.Id, "2");
            Assert.False(stubborn.HasExited);
            Assert.False(File.Exists(Path.Combine(dir, "GEM_app.exe")));
            Assert.EndsWith("FAIL !!", Log(dir));
        }
        finally { target.Kill(); stubborn.Kill(); }
    }
}
