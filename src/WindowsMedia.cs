/*
 * Polls the system media transport controls for a session to show, and turns its playback info,
 * media properties and timeline into a Song with an estimated position and a small cover. It also
 * sends previous, next and play/pause commands back to a session. The session manager is requested
 * on the first Read or Command and then kept, and SelectSession relies on it being set. The cover
 * is cached per app, title, artist and album key, so the thumbnail is decoded only when that key
 * changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Control;
using PCMedia = System.Windows.Media;

namespace MelmeNo;

sealed class WindowsMedia
{
    /// <summary>
    /// Requested on first use by Read or Command and reused afterwards; SelectSession dereferences
    /// it, so one of those must run first.
    /// </summary>
    GlobalSystemMediaTransportControlsSessionManager? manager;
    /// <summary>
    /// Key of the track whose cover is held in art; a matching key skips decoding again.
    /// </summary>
    string? artKey;
    PCMedia.Imaging.BitmapSource? art;
    /// <summary>
    /// Prefers the system's current session if it is playing, then any playing session, and
    /// otherwise falls back to the current session even when not playing, which may be null.
    /// </summary>
    GlobalSystemMediaTransportControlsSession? SelectSession()
    {
        var current = manager!.GetCurrentSession();
        if (current is not null && IsPlaying(current)) return current;
        return manager.GetSessions().FirstOrDefault(IsPlaying) ?? current;
    }
    static bool IsPlaying(GlobalSystemMediaTransportControlsSession session)
    {
        var info = session.GetPlaybackInfo();
        return info is not null && info.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
    }
    internal async Task<Song?> Read(CancellationToken token)
    {
        manager ??= await WindowsAsync.Read(GlobalSystemMediaTransportControlsSessionManager.RequestAsync(), token);
        var session = SelectSession();
        if (session is null)
        {
            art = null;
            artKey = null;
            return null;
        }
        var playback = session.GetPlaybackInfo();
        // Any status other than Playing or Paused yields no song, and the cached cover is left as
        // it is.
        if (playback is null || playback.PlaybackStatus is not (GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing or GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused)) return null;
        var media = await WindowsAsync.Read(session.TryGetMediaPropertiesAsync(), token);
        token.ThrowIfCancellationRequested();
        if (media is null || string.IsNullOrWhiteSpace(media.Title)) return null;
        var app = session.SourceAppUserModelId;
        var song = new Song
        {
            Session = session,
            Name = media.Title,
            Artist = media.Artist,
            Player = PlayerName(app),
            Playing = playback.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing,
            Previous = playback.Controls.IsPreviousEnabled,
            Next = playback.Controls.IsNextEnabled
        };
        // Toggle is offered when the session has a combined play/pause control, or when the single
        // action that fits the current state is enabled.
        song.Toggle = playback.Controls.IsPlayPauseToggleEnabled || (song.Playing ? playback.Controls.IsPauseEnabled : playback.Controls.IsPlayEnabled);
        var timeline = session.GetTimelineProperties();
        // Sessions whose end is not after their start get no duration or position.
        if (timeline is not null && timeline.EndTime > timeline.StartTime)
        {
            song.Duration = timeline.EndTime - timeline.StartTime;
            var elapsed = (timeline.Position - timeline.StartTime).TotalSeconds;
            // The reported position is only as fresh as LastUpdatedTime, so while playing, the
            // time since then, scaled by playback rate, is added. For example, position 30 s
            // updated 2 s ago at rate 1 gives 32 s, which is then clamped to between 0 and the
            // duration.
            if (song.Playing && timeline.LastUpdatedTime != default) elapsed += Math.Max(0, (DateTimeOffset.UtcNow - timeline.LastUpdatedTime).TotalSeconds) * (playback.PlaybackRate ?? 1);
            song.Position = TimeSpan.FromSeconds(Math.Min(song.Duration.TotalSeconds, Math.Max(0, elapsed)));
        }
        // Newlines separate the fields so that different values cannot run together into the same
        // key.
        var key = $"{app}\n{media.Title}\n{media.Artist}\n{media.AlbumTitle}";
        if (artKey != key)
        {
            PCMedia.Imaging.BitmapSource? loaded = null;
            if (media.Thumbnail is not null)
            {
                // Cancellation propagates, but any other failure leaves the cover null while still
                // recording the key, so the same track is not retried.
                try { loaded = await ReadArt(media.Thumbnail, token); }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { }
            }
            token.ThrowIfCancellationRequested();
            artKey = key;
            art = loaded;
        }
        song.Art = art;
        return song;
    }
    static string PlayerName(string? id)
    {
        // An id ending in .exe becomes its file name without extension, for example "foo.exe"
        // gives "foo".
        if (string.IsNullOrWhiteSpace(id)) return "媒体播放器";
        if (id.IndexOf("SodaMusic", StringComparison.OrdinalIgnoreCase) >= 0) return "汽水音乐";
        if (id.Contains("!") || id.Length > 36) return "系统媒体";
        return id.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? Path.GetFileNameWithoutExtension(id) : id;
    }
    static async Task<PCMedia.Imaging.BitmapSource?> ReadArt(Windows.Storage.Streams.IRandomAccessStreamReference thumbnail, CancellationToken token)
    {
        using var stream = await WindowsAsync.Read(thumbnail.OpenReadAsync(), token);
        // Empty streams and streams over 2 MiB give no picture.
        if (stream.Size == 0 || stream.Size > 2_097_152) return null;
        using var reader = new Windows.Storage.Streams.DataReader(stream.GetInputStreamAt(0));
        var loaded = await WindowsAsync.Read(reader.LoadAsync((uint)stream.Size), token);
        var bytes = new byte[loaded];
        reader.ReadBytes(bytes);
        using var memory = new MemoryStream(bytes);
        var image = new PCMedia.Imaging.BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed on
        // return. Freeze lets the image be used from another thread.
        image.CacheOption = PCMedia.Imaging.BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 80;
        image.StreamSource = memory;
        image.EndInit();
        image.Freeze();
        return image;
    }
    internal async Task<bool> Command(Song? displayed, string action, CancellationToken token)
    {
        var session = displayed?.Session;
        // Only previous and next fall back to a newly selected session; a toggle with no displayed
        // song returns false.
        if (session is null && action is "previous" or "next")
        {
            manager ??= await WindowsAsync.Read(GlobalSystemMediaTransportControlsSessionManager.RequestAsync(), token);
            session = SelectSession();
        }
        if (session is null) return false;
        var playback = session.GetPlaybackInfo();
        if (playback is null) return false;
        var features = playback.Controls;
        // Each command is sent only if the session currently advertises it, otherwise the result
        // is false.
        if (action == "previous" && features.IsPreviousEnabled) return await WindowsAsync.Read(session.TrySkipPreviousAsync(), token);
        if (action == "next" && features.IsNextEnabled) return await WindowsAsync.Read(session.TrySkipNextAsync(), token);
        if (action == "toggle")
        {
            if (features.IsPlayPauseToggleEnabled) return await WindowsAsync.Read(session.TryTogglePlayPauseAsync(), token);
            // Play state is read from the session itself, not from the displayed song's Playing
            // flag.
            if (IsPlaying(session) && features.IsPauseEnabled) return await WindowsAsync.Read(session.TryPauseAsync(), token);
            if (!IsPlaying(session) && features.IsPlayEnabled) return await WindowsAsync.Read(session.TryPlayAsync(), token);
        }
        return false;
    }
}
