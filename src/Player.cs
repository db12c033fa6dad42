/*
 * Holds the launcher's persisted state in public fields and moves it to and from disk through
 * SaveSystem. Start makes sure a save file exists, writing defaults on the first run, and then
 * calls Launcher.AfterStart, which loads that file back.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;

public class Player : MonoBehaviour
{
    private Launcher _launcher;
    public GameObject Target;

    public string Version_Launcher;
    public bool New_Launcher;

    public string Initial_Path;

    public string Account_Name;
    public string Account_Password;

    public string Account_Code;

    public bool IsLogin;
    void Start()
    {
        _launcher = Target.GetComponent<Launcher>();

        if (!File.Exists("C:/Users/Public/VelraRix/player.rzz"))
        {
            // 0.0.1 is the baseline that the first version check compares against.
            Version_Launcher = "0.0.1";
            New_Launcher = false;

            SavePlayer();
            StartCoroutine(Wait());
        }
        else
        {
            _launcher.AfterStart(); 
        }
    }
    public void SavePlayer()
    {
        SaveSystem.SavePlayer(this);
    }
    public void LoadPlayer()
    {
        // SaveSystem.LoadPlayer returns null when the file is missing, so this is reached only
        // after Start has made sure the file exists.
        PlayerData data = SaveSystem.LoadPlayer();

        Version_Launcher = data.Version_Launcher;
        New_Launcher = data.New_Launcher;
        Initial_Path = data.Initial_Path;

        Account_Name = data.Account_Name;
        Account_Password = data.Account_Password;
        Account_Code = data.Account_Code;

        IsLogin = data.IsLogin;
    }

    IEnumerator Wait()
    {
        yield return new WaitForSeconds(0.1f);
        _launcher.AfterStart();
    }
}
