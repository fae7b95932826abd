/*
 * Serializable news data: SteamNews holds one appnews value at its root, and NewsItems carries a
 * single item's author, title, contents, link and feed details.
 */
using System;

namespace FieldHospital
{
    [Serializable]
    internal struct NewsItems
    {
        public int appid;
        public string author;
        public string contents;
        public int date;
        public int feed_type;
        public string feedlabel;
        public string feedname;
        public string gid;
        public bool is_external_url;
        public string title;
        public string url;
    }

    [Serializable]
    internal struct SteamNews
    {
        public AppNews appnews;
    }
}
