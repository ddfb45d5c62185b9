/*
 * Loads a chart's background visuals and plays them on three tracks (base, overlay and poor), each
 * driven by song time. Load is a coroutine that clears earlier state and splits the chart's visual
 * events by layer. It then resolves each distinct resource id into one shared dictionary entry: a
 * native video, a transcoded video, a decoded image, or a missing or unsupported marker. Finally
 * it asks each track to prepare its first playable video. During play, BeginPlayback resets the
 * tracks, Update moves each track's event cursor and video clock forward, and TriggerPoor opens a
 * short window in which the poor track is visible. Pause, Resume, Stop, Clear and Dispose pass
 * through to every track in a fixed order.
 */
#nullable enable

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ProjectQuint.Core.Charts;
using ProjectQuint.Library;
using UnityEngine;
using UnityEngine.Video;

namespace ProjectQuint.Video
{
    internal sealed partial class BmsBgaSystem : IDisposable
    {
        /// <summary>
        /// Length of the poor window. A trigger at song time 10.0 keeps the poor layer visible
        /// until 10.75, and a second trigger at 10.5 pushes the end to 11.25.
        /// </summary>
        internal const double PoorDisplaySeconds = 0.75d;
        /// <summary>
        /// PrepareFirstVideo waits at most this many real seconds. After that, loading moves on,
        /// and a preparation that finishes later is still handled by OnPrepareCompleted.
        /// </summary>
        private const double PrepareTimeoutSeconds = 12d;

        /// <summary>
        /// Unsupported and Missing entries carry only a status text, with no path and no texture.
        /// </summary>
        private enum BgaResourceKind { Image, Video, Unsupported, Missing }

        /// <summary>
        /// One resolved #BMP entry, shared by every track through the system's dictionary. It owns
        /// its textures, and they are destroyed when Clear disposes the entry.
        /// </summary>
        private sealed class BgaResource : IDisposable
        {
            private BgaResource(BgaResourceKind kind, string path, Texture2D? baseTexture, Texture2D? overlayTexture, string status)
            {
                Kind = kind;
                Path = path;
                BaseTexture = baseTexture;
                OverlayTexture = overlayTexture;
                Status = status;
            }

            public BgaResourceKind Kind { get; }
            public string Path { get; }
            public Texture2D? BaseTexture { get; }
            public Texture2D? OverlayTexture { get; }
            public string Status { get; }
            /// <summary>
            /// The base layer always gets the unkeyed texture. Overlay and poor prefer the
            /// chroma-keyed copy and fall back to the base texture when no keyed copy was made.
            /// </summary>
            public Texture? TextureFor(PlayableVisualLayer layer) =>
                layer != PlayableVisualLayer.Base ? OverlayTexture ?? BaseTexture : BaseTexture;

            public void Dispose()
            {
                if (BaseTexture != null)
                    DestroyUnityObject(BaseTexture);
                // The reference check stops one texture from being destroyed twice when both
                // properties point to the same object.
                if (OverlayTexture != null && OverlayTexture != BaseTexture)
                    DestroyUnityObject(OverlayTexture);
            }

            public static BgaResource Image(string path, Texture2D texture, Texture2D? overlayTexture)
                => new(BgaResourceKind.Image, path, texture, overlayTexture, string.Empty);
            public static BgaResource Video(string path) => new(BgaResourceKind.Video, path, null, null, string.Empty);
            public static BgaResource Unsupported(string status) => new(BgaResourceKind.Unsupported, string.Empty, null, null, status);
            public static BgaResource Missing(string status) => new(BgaResourceKind.Missing, string.Empty, null, null, status);
        }

        private sealed partial class BgaTrack : IDisposable
        {
            /// <summary>
            /// Chooses which texture variant of an image resource this track shows.
            /// </summary>
            private readonly PlayableVisualLayer _layer;
            /// <summary>
            /// Owned and filled by the outer system. Load adds entries after the track is built, so
            /// lookups must happen at activation time rather than in the constructor.
            /// </summary>
            private readonly Dictionary<string, BgaResource> _resources;
            private readonly VideoPlayer _player;
            private readonly List<PlayableVisualEvent> _events = new List<PlayableVisualEvent>();
            /// <summary>
            /// Cursor into the time-sorted _events list. Events at or before the current song time
            /// are consumed once per playback, and BeginPlayback or Stop resets the cursor.
            /// </summary>
            private int _nextEventIndex;
            private BgaResource? _activeResource;
            /// <summary>
            /// Song time at which the active resource started. The video position is the song time
            /// minus this value.
            /// </summary>
            private double _activeEventTime;
            /// <summary>
            /// Last song time seen. It lets a video be placed correctly when playback starts from
            /// the prepare callback or from Resume, which have no song time of their own.
            /// </summary>
            private double _lastSongTime;
            /// <summary>
            /// _pendingPath is the path most recently requested for preparation. It is copied here
            /// only when preparation completes, and a video frame is shown only while this path
            /// matches the active resource's path.
            /// </summary>
            private string _preparedPath = string.Empty;
            private string _pendingPath = string.Empty;
            private bool _preparing;
            private bool _requestedVisible;
            private bool _paused;

            /// <summary>
            /// Each track adds its own VideoPlayer to the shared owner, so the owner ends up with
            /// three players, one per layer.
            /// </summary>
            public BgaTrack(GameObject owner, PlayableVisualLayer layer, Dictionary<string, BgaResource> resources)
            {
                _layer = layer;
                _resources = resources;

                _player = owner.AddComponent<VideoPlayer>();
                _player.playOnAwake = false;
                _player.isLooping = false;
                _player.waitForFirstFrame = true;
                _player.skipOnDrop = true;
                _player.audioOutputMode = VideoAudioOutputMode.None;
                // With APIOnly the frame is read from _player.texture. With ExternalTime the video
                // clock follows the externalReferenceTime that Advance and StartPreparedPlayback
                // write.
                _player.renderMode = VideoRenderMode.APIOnly;
                _player.timeReference = VideoTimeReference.ExternalTime;
                // Both handlers are unsubscribed in Dispose before the player is destroyed.
                _player.prepareCompleted += OnPrepareCompleted;
                _player.errorReceived += OnVideoError;
            }

            public string Status { get; private set; } = string.Empty;

            public int EventCount => _events.Count;

            /// <summary>
            /// Returns null when the track is hidden or no event has been activated. Images return
            /// their layer's variant. Videos return a frame only once the active path is prepared,
            /// so a frame left over from a previous video is not shown while the new one prepares.
            /// </summary>
            public Texture? CurrentTexture =>
                _requestedVisible && _activeResource != null
                    ? _activeResource.Kind == BgaResourceKind.Image
                        ? _activeResource.TextureFor(_layer)
                        : _activeResource.Kind == BgaResourceKind.Video && _player.isPrepared
                          && string.Equals(_preparedPath, _activeResource.Path, StringComparison.Ordinal)
                            ? _player.texture
                            : null
                    : null;

            public void SetEvents(IEnumerable<PlayableVisualEvent> events)
            {
                _events.Clear();
                // OrderBy is stable, so events with equal times keep their chart order. Advance
                // activates them in sequence, so the last of them in chart order is the one left
                // active.
                _events.AddRange(events.OrderBy(item => item.Time));
            }

            /// <summary>
            /// Finds the earliest event whose resource resolved to a video and starts preparing it,
            /// unless the compatibility check rejects the path. It then yields once per frame until
            /// preparation ends, the timeout passes, or cancellation is requested.
            /// </summary>
            public IEnumerator PrepareFirstVideo(Action<string> progress, Func<bool>? cancellationRequested)
            {
                PlayableVisualEvent? firstVideo = _events.FirstOrDefault(item =>
                    _resources.TryGetValue(item.ResourceId, out var resource) &&
                    resource is { Kind: BgaResourceKind.Video });
                if (firstVideo == null)
                    yield break;

                BgaResource resource = _resources[firstVideo.ResourceId];
                if (!BgaVideoCompatibility.IsNativeSupported(resource.Path, Application.platform))
                    yield break;

                progress?.Invoke("Preparing first BGA video  //  " + Path.GetFileName(resource.Path));
                BeginPrepare(resource.Path);

                double startedAt = Time.realtimeSinceStartup;
                while (_preparing &&
                       Time.realtimeSinceStartup - startedAt < PrepareTimeoutSeconds)
                {
                    // On cancellation the player is stopped before the coroutine exits.
                    if (cancellationRequested?.Invoke() == true)
                    {
                        _player.Stop();
                        yield break;
                    }
                    yield return null;
                }
            }

            /// <summary>
            /// Resets the cursor and visibility but keeps _preparedPath, so a video prepared during
            /// loading can start without being prepared again.
            /// </summary>
            public void BeginPlayback()
            {
                _nextEventIndex = 0;
                _activeResource = null;
                _activeEventTime = 0d;
                _lastSongTime = 0d;
                _requestedVisible = false;
                _paused = false;
                Status = string.Empty;
                if (_player.isPlaying)
                    _player.Pause();
            }

            /// <summary>
            /// Hands every event with Time up to songTime to Activate, in order. With events at
            /// 1.0, 2.0 and 3.0 and songTime 2.5, one call activates the first two and leaves the
            /// cursor at index 2. Visibility is then applied, and the clock of a matching prepared
            /// video is advanced.
            /// </summary>
            public void Advance(double songTime, bool visible)
            {
                _lastSongTime = songTime;
                while (_nextEventIndex < _events.Count && _events[_nextEventIndex].Time <= songTime)
                    Activate(_events[_nextEventIndex++], visible);

                SetVisible(visible);
                if (!_requestedVisible || _activeResource?.Kind != BgaResourceKind.Video || !_player.isPrepared ||
                    !string.Equals(_preparedPath, _activeResource.Path, StringComparison.Ordinal))
                    return;
                // With the event at 10.0 and songTime 12.5, the reference time is 2.5. Math.Max
                // clamps to zero whenever songTime falls below the event time.
                _player.externalReferenceTime = Math.Max(0d, songTime - _activeEventTime);
            }

            /// <summary>
            /// Replays the current resource from its beginning by moving the event time to now.
            /// Nothing happens if no event has been activated yet.
            /// </summary>
            public void ShowFromStart(double songTime)
            {
                _lastSongTime = songTime;
                if (_activeResource == null)
                    return;
                _activeEventTime = songTime;
                SetVisible(true, restartVideo: true);
            }

            /// <summary>
            /// The _paused flag stops SetVisible and OnPrepareCompleted from starting playback
            /// until Resume clears it.
            /// </summary>
            public void Pause()
            {
                _paused = true;
                if (_player.isPlaying)
                    _player.Pause();
            }

            /// <summary>
            /// Playback restarts only for a visible, prepared video whose path matches.
            /// StartPreparedPlayback seeks it to _lastSongTime minus _activeEventTime.
            /// </summary>
            public void Resume(double songTime)
            {
                _paused = false;
                _lastSongTime = songTime;
                if (_requestedVisible && _activeResource?.Kind == BgaResourceKind.Video && _player.isPrepared &&
                    string.Equals(_preparedPath, _activeResource.Path, StringComparison.Ordinal))
                    StartPreparedPlayback();
            }

            /// <summary>
            /// Clears _preparedPath, so showing a video again needs a new preparation. The event
            /// list is kept, so playback can be started again without reloading.
            /// </summary>
            public void Stop()
            {
                _player.Stop();
                _nextEventIndex = 0;
                _activeResource = null;
                _preparedPath = string.Empty;
                _pendingPath = string.Empty;
                _preparing = false;
                _requestedVisible = false;
                _paused = false;
                Status = string.Empty;
            }

            public void ClearEvents() => _events.Clear();

            public void Dispose()
            {
                _player.prepareCompleted -= OnPrepareCompleted;
                _player.errorReceived -= OnVideoError;
                _player.Stop();
                if (_player != null)
                    DestroyUnityObject(_player);
            }

            /// <summary>
            /// Without an active resource the track is forced hidden. Images only record the flag.
            /// A hidden video pauses. A visible video either starts, if its path is prepared, or
            /// has its path passed to BeginPrepare.
            /// </summary>
            private void SetVisible(bool visible, bool restartVideo = false)
            {
                if (_activeResource == null)
                {
                    _requestedVisible = false;
                    return;
                }

                bool visibleChanged = _requestedVisible != visible;
                _requestedVisible = visible;
                if (_activeResource.Kind != BgaResourceKind.Video)
                    return;

                if (!visible)
                {
                    if (_player.isPlaying)
                        _player.Pause();
                    return;
                }

                if (_player.isPrepared && string.Equals(_preparedPath, _activeResource.Path, StringComparison.Ordinal))
                {
                    // Playback restarts only when not paused and one of three things holds: a
                    // restart was asked for, the track has just become visible, or the player is
                    // not already playing. This avoids seeking a running video every frame.
                    if (!_paused && (restartVideo || visibleChanged || !_player.isPlaying))
                        StartPreparedPlayback();
                }
                else
                    BeginPrepare(_activeResource.Path);
            }

            /// <summary>
            /// Raised by the VideoPlayer. It commits the pending path as prepared and starts
            /// playback only if the track still wants that same video visible and is not paused.
            /// Otherwise the prepared video waits for SetVisible or Resume.
            /// </summary>
            private void OnPrepareCompleted(VideoPlayer source)
            {
                _preparing = false;
                _preparedPath = _pendingPath;
                Status = string.Empty;
                if (_requestedVisible && !_paused && _activeResource != null &&
                    string.Equals(_activeResource.Path, _preparedPath, StringComparison.Ordinal))
                    StartPreparedPlayback();
            }

            /// <summary>
            /// Seeks both the player time and the external clock to the offset inside the active
            /// event. For example, _lastSongTime 30 and _activeEventTime 28 start the video 2
            /// seconds in.
            /// </summary>
            private void StartPreparedPlayback()
            {
                double time = Math.Max(0d, _lastSongTime - _activeEventTime);
                _player.time = time;
                _player.externalReferenceTime = time;
                _player.Play();
                Status = string.Empty;
            }

            private BgaResource? Resource(PlayableVisualEvent item) =>
                _resources.TryGetValue(item.ResourceId, out var resource) ? resource : null;
        }

        /// <summary>
        /// The ordinal comparer makes ids match exactly and case-sensitively, so "0A" and "0a" are
        /// separate entries.
        /// </summary>
        private readonly Dictionary<string, BgaResource> _resources = new(StringComparer.Ordinal);
        private readonly BgaTrack _baseTrack;
        private readonly BgaTrack _layerTrack;
        private readonly BgaTrack _poorTrack;
        /// <summary>
        /// Negative infinity means no poor window is open, because every song time compares as
        /// outside it.
        /// </summary>
        private double _poorVisibleUntil = double.NegativeInfinity;
        private string _loadStatus = string.Empty;

        /// <summary>
        /// All three tracks share one dictionary, so a resource loaded once serves every layer that
        /// refers to it.
        /// </summary>
        public BmsBgaSystem(GameObject owner)
        {
            _baseTrack = new BgaTrack(owner, PlayableVisualLayer.Base, _resources);
            _layerTrack = new BgaTrack(owner, PlayableVisualLayer.Overlay, _resources);
            _poorTrack = new BgaTrack(owner, PlayableVisualLayer.Poor, _resources);
        }
        public Texture? CurrentTexture => CurrentBaseTexture;
        public Texture? CurrentBaseTexture => _baseTrack.CurrentTexture;
        public Texture? CurrentLayerTexture => _layerTrack.CurrentTexture;
        public Texture? CurrentPoorTexture => _poorTrack.CurrentTexture;
        public int BaseEventCount => _baseTrack.EventCount;
        public int LayerEventCount => _layerTrack.EventCount;
        public int PoorEventCount => _poorTrack.EventCount;
        public int StaticImageCount => _resources.Values.Count(resource => resource.Kind == BgaResourceKind.Image);
        public int VideoCount => _resources.Values.Count(resource => resource.Kind == BgaResourceKind.Video);
        /// <summary>
        /// When _loadStatus is blank, the non-blank track statuses are joined with " // " and
        /// duplicates are dropped. For example, base "X", overlay "" and poor "X" produce just "X".
        /// </summary>
        public string Status => string.IsNullOrWhiteSpace(_loadStatus)
            ? string.Join(" // ", new[] { _baseTrack.Status, _layerTrack.Status, _poorTrack.Status }.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct())
            : _loadStatus;

        public IEnumerator Load(PlayableChart? chart, Action<string>? progress = null, Func<bool>? cancellationRequested = null)
        {
            // Clearing first destroys the textures and player state left from the previous chart
            // before anything new loads.
            Clear();
            if (chart == null)
                yield break;

            if (cancellationRequested?.Invoke() == true)
                yield break;

            _baseTrack.SetEvents(chart.VisualEvents.Where(item => item.Layer == PlayableVisualLayer.Base));
            _layerTrack.SetEvents(chart.VisualEvents.Where(item => item.Layer == PlayableVisualLayer.Overlay));
            _poorTrack.SetEvents(chart.VisualEvents.Where(item => item.Layer == PlayableVisualLayer.Poor));
            // A chart with no visual events leaves everything empty and loads nothing.
            if (BaseEventCount + LayerEventCount + PoorEventCount == 0)
                yield break;

            // Distinct ids in ordinal order give a deterministic load order and a stable "n/total"
            // progress count.
            var orderedResourceIds = chart.VisualEvents.Select(item => item.ResourceId).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToList();
            // Ids used on the overlay or poor layers need a chroma-keyed copy. Ids used only on
            // the base layer skip that copy.
            var overlayResourceIds = new HashSet<string>(chart.VisualEvents
                .Where(item => item.Layer != PlayableVisualLayer.Base)
                .Select(item => item.ResourceId), StringComparer.Ordinal);
            for (int index = 0; index < orderedResourceIds.Count; index++)
            {
                // The check runs before each resource. Stop resets the tracks, while entries
                // loaded so far stay in the dictionary until the next Clear.
                if (cancellationRequested?.Invoke() == true)
                {
                    Stop();
                    yield break;
                }

                string resourceId = orderedResourceIds[index];
                progress?.Invoke($"Loading BGA {index + 1:N0}/{orderedResourceIds.Count:N0}  //  #BMP{resourceId}");

                // An id that an event refers to but the chart does not define becomes a Missing
                // entry.
                if (!chart.VisualResources.TryGetValue(resourceId, out string? relativePath))
                {
                    _resources[resourceId] = BgaResource.Missing("UNDEFINED #BMP" + resourceId);
                    continue;
                }

                // Video resolution is tried first. Image resolution runs only when the path does
                // not resolve to a video file.
                string? videoPath = BmsResourceResolver.ResolveVideo(chart.Metadata.SourcePath, relativePath);
                if (!string.IsNullOrEmpty(videoPath) && BgaVideoCompatibility.IsVideoFile(videoPath))
                {
                    if (BgaVideoCompatibility.IsNativeSupported(videoPath, Application.platform))
                        _resources[resourceId] = BgaResource.Video(videoPath);
                    else
                    {
                        // Video that cannot play natively goes through the transcode cache. The
                        // coroutine polls the job once per frame, and cancellation cancels the job
                        // as well as stopping the tracks.
                        progress?.Invoke("Converting BGA for " + PlatformLabel(Application.platform) + "  //  " + Path.GetFileName(videoPath));
                        BgaVideoTranscodeResult? conversion = null;
                        using (BgaVideoTranscodeJob transcode = BgaVideoTranscodeCache.Begin(
                                   videoPath))
                        {
                            while (!transcode.Task.IsCompleted)
                            {
                                if (cancellationRequested?.Invoke() == true)
                                {
                                    transcode.Cancel();
                                    Stop();
                                    yield break;
                                }
                                yield return null;
                            }
                            // A faulted task is turned into a Failed result that carries the base
                            // exception's message. Otherwise the job's own result is used.
                            conversion = transcode.Task.IsFaulted
                                ? new BgaVideoTranscodeResult
                                {
                                    State = BgaVideoTranscodeState.Failed,
                                    Status = "BGA CONVERSION FAILED // " +
                                             transcode.Task.Exception?.GetBaseException().Message
                                }
                                : transcode.Task.Result;
                        }
                        // A ready conversion becomes a Video entry at the converted path.
                        // Otherwise the entry is Unsupported, with the conversion status or a
                        // fallback such as ".WMV UNSUPPORTED ON macOS".
                        _resources[resourceId] = conversion?.IsReady == true
                            ? BgaResource.Video(conversion.Path)
                            : BgaResource.Unsupported(conversion?.Status ??
                                Path.GetExtension(videoPath).ToUpperInvariant() + " UNSUPPORTED ON " + PlatformLabel(Application.platform));
                    }
                    continue;
                }

                string? imagePath = BmsResourceResolver.ResolveImage(chart.Metadata.SourcePath, relativePath);
                if (string.IsNullOrEmpty(imagePath))
                {
                    _resources[resourceId] = BgaResource.Missing("BGA FILE MISSING // " + relativePath);
                    continue;
                }

                BgaResource? loadedResource = null;
                // Unity runs the nested enumerator to completion before this coroutine continues.
                // The callback stores the result, which is null on failure or cancellation.
                yield return LoadStaticImage(imagePath, overlayResourceIds.Contains(resourceId), resource => loadedResource = resource, cancellationRequested);
                // A resource loaded just before cancellation was never stored in the dictionary,
                // so it is disposed here to free its textures.
                if (cancellationRequested?.Invoke() == true)
                {
                    loadedResource?.Dispose();
                    Stop();
                    yield break;
                }
                _resources[resourceId] = loadedResource ?? BgaResource.Unsupported("IMAGE DECODE FAILED // " + Path.GetFileName(imagePath));
            }

            // Tracks prepare their first videos one after another, in the order base, overlay,
            // poor.
            foreach (BgaTrack track in Tracks)
            {
                yield return track.PrepareFirstVideo(progress, cancellationRequested);
                if (cancellationRequested?.Invoke() == true)
                {
                    Stop();
                    yield break;
                }
            }

            _loadStatus = string.Empty;
            // The empty progress message marks the end of loading.
            progress?.Invoke(string.Empty);
        }

        public void BeginPlayback()
        {
            _poorVisibleUntil = double.NegativeInfinity;
            foreach (BgaTrack track in Tracks)
                track.BeginPlayback();
        }

        /// <summary>
        /// Base and overlay are always visible. Poor is visible only while songTime is earlier than
        /// _poorVisibleUntil, which only TriggerPoor moves forward.
        /// </summary>
        public void Update(double songTime)
        {
            _baseTrack.Advance(songTime, visible: true);
            _layerTrack.Advance(songTime, visible: true);
            _poorTrack.Advance(songTime, visible: songTime < _poorVisibleUntil);
        }

        /// <summary>
        /// Does nothing for charts without poor events. Math.Max keeps a later-ending window from
        /// being shortened, and the poor track restarts its current resource from the start.
        /// </summary>
        public void TriggerPoor(double songTime)
        {
            if (PoorEventCount == 0)
                return;
            _poorVisibleUntil = Math.Max(_poorVisibleUntil, songTime + PoorDisplaySeconds);
            _poorTrack.ShowFromStart(songTime);
        }

        public void Pause()
        {
            foreach (BgaTrack track in Tracks)
                track.Pause();
        }

        public void Resume(double songTime)
        {
            foreach (BgaTrack track in Tracks)
                track.Resume(songTime);
        }

        public void Stop()
        {
            _poorVisibleUntil = double.NegativeInfinity;
            foreach (BgaTrack track in Tracks)
                track.Stop();
        }

        /// <summary>
        /// Distinct disposes each entry object only once, in case the same entry sits under several
        /// keys. The tracks keep their players, so the system can load again after Clear.
        /// </summary>
        public void Clear()
        {
            Stop();
            foreach (BgaTrack track in Tracks)
                track.ClearEvents();
            foreach (BgaResource resource in _resources.Values.Distinct())
                resource.Dispose();
            _resources.Clear();
            _loadStatus = string.Empty;
        }

        /// <summary>
        /// Clear runs first so resources are released while the players still exist. Each track's
        /// player is destroyed afterwards.
        /// </summary>
        public void Dispose()
        {
            Clear();
            foreach (BgaTrack track in Tracks)
                track.Dispose();
        }

        /// <summary>
        /// Fixed order used by every fan-out call: base, overlay, poor.
        /// </summary>
        private IEnumerable<BgaTrack> Tracks
        {
            get
            {
                yield return _baseTrack;
                yield return _layerTrack;
                yield return _poorTrack;
            }
        }

        /// <summary>
        /// Reports its result through the callback, because a coroutine cannot return a value. The
        /// callback receives null on cancellation, on a read or decode failure, or when the image
        /// data cannot be loaded.
        /// </summary>
        private static IEnumerator LoadStaticImage(
            string path,
            bool createOverlayTexture,
            Action<BgaResource?> completed,
            Func<bool>? cancellationRequested)
        {
            // .bmp files are decoded off the main thread by BitmapImageDecoder. Other formats are
            // read as bytes off the main thread and decoded by Texture2D.LoadImage after the read
            // finishes. Textures themselves are always created in the coroutine.
            if (string.Equals(Path.GetExtension(path), ".bmp", StringComparison.OrdinalIgnoreCase))
            {
                Task<DecodedBitmap> decodeTask = Task.Run(() => BitmapImageDecoder.DecodeFile(path));
                while (!decodeTask.IsCompleted)
                {
                    if (cancellationRequested?.Invoke() == true)
                    {
                        // The task is left running. The continuation reads its exception so that
                        // an abandoned faulted task is not reported as unobserved.
                        ObserveFaultAfterCancellation(decodeTask);
                        completed?.Invoke(null);
                        yield break;
                    }
                    yield return null;
                }
                if (decodeTask.IsFaulted)
                {
                    Debug.LogWarning($"[ProjectQuint] Could not decode BGA bitmap '{path}': {decodeTask.Exception?.GetBaseException().Message}");
                    completed?.Invoke(null);
                    yield break;
                }
                DecodedBitmap bitmap = decodeTask.Result;
                Texture2D baseTexture = CreateTexture(path, bitmap.Width, bitmap.Height, bitmap.Pixels);
                Texture2D? overlayTexture = createOverlayTexture
                    ? CreateTexture(path + " overlay", bitmap.Width, bitmap.Height, CreateChromaKeyPixels(bitmap.Pixels))
                    : null;
                completed?.Invoke(BgaResource.Image(path, baseTexture, overlayTexture));
                yield break;
            }

            Task<byte[]> readTask = Task.Run(() => File.ReadAllBytes(path));
            while (!readTask.IsCompleted)
            {
                if (cancellationRequested?.Invoke() == true)
                {
                    ObserveFaultAfterCancellation(readTask);
                    completed?.Invoke(null);
                    yield break;
                }
                yield return null;
            }
            if (readTask.IsFaulted)
            {
                Debug.LogWarning($"[ProjectQuint] Could not read BGA image '{path}': {readTask.Exception?.GetBaseException().Message}");
                completed?.Invoke(null);
                yield break;
            }
            // The 2x2 size is a placeholder, because LoadImage resizes the texture to the decoded
            // image.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                name = "BMS BGA " + Path.GetFileName(path),
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            // LoadImage returns false for data it cannot decode. The texture is destroyed and the
            // callback receives null.
            if (!texture.LoadImage(readTask.Result))
            {
                DestroyUnityObject(texture);
                completed?.Invoke(null);
                yield break;
            }
            Texture2D? overlay = null;
            if (createOverlayTexture)
            {
                // The pixels must be read before the Apply call below marks the texture as no
                // longer readable, since GetPixels32 would fail after that.
                var pixels = CreateChromaKeyPixels(texture.GetPixels32());
                overlay = CreateTexture(path + " overlay", texture.width, texture.height, pixels);
            }
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            completed?.Invoke(BgaResource.Image(path, texture, overlay));
        }

        /// <summary>
        /// Returns a new array in which every pure black pixel is fully transparent; the source is
        /// left untouched. For example, (0,0,0,255) becomes (0,0,0,0), while (0,0,1,255) stays as
        /// it is.
        /// </summary>
        internal static Color32[] CreateChromaKeyPixels(IReadOnlyList<Color32> source)
        {
            var pixels = new Color32[source.Count];
            for (int index = 0; index < source.Count; index++)
            {
                Color32 pixel = source[index];
                if (pixel.r == 0 && pixel.g == 0 && pixel.b == 0)
                    pixel.a = 0;
                pixels[index] = pixel;
            }
            return pixels;
        }

        /// <summary>
        /// Uploads the pixels and marks the texture as no longer readable, which frees the CPU-side
        /// copy once it is on the GPU.
        /// </summary>
        private static Texture2D CreateTexture(string path, int width, int height, Color32[] pixels)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = "BMS BGA " + Path.GetFileName(path),
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            texture.SetPixels32(pixels);
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return texture;
        }

        private static void ObserveFaultAfterCancellation(Task task) => task.ContinueWith(completed => _ = completed.Exception,
            TaskContinuationOptions.OnlyOnFaulted);

        /// <summary>
        /// Used only in progress and status text. Both macOS runtimes map to "macOS", and any other
        /// platform uses its enum name.
        /// </summary>
        private static string PlatformLabel(RuntimePlatform platform) => platform switch
        {
            RuntimePlatform.OSXEditor => "macOS",
            RuntimePlatform.OSXPlayer => "macOS",
            _ => platform.ToString()
        };

        /// <summary>
        /// Unity's overloaded null check also catches objects that were already destroyed. Destroy
        /// is deferred in play mode, while DestroyImmediate is used outside play mode, where
        /// deferred destruction does not run.
        /// </summary>
        private static void DestroyUnityObject(UnityEngine.Object target)
        {
            if (target == null)
                return;
            if (Application.isPlaying)
                UnityEngine.Object.Destroy(target);
            else
                UnityEngine.Object.DestroyImmediate(target);
        }
    }
}
