using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The scripts use fixed relative paths: each test runs in a fresh folder of its own.
public class InFreshFolder : IDisposable
{
    private readonly string Previous = Directory.GetCurrentDirectory();
    private readonly string Folder = Directory.CreateTempSubdirectory().FullName;

    public InFreshFolder()
    {
        Directory.SetCurrentDirectory(Folder);
        PlayerLoop.Reset();
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(Previous);
        Directory.Delete(Folder, true);
    }
}

public class SaveTests : InFreshFolder
{
    [Fact]
    public void SaveFileRoundTripsThePlayerAndRefusesOtherTypes()
    {
        Player player = new GameObject("Player").AddComponent<Player>();
        player.Version_Launcher = "1.2.3";
        player.New_Launcher = true;
        player.Initial_Path = "/opt/velrarix";
        player.Account_Name = "alice";
        player.Account_Password = "secret";
        player.Account_Code = "#0123456789";
        player.IsLogin = true;
        SaveSystem.SavePlayer(player);

        PlayerData data = SaveSystem.LoadPlayer();
        Assert.Equal(new object[] { "1.2.3", true, "/opt/velrarix", "alice", "secret", "#0123456789", true },
            new object[] { data.Version_Launcher, data.New_Launcher, data.Initial_Path, data.Account_Name, data.Account_Password, data.Account_Code, data.IsLogin });

        using (FileStream stream = File.Create("C:/Users/Public/VelraRix/player.rzz"))
        {
#pragma warning disable SYSLIB0011
            new BinaryFormatter().Serialize(stream, new List<string> { "not a player" });
#pragma warning restore SYSLIB0011
        }
        Assert.Throws<SerializationException>(() => SaveSystem.LoadPlayer());
    }
}
