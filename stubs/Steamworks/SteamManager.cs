// Stand-in for SteamManager (the Steamworks.NET helper component, global namespace): Steam does not start, so it never initializes and no chapter DLC is installed.
using Steamworks;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    public static bool Initialized { get; private set; }

    private void Awake()
    {
        Initialized = SteamAPI.Init();
    }

    // Chapter DLC ownership comes from Steam; without Steam nothing is owned.
    public static bool IsDLCInstalled(string chapter)
    {
        return false;
    }
}
