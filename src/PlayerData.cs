/*
 * A serializable snapshot of the seven saved Player fields, filled by the constructor for
 * SaveSystem; Player.LoadPlayer copies them back, so both field lists must change together.
 */
using UnityEngine;

[System.Serializable]
public class PlayerData
{
    public string Version_Launcher;
    public bool New_Launcher;

    public string Initial_Path;

    public string Account_Name;
    public string Account_Password;
    public string Account_Code;

    public bool IsLogin;

    public PlayerData (Player player)
    {
        Version_Launcher = player.Version_Launcher;
        New_Launcher = player.New_Launcher;

        Initial_Path = player.Initial_Path;

        Account_Name = player.Account_Name;
        Account_Password = player.Account_Password;
        Account_Code = player.Account_Code;
        
        IsLogin = player.IsLogin;
    }
}
