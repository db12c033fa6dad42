/*
 * Runs the launcher's startup and self-update. AfterStart, called by Player once a save file
 * exists, reloads saved data and routes to login, registration or the version check. When a newer
 * version is found, StartDownload unpacks the new build into Temp_Path, records Initial_Path and
 * New_Launcher, runs DeleteFiles.bat and quits. On the next start ControlVerrsion sees
 * New_Launcher, copies the unpacked tree over Initial_Path, clears the flag and relaunches through
 * RMLauncher.bat. State crosses restarts only through the Player fields written by SavePlayer.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.IO.Compression;
using UnityEngine.Networking;
using UnityEngine.UI;

public class Launcher : MonoBehaviour
{
    [Header("Launcher")]
    public string Version_Url = "URL_DEL_FILE_VERSIONE";
    public string Download_Url = "URL_DEI_FILE_PROGRAMMA";
    public string Temp_Path = "URL_DEL_TEMP_FILES";
    private string File_DataPath = "C:/Users/Public/VelraRix/player.rzz";

    [Header("EXTRA")]
    public GameObject Target;

    private Player _player;

    private string Latest_Version;

    public Slider Progress_Bar;
    public Text Kb;
    public GameObject New_Version;
    public Transform Loading;
    private bool Start_Loading;

    public Text Launcher_Version;

    public GameObject Button_Games;

    [Header("Extra Link")]
    public string Web_Site;
    public string News_1;
    public string News_2;
    public string Social_1;
    public string Social_2;
    public string Social_3;
    public string Extra_1;

    [Header("User Data")]
    public Text User_Name;
    public Text User_Password;
    public Text User_Code;
    /// <summary>
    /// True only after ButtonLogin matches the typed credentials in this session; it is never
    /// saved.
    /// </summary>
    private bool IsLogged;
    private bool IsLogin;
    public GameObject Account_Image;
    public GameObject Login;
    public Text Account_Name;
    public Text Account_Password;
    public GameObject Registrer;
    public Text Create_Account_Name;
    public Text Create_Account_Password;

    public GameObject Image_Toogle;

    public GameObject Mex_Error_Account;
    public GameObject Login_Button;

    void Start()
    {
        // Halves the current screen resolution and runs windowed; for example, 1920x1080 becomes a
        // 960x540 window.
        Resolution Res = Screen.currentResolution;
        int Width = Res.width;
        int Height = Res.height;

        Screen.SetResolution(Width / 2, Height / 2, false);

        _player = Target.GetComponent<Player>();
    }

    public void AfterStart()
    {
        // Reloads every Player field from disk, so any unsaved change on _player is lost; callers
        // save before calling back here.
        _player.LoadPlayer();


        // Either the saved flag that Toogle flips or a successful login in this session skips the
        // login panel.
        IsLogin = _player.IsLogin || IsLogged;

        if (IsLogin)
        {
            Account_Image.SetActive(true);
        }
        else
        {
            // Without a login only a panel opens; the version check waits for a later AfterStart
            // call that finds one.
            LogIn();
        }

        if (IsLogin)
        {
            StartCoroutine(ControlVerrsion());
        }

        if (IsLogged)
        {
            User_Name.text = _player.Account_Name;
            User_Password.text = _player.Account_Password;
            User_Code.text = _player.Account_Code;
        }
    }
    void Update()
    {
        if (Start_Loading)
        {
            Loading.transform.rotation *= Quaternion.Euler(0, 0, -1);
        }
    }

    IEnumerator ControlVerrsion()
    {
        yield return new WaitForSeconds(0.1f);

        Launcher_Version.text = _player.Version_Launcher;

        // DownloadAndUpdate sets New_Launcher just before it quits, so this branch runs on the
        // first start after an update was unpacked.
        if (_player.New_Launcher)
        {
            if (!Directory.Exists(_player.Initial_Path))
            {
                Directory.CreateDirectory(_player.Initial_Path);
            }

            int Total_Files = Directory.GetFiles(Temp_Path + "/VelraRix-Test", "*.*", SearchOption.AllDirectories).Length;
            Progress_Bar.maxValue = Total_Files;

            int Copied_Files = 0;

            foreach (var file in Directory.GetFiles(Temp_Path + "/VelraRix-Test"))
            {
                string destFile = Path.Combine(_player.Initial_Path, Path.GetFileName(file));
                File.Copy(file, destFile, true);

                Copied_Files++;
                Progress_Bar.value = Copied_Files;
                Kb.text = "Download : " + Copied_Files + " / " + Total_Files;

                yield return null;
            }

            // Recreates the source folder tree under Initial_Path first, because File.Copy does
            // not create missing directories.
            foreach (var dir in Directory.GetDirectories(Temp_Path + "/VelraRix-Test", "*", SearchOption.AllDirectories))
            {
                // Maps a source path onto the destination by swapping the prefix; for example,
                // Temp_Path/VelraRix-Test/Data/x becomes Initial_Path/Data/x.
                Directory.CreateDirectory(dir.Replace(Temp_Path + "/VelraRix-Test", _player.Initial_Path));
            }

            foreach (var file in Directory.GetFiles(Temp_Path + "/VelraRix-Test", "*.*", SearchOption.AllDirectories))
            {
                File.Copy(file, file.Replace(Temp_Path + "/VelraRix-Test", _player.Initial_Path), true);

                Copied_Files++;
                Progress_Bar.value = Copied_Files;
                Kb.text = "Download : " + Copied_Files + " / " + Total_Files;

                yield return null;
            }

            // The flag is cleared and saved before relaunching, so the next start takes the
            // version-check branch instead of copying again.
            _player.New_Launcher = false;
            _player.SavePlayer();

            System.Diagnostics.Process.Start(Path.Combine(_player.Initial_Path, "RMLauncher.bat"));
            Application.Quit();
        }
        else
        {
            // On a normal start, leftovers of an earlier download are removed;
            // ZipFile.ExtractToDirectory in DownloadAndUpdate throws if a file it extracts already
            // exists.
            if (Directory.Exists(Temp_Path))
            {
                Directory.Delete(Temp_Path, true);
            }

            StartCoroutine(CheckVersion());
        }
    }
    IEnumerator CheckVersion()
    {
        UnityWebRequest versionRequest = UnityWebRequest.Get(Version_Url);
        yield return versionRequest.SendWebRequest();

        if (versionRequest.result != UnityWebRequest.Result.Success)
        {
            Kb.text = versionRequest.error;
            yield break;
        }

        // The version file is itself a zip held in memory; every .txt entry is read, and the last
        // one read wins.
        using (MemoryStream versionZipStream = new MemoryStream(versionRequest.downloadHandler.data))
        using (ZipArchive versionArchive = new ZipArchive(versionZipStream))
        {
            foreach (ZipArchiveEntry entry in versionArchive.Entries)
            {
                if (entry.FullName.EndsWith(".txt", System.StringComparison.OrdinalIgnoreCase))
                {
                    using (StreamReader reader = new StreamReader(entry.Open()))
                    {
                        Latest_Version = reader.ReadToEnd().Trim();
                    }
                }
            }
        }

        // Plain string comparison: any difference, including a null Latest_Version when the
        // archive has no .txt entry, counts as a new version.
        if (Latest_Version != _player.Version_Launcher)
        {
            // Nuova versione disponibile
            New_Version.SetActive(true);
            Start_Loading = true;
        }
        else
        {
            Start_Loading = false;
            Kb.text = "Current Version.";
            Button_Games.SetActive(true);
        }
    }

    public void StartDownload()
    {
        Loading.gameObject.SetActive(true);
        StartCoroutine(DownloadAndUpdate());
    }

    IEnumerator DownloadAndUpdate()
    {
        Directory.CreateDirectory(Temp_Path);

        UnityWebRequest www = UnityWebRequest.Get(Download_Url);
        string filePath = Path.Combine(Temp_Path, "VelraRix-Test.zip");
        www.downloadHandler = new DownloadHandlerFile(filePath);
        yield return www.SendWebRequest();

        if (www.result != UnityWebRequest.Result.Success)
        {
            Kb.text = www.error;
            yield break;
        }

        // The outer archive is expected to hold a VelraRix-Test folder; two inner zips inside it
        // are then unpacked in place and deleted.
        ZipFile.ExtractToDirectory(Temp_Path + ("/VelraRix-Test.zip"), Temp_Path);

        string Program_Path = Temp_Path + ("/VelraRix-Test");
        string PathData = Temp_Path + ("/VelraRix-Test/VelraRixProgram_Data");

        ZipFile.ExtractToDirectory(Program_Path + ("/UnityDll.zip"),Program_Path);
        File.Delete(Program_Path + ("/UnityDll.zip"));

        ZipFile.ExtractToDirectory(PathData + ("/sharedassets0.assets.resS.zip"), PathData);
        File.Delete(PathData + ("/sharedassets0.assets.resS.zip"));

        // The process's working directory becomes the install target that ControlVerrsion copies
        // into on the next start, and storing Latest_Version means the next check finds no update.
        _player.Initial_Path = Directory.GetCurrentDirectory();
        _player.New_Launcher = true;
        _player.Version_Launcher = Latest_Version;
        _player.SavePlayer();

        // Quits right after starting DeleteFiles.bat from the install folder; the copy step
        // happens only on the next start.
        System.Diagnostics.Process.Start(_player.Initial_Path + "/DeleteFiles.bat");

        Application.Quit();
    }




    /// <summary>
    /// Each of these opens one inspector-set link in the default browser; Facebook, Discord and
    /// Youtube map to Social_1 through Social_3.
    /// </summary>
    public void WebSite()
    {
        Application.OpenURL(Web_Site);
    }
    public void News1()
    {
        Application.OpenURL(News_1);
    }
    public void News2()
    {
        Application.OpenURL(News_2);
    }
    public void Facebook()
    {
        Application.OpenURL(Social_1);
    }
    public void Discord()
    {
        Application.OpenURL(Social_2);
    }
    public void Youtube()
    {
        Application.OpenURL(Social_3);
    }
    public void Extra1()
    {
        Application.OpenURL(Extra_1);
    }


    private void LogIn()
    {
        // An empty saved name means no account exists, so registration is offered instead of
        // login.
        if (_player.Account_Name != "")
        {
            Login.SetActive(true);
        }
        else
        {
            RegistrerOn();
        }
    }
    public void ButtonLogin()
    {
        if (Account_Name.text == _player.Account_Name && Account_Password.text == _player.Account_Password)
        {
            // Saving first keeps the current Toogle state, which the LoadPlayer inside AfterStart
            // would otherwise replace with the stored one.
            _player.SavePlayer();
            Login.SetActive(false);
            IsLogged = true;
            AfterStart();
        }
        else
        {
            Login_Button.SetActive(false);
            Mex_Error_Account.SetActive(true);
        }
    }


    private void RegistrerOn()
    {
        Registrer.SetActive(true);
    }
    public void ButtonRegistrer()
    {
        // Random.Range with int bounds excludes the upper bound, so each digit is 0 to 8, giving
        // codes such as #3071826405.
        int Digit_1 = Random.Range(0, 9);
        int Digit_2 = Random.Range(0, 9);
        int Digit_3 = Random.Range(0, 9);
        int Digit_4 = Random.Range(0, 9);
        int Digit_5 = Random.Range(0, 9);
        int Digit_6 = Random.Range(0, 9);
        int Digit_7 = Random.Range(0, 9);
        int Digit_8 = Random.Range(0, 9);
        int Digit_9 = Random.Range(0, 9);
        int Digit_10 = Random.Range(0, 9);

        _player.Account_Code = "#" + Digit_1 + Digit_2 + Digit_3 + Digit_4 + Digit_5 + Digit_6 + Digit_7 + Digit_8 + Digit_9 + Digit_10;

        Registrer.SetActive(false);
        // The new name and password are saved before AfterStart, which reloads them and, with no
        // login yet, shows the login panel.
        _player.Account_Name = Create_Account_Name.text;
        _player.Account_Password = Create_Account_Password.text;
        _player.SavePlayer();
        AfterStart();
    }

    public void Toogle()
    {
        // Flips only the in-memory flag; it reaches disk at the next SavePlayer, such as in
        // ButtonLogin or DeleteData.
        if (_player.IsLogin)
        {
            _player.IsLogin = false;
            Image_Toogle.SetActive(false);
        }
        else
        {
            _player.IsLogin = true;
            Image_Toogle.SetActive(true);
        }
    }

    public void DeleteData()
    {
        // Deleting the file and then saving the cleared fields writes a fresh file, which the
        // LoadPlayer in AfterStart needs because SaveSystem.LoadPlayer returns null when none
        // exists.
        File.Delete(File_DataPath);
        _player.Account_Name = "";
        _player.Account_Password = "";
        _player.Account_Code = "";
        _player.IsLogin = false;
        IsLogged = false;
        _player.SavePlayer();
        AfterStart();
    }
}
