/*
 * Each frame, shows Mex_Connection and disables the Player and Launcher components while the
 * device reports no network, and reverses both once any connection is reported.
 */
using UnityEngine;

public class Controls : MonoBehaviour
{
    private Player _player;
    public GameObject Player_Target;
    private Launcher _launcher;
    public GameObject Launcher_Target;

    public GameObject Mex_Connection;

    void Start()
    {
        _player = Player_Target.GetComponent<Player>();
        _launcher = Launcher_Target.GetComponent<Launcher>();
    }

    void Update()
    {
        // Disabling a component stops its Update, but coroutines it has already started keep
        // running.
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            Mex_Connection.SetActive(true);


            _player.enabled = false;
            _launcher.enabled = false;
        }
        else
        {
            Mex_Connection.SetActive(false);

            _player.enabled = true;
            _launcher.enabled = true;
        }
    }
}
