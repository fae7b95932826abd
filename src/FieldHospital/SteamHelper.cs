/*
 * Fetches data from Steam: the local user's large avatar, turned into a Unity sprite, and the
 * running app's latest news item from the Steam Web API, stored in static fields. GetNewsData is a
 * coroutine, so the news fields stay unset until a request succeeds.
 */
using System.Collections;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;
using Base;

namespace FieldHospital
{
    public static class SteamHelper
    {
        /// <summary>
        /// Filled by GetNewsData from the first news item; a failed request leaves earlier values
        /// in place.
        /// </summary>
        public static string NewsTitle;
        public static string NewsContents;
        public static string NewsLink;
        public static int NewsDate;

        /// <summary>
        /// Returns null when Steam reports no usable avatar image. The sprite covers the whole
        /// texture, with its pivot at the bottom-left corner.
        /// </summary>
        public static Sprite GetAvatarSprite()
        {
            Texture2D avatar = GetAvatar(SteamUser.GetSteamID(), out uint width, out uint height);
            if (avatar == null)
                return null;
            return Sprite.Create(avatar, new Rect(0, 0, width, height), Vector2.zero);
        }

        private static Texture2D GetAvatar(CSteamID id, out uint width, out uint height)
        {
            int avatarHandle = SteamFriends.GetLargeFriendAvatar(id);
            Texture2D texture = null;
            if (SteamUtils.GetImageSize(avatarHandle, out width, out height) && width > 0 && height > 0)
            {
                // Steam gives 4 bytes per pixel in RGBA order, so a 64x64 image needs 64*64*4 =
                // 16384 bytes.
                byte[] avatarBytes = new byte[(int)(width * height) * 4];

                SteamUtils.GetImageRGBA(avatarHandle, avatarBytes, (int)(width * height) * 4);

                // RGBA32 with no mipmaps matches the raw byte layout, so LoadRawTextureData can
                // take the buffer as is. Apply then uploads it.
                texture = new Texture2D((int)width, (int)height, TextureFormat.RGBA32, false, false);

                texture.LoadRawTextureData(avatarBytes);
                texture.Apply();
            }
            return texture;
        }

        public static IEnumerator GetNewsData()
        {
            // The query asks for one news item for the running app's ID. The using block disposes
            // the request after its result is read.
            using(var www = UnityWebRequest.Get("https://api.steampowered.com/ISteamNews/GetNewsForApp/v2/?appid=" + SteamUtils.GetAppID().ToString() + "&count=1"))
            {
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success)
                {
                    SteamNews news = JsonUtility.FromJson<SteamNews>(www.downloadHandler.text);
                    NewsTitle = news.appnews.newsitems[0].title;
                    NewsContents = news.appnews.newsitems[0].contents;
                    NewsLink = news.appnews.newsitems[0].url;
                    NewsDate = news.appnews.newsitems[0].date;
                }
            }
        }
    }
}
