// Stand-in for Steamworks (Steamworks.NET, the Steam sign-in and store service): Steam is not running, no user is signed in, no DLC is owned and callbacks never fire.
namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }
    }

    public struct AppId_t
    {
        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }

        public override string ToString() => m_AppId.ToString();
    }

    public struct DownloadItemResult_t
    {
    }

    public static class SteamAPI
    {
        public static bool Init() => false;
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new CSteamID(0);

        public static int GetPlayerSteamLevel() => 0;
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => string.Empty;

        // No avatar: 0 is Steam's "no image" handle.
        public static int GetLargeFriendAvatar(CSteamID steamIDFriend) => 0;
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID() => new AppId_t(0);

        public static bool GetImageSize(int iImage, out uint pnWidth, out uint pnHeight)
        {
            pnWidth = 0;
            pnHeight = 0;
            return false;
        }

        /// <summary>
        /// Always false and leaves pubDest unfilled, unlike Steamworks, where it copies the image's
        /// RGBA pixels.
        /// </summary>
        public static bool GetImageRGBA(int iImage, byte[] pubDest, int nDestBufferSize) => false;
    }

    // No callback is ever registered with (or fired by) a Steam client that is not there.
    public sealed class Callback<T>
    {
    }
}
