/*
 * Drives the scene end to end against a real HTTP server on the loopback address: each test builds
 * it through Program.Scene, presses buttons by calling their methods, runs the player loop, and
 * checks what SaveSystem reads back, the UI objects' state and the files left on disk. Server
 * answers every request from Server.Files by its path, so a test decides what the scripts download
 * by adding, replacing or removing entries. The programs packed in the zips are shell scripts that
 * leave a .ran file beside themselves, which Ran waits for. Parallel runs are turned off because
 * the process-wide current directory, Console.Out and the statics of PlayerLoop, Application and
 * Server are shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The download server: an HttpListener on 127.0.0.1 serving the zips that the tests make.
public static class Server
{
    /// <summary>
    /// Bodies keyed by request path such as "/version.zip"; tests add, replace and remove entries
    /// between steps, and the listener looks them up per request.
    /// </summary>
    public static readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    /// <summary>
    /// Started once, on first use of Server, and shared by every test.
    /// </summary>
    public static readonly string Url = Listen();

    private static string Listen()
    {
        // Binding to port 0 lets the system pick a free port, which the HttpListener then takes
        // once the probe is stopped.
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
                // Only the path is matched, so a query string is ignored; an unknown path answers
                // 404 with an empty body.
                context.Response.StatusCode = Files.TryGetValue(context.Request.Url.AbsolutePath, out byte[] body) ? 200 : 404;
                context.Response.Close(body ?? new byte[0], false);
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
                // Octal 100755 (33261) is a regular file with mode rwxr-xr-x; kept in the upper 16
                // bits, it is applied by .NET's extraction on Unix, so unpacked scripts can be
                // run.
                entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                using (Stream content = entry.Open())
                {
                    content.Write(data);
                }
            }
        }
        // Read after the archive is disposed, which writes its central directory; ToArray still
        // works on the closed MemoryStream.
        return stream.ToArray();
    }
}

// The scripts use fixed relative paths: each test runs in a fresh folder of its own, one at a time.
public class JobTests : IDisposable
{
    // A stand-in for the release's .bat and .exe programs: it leaves a mark beside itself.
    private static readonly byte[] Program = Encoding.ASCII.GetBytes("#!/bin/sh\ntouch \"$0.ran\"\n");
    /// <summary>
    /// With no drive letter meaning on a Unix host, where the shell scripts run, this path resolves
    /// inside the test's current folder.
    /// </summary>
    private const string Game_Exe = "C:/Users/Public/VelraRix/SpiritSanctuary/Spirit Sanctuary.exe";
    private readonly string Previous = Directory.GetCurrentDirectory();
    private readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Catches all console output from the constructor on, which
    /// LinksAndManualDownloadOpenTheirAddresses compares whole.
    /// </summary>
    private readonly StringWriter Printed = new StringWriter();
    private MonoBehaviour[] Scene;
    /// <summary>
    /// These indexes follow the order of the array Program.Scene returns.
    /// </summary>
    private Launcher Launcher => (Launcher)Scene[0];
    private Player Player => (Player)Scene[1];
    private SpiritSanctuary Game => (SpiritSanctuary)Scene[3];

    /// <summary>
    /// xUnit makes a new instance per test, so each gets its own folder; reachability and the
    /// served version are static and are put back here after tests that change them.
    /// </summary>
    public JobTests()
    {
        Directory.SetCurrentDirectory(Folder);
        Console.SetOut(Printed);
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        Serve("0.0.1");
    }

    public void Dispose()
    {
        // The old directory is restored first, so the folder is no longer the working directory
        // when it is deleted.
        Directory.SetCurrentDirectory(Previous);
        Directory.Delete(Folder, true);
    }

    /// <summary>
    /// The version file holds the version followed by a newline.
    /// </summary>
    private static void Serve(string version) => Server.Files["/version.zip"] = Server.Zip(("version.txt", Encoding.ASCII.GetBytes(version + "\n")));
    /// <summary>
    /// Going through Zip gives the script the executable mode; ExtractToDirectory throws if the
    /// file is already there.
    /// </summary>
    private static void Lay(string path) => ZipFile.ExtractToDirectory(new MemoryStream(Server.Zip((path, Program))), ".");
    /// <summary>
    /// The mark is made by a separate process, so this polls for up to 5000 ms and gives false if
    /// it never appears.
    /// </summary>
    private static bool Ran(string program) => SpinWait.SpinUntil(() => File.Exists(program + ".ran"), 5000);

    /// <summary>
    /// A new scene over the same folder and saved data, as a relaunch would be; Run lets the
    /// startup coroutines finish.
    /// </summary>
    private void Start()
    {
        Scene = global::Program.Scene(Server.Url);
        PlayerLoop.Run(10);
    }

    /// <summary>
    /// Frames run after the button so the coroutines it starts complete before the test checks
    /// anything.
    /// </summary>
    private void Click(Action button)
    {
        button();
        PlayerLoop.Run(10);
    }

    /// <summary>
    /// The same name and password go into the sign-up and login fields; remember clicks Toogle
    /// before logging in.
    /// </summary>
    private void SignUpAndLogIn(bool remember = true)
    {
        Start();
        Launcher.Create_Account_Name.text = Launcher.Account_Name.text = "alice";
        Launcher.Create_Account_Password.text = Launcher.Account_Password.text = "pw";
        Click(Launcher.ButtonRegistrer);
        if (remember)
        {
            Click(Launcher.Toogle);
        }
        Click(Launcher.ButtonLogin);
    }

    [Fact]
    public void SaveFileRoundTripsThePlayerAndRefusesOtherTypes()
    {
        // Built outside Scene, and no frame is run in this test, so none of its Start or Update
        // code runs.
        Player player = new GameObject("Player").AddComponent<Player>();
        (player.Version_Launcher, player.New_Launcher, player.Initial_Path) = ("1.2.3", true, "/opt/velrarix");
        (player.Account_Name, player.Account_Password, player.Account_Code, player.IsLogin) = ("alice", "pw", "#0123456789", true);
        SaveSystem.SavePlayer(player);
        PlayerData data = SaveSystem.LoadPlayer();
        Assert.Equal(("1.2.3", true, "/opt/velrarix", "alice", "pw", "#0123456789", true),
            (data.Version_Launcher, data.New_Launcher, data.Initial_Path, data.Account_Name, data.Account_Password, data.Account_Code, data.IsLogin));

        // Replaces player.rzz with a BinaryFormatter stream of a List<string>, which LoadPlayer is
        // expected to refuse with SerializationException.
        using (FileStream stream = File.Create("C:/Users/Public/VelraRix/player.rzz"))
        {
#pragma warning disable SYSLIB0011
            new BinaryFormatter().Serialize(stream, new List<string> { "not a player" });
#pragma warning restore SYSLIB0011
        }
        Assert.Throws<SerializationException>(() => SaveSystem.LoadPlayer());
    }

    [Fact]
    public void FirstStartWritesTheSaveAndOpensRegistrer()
    {
        Start();
        Assert.True(Launcher.Registrer.activeSelf);
        // The saved launcher version is the 0.0.1 that the constructor serves.
        Assert.Equal("0.0.1", SaveSystem.LoadPlayer().Version_Launcher);
    }

    [Fact]
    public void SignUpSavesTheAccountAndOpensLogin()
    {
        Start();
        Launcher.Create_Account_Name.text = "alice";
        Launcher.Create_Account_Password.text = "pw";
        Click(Launcher.ButtonRegistrer);
        PlayerData data = SaveSystem.LoadPlayer();
        Assert.Equal(("alice", "pw"), (data.Account_Name, data.Account_Password));
        // A '#' and ten digits, such as "#0123456789".
        Assert.Matches("^#[0-9]{10}$", data.Account_Code);
        Assert.True(Launcher.Login.activeSelf);
    }

    [Fact]
    public void LogInShowsTheAccountAndIsRemembered()
    {
        SignUpAndLogIn(false);
        Assert.True(Launcher.Account_Image.activeSelf);
        Assert.Equal(("alice", "pw", Player.Account_Code, "0.0.1"), (Launcher.User_Name.text, Launcher.User_Password.text, Launcher.User_Code.text, Launcher.Launcher_Version.text));
        // A wrong password shows the error and hides Login_Button.
        Launcher.Account_Password.text = "wrong";
        Click(Launcher.ButtonLogin);
        Assert.True(Launcher.Mex_Error_Account.activeSelf);
        Assert.False(Launcher.Login_Button.activeSelf);

        // This time remember me is on, so the relaunch that follows opens on the account without
        // logging in.
        SignUpAndLogIn();
        Start();
        Assert.True(Launcher.Account_Image.activeSelf);
    }

    [Fact]
    public void ToogleFlipsRememberMe()
    {
        Start();
        // Each click flips both IsLogin and Image_Toogle.
        Click(Launcher.Toogle);
        Assert.True(Player.IsLogin && Launcher.Image_Toogle.activeSelf);
        Click(Launcher.Toogle);
        Assert.False(Player.IsLogin || Launcher.Image_Toogle.activeSelf);
    }

    [Fact]
    public void VersionCheckComparesWithTheServer()
    {
        SignUpAndLogIn();
        Assert.Equal("Current Version.", Launcher.Kb.text);
        Assert.True(Launcher.Button_Games.activeSelf);
        // With no version file served, the next start reports the 404 in Kb.
        Server.Files.Remove("/version.zip");
        Start();
        Assert.Contains("404", Launcher.Kb.text);

        // A server version newer than the saved 0.0.1 shows New_Version; one more frame is run so
        // the Loading transform has turned away from identity.
        Serve("0.0.2");
        Start();
        PlayerLoop.Frame();
        Assert.True(Launcher.New_Version.activeSelf);
        Assert.NotEqual(System.Numerics.Quaternion.Identity, Launcher.Loading.rotation.Value);
    }

    [Fact]
    public void UpdateDownloadsThenAppliesOnTheNextStart()
    {
        // DeleteFiles.bat has to sit in the current folder already, since the update is expected
        // to run it from there.
        Lay("DeleteFiles.bat");
        // The release carries zips inside it, which the update is expected to unpack in place and
        // then delete.
        byte[] update = Server.Zip(("VelraRix-Test/RMLauncher.bat", Program),
            ("VelraRix-Test/UnityDll.zip", Server.Zip(("UnityEngine.dll", Program))),
            ("VelraRix-Test/VelraRixProgram_Data/sharedassets0.assets.resS.zip", Server.Zip(("sharedassets0.assets.resS", Program))));
        Serve("0.0.2");
        SignUpAndLogIn();
        // The update zip is not served yet, so this first try fails with 404 and the launcher
        // stays open.
        Click(Launcher.StartDownload);
        Assert.True(Launcher.Kb.text.Contains("404") && !PlayerLoop.Quitting);
        Server.Files["/VelraRix-Test.zip"] = update;
        Click(Launcher.StartDownload);
        // A completed download shows Loading, quits and runs DeleteFiles.bat.
        Assert.True(Launcher.Loading.gameObject.activeSelf && PlayerLoop.Quitting && Ran("DeleteFiles.bat"));
        Assert.True(File.Exists("Temp/VelraRix-Test/UnityEngine.dll") && File.Exists("Temp/VelraRix-Test/VelraRixProgram_Data/sharedassets0.assets.resS"));
        Assert.False(File.Exists("Temp/VelraRix-Test/UnityDll.zip") || File.Exists("Temp/VelraRix-Test/VelraRixProgram_Data/sharedassets0.assets.resS.zip"));
        PlayerData data = SaveSystem.LoadPlayer();
        // Initial_Path is the folder the launcher ran in, here the test's folder.
        Assert.Equal((true, "0.0.2", Folder), (data.New_Launcher, data.Version_Launcher, data.Initial_Path));

        // The next start applies the staged files: RMLauncher.bat runs, the files land in the
        // current folder and New_Launcher is cleared.
        Start();
        Assert.True(PlayerLoop.Quitting && Ran("RMLauncher.bat"));
        Assert.True(File.Exists("UnityEngine.dll") && File.Exists("VelraRixProgram_Data/sharedassets0.assets.resS"));
        Assert.StartsWith("Download : ", Launcher.Kb.text);
        Assert.False(SaveSystem.LoadPlayer().New_Launcher);

        // A third start finds nothing pending, removes Temp and reports the current version again.
        Start();
        Assert.False(Directory.Exists("Temp"));
        Assert.Equal("Current Version.", Launcher.Kb.text);
    }

    [Fact]
    public void LinksAndManualDownloadOpenTheirAddresses()
    {
        Start();
        Launcher.WebSite();
        Launcher.News1();
        Launcher.News2();
        Launcher.Facebook();
        Launcher.Discord();
        Launcher.Youtube();
        Launcher.Extra1();
        Game.ManualDownload();
        // Printed holds everything written since the constructor, so each link must print exactly
        // one OpenURL line, in this order, and nothing else may be written.
        Assert.Equal(string.Concat(Array.ConvertAll(new[] { "Web_Site", "News_1", "News_2", "Social_1", "Social_2", "Social_3", "Extra_1", "SpiritSanctuary.zip" },
            link => "OpenURL " + Server.Url + "/" + link + Environment.NewLine)), Printed.ToString());
        // ManualDownload also quits.
        Assert.True(PlayerLoop.Quitting);
    }

    [Fact]
    public void DeleteDataClearsTheAccountAndOpensRegistrer()
    {
        SignUpAndLogIn();
        Click(Launcher.DeleteData);
        PlayerData data = SaveSystem.LoadPlayer();
        // DeleteData leaves empty strings rather than null.
        Assert.Equal(("", "", "", false), (data.Account_Name, data.Account_Password, data.Account_Code, data.IsLogin));
        Assert.True(Launcher.Registrer.activeSelf);
    }

    [Fact]
    public void ConnectionWatchStopsTheLauncherWithoutNetwork()
    {
        Start();
        Controls controls = (Controls)Scene[2];
        // One frame without network is enough for Controls to show Mex_Connection and disable the
        // other two scripts; one frame with network undoes it.
        Application.internetReachability = NetworkReachability.NotReachable;
        PlayerLoop.Frame();
        Assert.True(controls.Mex_Connection.activeSelf && !Player.enabled && !Launcher.enabled);
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        PlayerLoop.Frame();
        Assert.True(!controls.Mex_Connection.activeSelf && Player.enabled && Launcher.enabled);
    }

    [Fact]
    public void DownloadGameUnpacksItWhilePatchingMovesTheBar()
    {
        Start();
        Game.Download();
        // The button is disabled as soon as Download is called, before any frame runs.
        Assert.False(Game.Download_Button.enabled);
        // Nothing is served yet; a shorter run lets the failed attempt move the bar, re-enable the
        // button and show the 404.
        PlayerLoop.Run(1.5);
        Assert.True(Game.Progress_Bar.value > 0 && Game.Download_Button.enabled);
        Assert.Contains("404", Game.Progress_Text.text);

        // The game zip carries the game and an ApplyPatch.bat; after unpacking, both the zip and
        // that script are expected to be gone.
        Server.Files["/SpiritSanctuary.zip"] = Server.Zip(("SpiritSanctuary/Spirit Sanctuary.exe", Program), ("ApplyPatch.bat", Program));
        Click(Game.Download);
        Assert.True(File.Exists(Game_Exe));
        Assert.False(File.Exists("C:/Users/Public/VelraRix/SpiritSanctuary.zip") || File.Exists("C:/Users/Public/VelraRix/ApplyPatch.bat"));
        Assert.Equal((1f, "Download Complete."), (Game.Progress_Bar.value, Game.Progress_Text.text));
    }

    [Fact]
    public void GamePageFollowsTheInstalledGameThatPlaysAndDeletes()
    {
        Start();
        Assert.True(Game.Manual_Button.activeSelf && !Game.Play_Button.activeSelf && !Game.Delete_Button.activeSelf);
        // Laying the executable is enough: one frame later the page swaps the manual button for
        // Play and Delete.
        Lay(Game_Exe);
        PlayerLoop.Frame();
        Assert.True(!Game.Manual_Button.activeSelf && Game.Play_Button.activeSelf && Game.Delete_Button.activeSelf);

        Game.StartGame();
        Assert.True(Ran(Game_Exe));

        // Disabled first so the assertion below shows DeleteGame enabling it again.
        Game.Download_Button.enabled = false;
        Click(Game.DeleteGame);
        Assert.False(Directory.Exists("C:/Users/Public/VelraRix/SpiritSanctuary"));
        Assert.True(Game.Download_Button.enabled && Game.Download_Button.gameObject.activeSelf);
        // The bar and text go back to 0 and the bare version label.
        Assert.Equal((0f, "Current Version : "), (Game.Progress_Bar.value, Game.Progress_Text.text));
    }
}
