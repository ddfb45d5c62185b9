using System;
using System.Collections;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace ProjectQuint.Library
{
    /// <summary>
    /// Loads JSON data that lives online, keeping the last good download as a cache file and an
    /// optional bundled snapshot as the last resort. A source only counts when its parser returns
    /// data; the parser returns null for unusable JSON.
    /// </summary>
    internal static class ExternalJsonDataSource
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// The cache is tried first, then the bundled JSON. Nothing usable gives Unavailable and
        /// null data.
        /// </summary>
        public static ExternalDataResult<TData> LoadLocal<TData>(
            string label,
            string cachePath,
            string bundledJson,
            Func<string, TData> parse) where TData : class
        {
            string cacheError = string.Empty;
            if (!string.IsNullOrWhiteSpace(cachePath) && File.Exists(cachePath))
            {
                try
                {
                    string json = File.ReadAllText(cachePath);
                    TData data = parse(json);
                    if (data != null)
                    {
                        return new ExternalDataResult<TData>
                        {
                            Data = data,
                            Origin = ExternalDataOrigin.Cache,
                            Status = label + " loaded from cache",
                            RawJson = json
                        };
                    }
                    cacheError = "cached data is unusable";
                }
                catch (Exception error)
                {
                    cacheError = error.Message;
                }
            }

            if (!string.IsNullOrWhiteSpace(bundledJson))
            {
                try
                {
                    TData data = parse(bundledJson);
                    if (data != null)
                    {
                        return new ExternalDataResult<TData>
                        {
                            Data = data,
                            Origin = ExternalDataOrigin.BundledSnapshot,
                            Status = label + " loaded from bundled snapshot",
                            RawJson = bundledJson
                        };
                    }
                }
                catch (Exception error)
                {
                    cacheError = string.IsNullOrEmpty(cacheError) ? error.Message : cacheError;
                }
            }

            return new ExternalDataResult<TData>
            {
                Origin = ExternalDataOrigin.Unavailable,
                Status = string.IsNullOrEmpty(cacheError)
                    ? label + " unavailable"
                    : label + " unavailable (" + cacheError + ")"
            };
        }

        /// <summary>
        /// Downloads the URL across frames. Usable data is written to the cache and reported as
        /// Network; a failed or unusable download falls back to LoadLocal, with the reason in the
        /// status. The callback always runs once.
        /// </summary>
        public static IEnumerator LoadOnline<TData>(
            string label,
            string url,
            string cachePath,
            string bundledJson,
            Func<string, TData> parse,
            Action<ExternalDataResult<TData>> completed) where TData : class
        {
            Task<string> download = Download(url);
            while (!download.IsCompleted)
            {
                yield return null;
            }

            string failure;
            if (download.Status == TaskStatus.RanToCompletion)
            {
                string json = download.Result;
                TData data = null;
                failure = string.Empty;
                try
                {
                    data = parse(json);
                }
                catch (Exception error)
                {
                    failure = error.Message;
                }

                if (data != null)
                {
                    WriteCache(cachePath, json);
                    completed?.Invoke(new ExternalDataResult<TData>
                    {
                        Data = data,
                        Origin = ExternalDataOrigin.Network,
                        Status = label + " updated online",
                        RawJson = json
                    });
                    yield break;
                }

                if (string.IsNullOrEmpty(failure))
                {
                    failure = "downloaded data is unusable";
                }
            }
            else
            {
                failure = download.Exception?.GetBaseException().Message ?? "download cancelled";
            }

            ExternalDataResult<TData> local = LoadLocal(label, cachePath, bundledJson, parse);
            local.Status = local.Status + "  //  online refresh failed: " + failure;
            completed?.Invoke(local);
        }

        private static async Task<string> Download(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new InvalidOperationException("No URL is configured.");
            }
            return await Client.GetStringAsync(url).ConfigureAwait(false);
        }

        /// <summary>
        /// Written through a temporary file, so a failed write keeps the previous cache. A write
        /// failure never fails the load that just succeeded.
        /// </summary>
        private static void WriteCache(string cachePath, string json)
        {
            if (string.IsNullOrWhiteSpace(cachePath))
            {
                return;
            }

            try
            {
                string directory = Path.GetDirectoryName(cachePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                string temporary = cachePath + ".tmp";
                File.WriteAllText(temporary, json, new UTF8Encoding(false));
                File.Move(temporary, cachePath, overwrite: true);
            }
            catch (Exception error)
            {
                UnityEngine.Debug.LogWarning($"[ProjectQuint Library] Could not cache '{cachePath}': {error.Message}");
            }
        }
    }
}
