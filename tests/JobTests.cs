using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

// The download server: an HttpListener on 127.0.0.1 serving the zips that the tests make.
public static class Server
{
    public static readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    public static readonly string Url = Listen();

    private static string Listen()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                if (Files.TryGetValue(context.Request.Url.AbsolutePath, out byte[] body))
                {
                    context.Response.OutputStream.Write(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        });
        return url;
    }

    // Every entry is executable, as the release's programs are.
    public static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        MemoryStream stream = new MemoryStream();
        using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach ((string name, byte[] data) in entries)
            {
                ZipArchiveEntry entry = archive.CreateEntry(name);
                entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                using (Stream content = entry.Open())
                {
                    content.Write(data);
                }
            }
        }
        return stream.ToArray();
    }
}

public class JobTests : InFreshFolder
{
    // A stand-in for the release's .bat and .exe programs: it leaves a mark beside itself.
    private static readonly byte[] Program = Encoding.ASCII.GetBytes("#!/bin/sh\ntouch \"$0.ran\"\n");
    private const string Game_Exe = "C:/Users/Public/VelraRix/SpiritSanctuary/Spirit Sanctuary.exe";
    private MonoBehaviour[] Scene;
    private Launcher Launcher => (Launcher)Scene[0];
    private Player Player => (Player)Scene[1];
    private SpiritSanctuary Game => (SpiritSanctuary)Scene[3];

    public JobTests()
    {
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        Serve("0.0.1");
    }

    private static void Serve(string version)
    {
        Server.Files["/version.zip"] = Server.Zip(("version.txt", Encoding.ASCII.GetBytes(version + "\n")));
    }

    private void Start()
    {
        Scene = global::Program.Scene(Server.Url);
        PlayerLoop.Run(10);
    }

    private void Click(Action button)
    {
        button();
        PlayerLoop.Run(10);
    }

    private void SignUpAndLogIn()
    {
        Start();
        Launcher.Create_Account_Name.text = Launcher.Account_Name.text = "alice";
        Launcher.Create_Account_Password.text = Launcher.Account_Password.text = "pw";
        Click(Launcher.ButtonRegistrer);
        Click(Launcher.Toogle);
        Click(Launcher.ButtonLogin);
    }

    private static void Lay(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllBytes(path, data);
        File.SetUnixFileMode(path, (UnixFileMode)Convert.ToInt32("755", 8));
    }

    private static bool Ran(string program)
    {
        for (int i = 0; i < 100 && !File.Exists(program + ".ran"); i++)
        {
            Thread.Sleep(50);
        }
        return File.Exists(program + ".ran");
    }

    private static string Printed(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter printed = new StringWriter();
        Console.SetOut(printed);
        action();
        Console.SetOut(console);
        return printed.ToString();
    }

    [Fact]
    public void FirstStartWritesTheSaveAndOpensRegistrer()
    {
        Start();
        Assert.True(Launcher.Registrer.activeSelf);
        Assert.Equal("0.0.1", SaveSystem.LoadPlayer().Version_Launcher);
    }
}
