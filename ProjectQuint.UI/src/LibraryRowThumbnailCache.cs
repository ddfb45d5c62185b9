/*
 * Caches small row thumbnails, keyed by resolved image path. Resolve turns a song into an image
 * path, or a default sentinel path when none resolves. Request answers at once from the cache, or
 * records the callback and queues the path. Pump starts at most two coroutine loads at a time.
 * Each finished Load shrinks the image, notifies the waiting callbacks, evicts the least recently
 * used idle entries above forty, and pumps again. After Dispose, cached textures are destroyed and
 * later requests get an empty path and a null texture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ProjectQuint.Infrastructure.Images;
using ProjectQuint.Library;
using UnityEngine;

namespace ProjectQuint.UI
{
    internal sealed class LibraryRowThumbnailCache : IDisposable
    {
        private const int Capacity = 40;
        private const int MaximumConcurrentLoads = 2;
        private const int MaximumEdge = 128;
        private const string DefaultJacketPath = "projectquint://default-jacket";
        private readonly ThumbnailCoroutineHost _host;
        private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
        private readonly Queue<Entry> _queue = new();
        private int _activeLoads;
        private int _accessSequence;
        private bool _disposed;

        public LibraryRowThumbnailCache(GameObject owner)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            // Coroutines need a MonoBehaviour, so an empty private component is attached to the
            // owner to run the loads.
            _host = owner.AddComponent<ThumbnailCoroutineHost>();
        }

        public string Resolve(SongLibraryEntry song)
        {
            if (_disposed || song == null) return string.Empty;
            string raw = ResolvePath(song);
            // The sentinel path is answered in Request with the shared default texture, so it is
            // never loaded or cached.
            return string.IsNullOrEmpty(raw) ? DefaultJacketPath : raw;
        }

        public void Request(string path, System.Action<string, Texture2D> completed)
        {
            if (_disposed || string.IsNullOrEmpty(path))
            {
                // The callback still fires here, with an empty path and a null texture.
                completed?.Invoke(string.Empty, null);
                return;
            }
            if (string.Equals(path, DefaultJacketPath, StringComparison.Ordinal))
            {
                completed?.Invoke(path, DefaultJacketProvider.Texture);
                return;
            }

            // An entry exists from its first request, before any texture arrives, so pending paths
            // count toward the capacity.
            if (!_entries.TryGetValue(path, out Entry entry))
            {
                entry = new Entry(path);
                _entries.Add(path, entry);
            }
            // Pre-increment gives each touch a larger stamp. For requests A, B, A, A ends at 3 and
            // B at 2, so B is evicted first.
            entry.LastAccess = ++_accessSequence;
            if (entry.Texture != null)
            {
                completed?.Invoke(path, entry.Texture);
                return;
            }
            // A delegate already waiting on this path is not added twice. Equality follows
            // delegate rules, so separate lambdas count as different.
            if (completed != null && !entry.Callbacks.Contains(completed)) entry.Callbacks.Add(completed);
            // An entry that is already queued or loading only gains the callback here.
            if (!entry.Queued && !entry.Loading)
            {
                entry.Queued = true;
                _queue.Enqueue(entry);
                Pump();
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _queue.Clear();
            foreach (Entry entry in _entries.Values)
            {
                entry.Callbacks.Clear();
                BmsImageLoader.DestroyTexture(entry.Texture);
                entry.Texture = null;
            }
            _entries.Clear();
        }

        private void Pump()
        {
            if (_disposed || _host == null) return;
            while (_activeLoads < MaximumConcurrentLoads && _queue.Count > 0)
            {
                Entry entry = _queue.Dequeue();
                // Entries that are already loading or already have a texture are dropped from the
                // queue without taking a load slot.
                if (entry.Loading || entry.Texture != null) continue;
                entry.Queued = false;
                entry.Loading = true;
                _activeLoads++;
                _host.StartCoroutine(Load(entry));
            }
        }

        private IEnumerator Load(Entry entry)
        {
            Texture2D decoded = null;
            // The texture arrives through the callback and may stay null. The last argument lets
            // the loader see disposal.
            yield return BmsImageLoader.Load(entry.Path, texture => decoded = texture, () => _disposed);
            _activeLoads = Math.Max(0, _activeLoads - 1);
            entry.Loading = false;
            // After Dispose the entry is gone from the dictionary, so the decoded texture is
            // destroyed rather than stored.
            if (_disposed)
            {
                BmsImageLoader.DestroyTexture(decoded);
                yield break;
            }
            // If decoding gave null, callbacks receive null and a later Request for this path
            // queues it again.
            entry.Texture = Reduce(decoded);
            entry.LastAccess = ++_accessSequence;
            for (int i = 0; i < entry.Callbacks.Count; i++) entry.Callbacks[i]?.Invoke(entry.Path, entry.Texture);
            entry.Callbacks.Clear();
            // Eviction runs after the stamp above, so the texture that just arrived is the most
            // recent entry and is kept.
            Evict();
            Pump();
        }

        private void Evict()
        {
            // Only idle entries can go. If every entry is queued or loading, the loop stops and
            // the count can stay above Capacity.
            while (_entries.Count > Capacity)
            {
                Entry oldest = null;
                foreach (Entry entry in _entries.Values)
                {
                    if (entry.Loading || entry.Queued) continue;
                    if (oldest == null || entry.LastAccess < oldest.LastAccess) oldest = entry;
                }
                if (oldest == null) return;
                _entries.Remove(oldest.Path);
                BmsImageLoader.DestroyTexture(oldest.Texture);
                oldest.Texture = null;
                oldest.Callbacks.Clear();
            }
        }

        private static string ResolvePath(SongLibraryEntry song)
        {
            // Priority is ThumbnailFile, then the metadata StageFile, then BackBmp. The chosen
            // name is resolved against the chart path.
            string image = !string.IsNullOrWhiteSpace(song.ThumbnailFile)
                ? song.ThumbnailFile
                : !string.IsNullOrWhiteSpace(song.Metadata?.StageFile)
                    ? song.Metadata.StageFile
                    : song.Metadata?.BackBmp;
            return BmsResourceResolver.ResolveImage(song.ChartPath, image);
        }

        private static Texture2D Reduce(Texture2D source)
        {
            if (source == null) return null;
            int largest = Math.Max(source.width, source.height);
            if (largest <= MaximumEdge) return source;
            // Example: 512x256 gives a scale of 0.25 and a 128x64 result. For 1000x2, the height
            // rounds to 0 and is raised to 1.
            float scale = MaximumEdge / (float)largest;
            int width = Math.Max(1, Mathf.RoundToInt(source.width * scale));
            int height = Math.Max(1, Mathf.RoundToInt(source.height * scale));
            RenderTexture renderTexture = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The previously active render target is restored in the finally block, so callers
            // keep their own rendering state.
            RenderTexture previous = RenderTexture.active;
            try
            {
                Graphics.Blit(source, renderTexture);
                RenderTexture.active = renderTexture;
                var reduced = new Texture2D(width, height, TextureFormat.RGBA32, false);
                reduced.name = "BMS Row Thumbnail " + source.name;
                reduced.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                reduced.Apply(false, true);
                // The full-size source is destroyed once the copy is read, and only the reduced
                // texture is cached.
                BmsImageLoader.DestroyTexture(source);
                return reduced;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(renderTexture);
            }
        }

        private sealed class Entry
        {
            public Entry(string path)
            {
                Path = path;
            }

            public string Path { get; }
            public Texture2D Texture;
            public bool Queued;
            public bool Loading;
            public int LastAccess;
            public readonly List<Action<string, Texture2D>> Callbacks = new(2);
        }

        /// <summary>
        /// This holds no logic and only serves as the owner of the load coroutines.
        /// </summary>
        private sealed class ThumbnailCoroutineHost : MonoBehaviour { }
    }
}
