/*
 * Fetches news.json from the update server's base URL and turns it into a NewsFeed for the
 * launcher window. Load makes one Http.Get call with a 10 s timeout and two attempts, and accepts
 * only a non-empty 200 body. It then parses the JSON and copies the four string fields of each
 * item. Every failure sets Error and logs a warning instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PelnoVio.Launcher4
{
    /// <summary>Одна новость ленты.</summary>
    public class NewsItem
    {
        public string Date = "";
        public string Tag = "";
        public string Title = "";
        public string Text = "";
    }

    /// <summary>Лента новостей; при ошибке Items пуст, а Error говорит почему.</summary>
    public class NewsFeed
    {
        public string Updated = "";
        public string Link = "";
        public string Error;
        public readonly List<NewsItem> Items = new List<NewsItem>();
    }

    /// <summary>
    /// Новости с сервера обновлений: news.json рядом с components.json.
    /// { "updated": "...", "link": "...", "items": [ { "date", "tag", "title", "text" } ] }
    /// </summary>
    public static class News
    {
        /// <summary>Never throws; a failure is reported in NewsFeed.Error.</summary>
        public static NewsFeed Load(Config cfg)
        {
            var feed = new NewsFeed();
            try
            {
                // No ETag is sent, so the server has no reason to answer 304. With retries = 2, a
                // lost connection or a 5xx is tried once more after a 1 s pause.
                HttpResult r = Http.Get(Config.CombineUrl(cfg.BaseUrl, "news.json"), null, 10000, 2);
                if (r.Status != 200 || r.Data == null || r.Data.Length == 0)
                {
                    // The transport or HTTP error text is used when Http.Get set one. Otherwise
                    // the status is shown; for example, a 200 with an empty body gives "(HTTP
                    // 200)".
                    feed.Error = "новости недоступны" + (string.IsNullOrEmpty(r.Error) ? " (HTTP " + r.Status + ")" : ": " + r.Error);
                    Log.Warn(feed.Error);
                    return feed;
                }
                var o = J.Obj(J.Parse(Encoding.UTF8.GetString(r.Data)));
                feed.Updated = J.Str(o, "updated", "");
                feed.Link = J.Str(o, "link", "");
                foreach (object x in J.Arr(o, "items"))
                {
                    var one = x as Dictionary<string, object>;
                    // Entries that are not JSON objects are skipped, so one bad entry does not
                    // discard the whole feed.
                    if (one == null) continue;
                    var it = new NewsItem();
                    it.Date = J.Str(one, "date", "");
                    it.Tag = J.Str(one, "tag", "");
                    it.Title = J.Str(one, "title", "");
                    it.Text = J.Str(one, "text", "");
                    feed.Items.Add(it);
                }
                Log.Info("новости: " + feed.Items.Count + " шт., обновлено " + feed.Updated);
            }
            catch (Exception ex)
            {
                feed.Error = "новости не прочитаны: " + ex.Message;
                // Clearing the list ensures that a parse error partway through never leaves a
                // partial set of items alongside Error.
                feed.Items.Clear();
                Log.Warn(feed.Error);
            }
            return feed;
        }
    }
}
