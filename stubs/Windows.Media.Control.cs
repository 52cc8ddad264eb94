/*
 * Stand-in for the Windows Runtime's Windows.Media.Control (the system media transport controls),
 * which no served package provides here. The manager holds the sessions that a caller has added,
 * none by default; a session plays a list of tracks, and its commands change its own playback
 * state. Only the members that WindowsMedia calls, and the ones that add a session.
 */
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        private static readonly GlobalSystemMediaTransportControlsSessionManager Shared = new GlobalSystemMediaTransportControlsSessionManager();
        private readonly List<GlobalSystemMediaTransportControlsSession> sessions = new List<GlobalSystemMediaTransportControlsSession>();
        private GlobalSystemMediaTransportControlsSession current;

        public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
        {
            return new FinishedOperation<GlobalSystemMediaTransportControlsSessionManager>(() => Shared);
        }

        /// <summary>
        /// Adds a player's session; the first one added, or one added as current, is the current one.
        /// </summary>
        public void AddSession(GlobalSystemMediaTransportControlsSession session, bool makeCurrent = false)
        {
            lock (sessions)
            {
                sessions.Add(session);
                if (current == null || makeCurrent) current = session;
            }
        }

        public GlobalSystemMediaTransportControlsSession GetCurrentSession()
        {
            lock (sessions) return current;
        }

        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions()
        {
            lock (sessions) return sessions.ToArray();
        }
    }

    public sealed class GlobalSystemMediaTransportControlsSession
    {
        private readonly object gate = new object();
        private readonly GlobalSystemMediaTransportControlsSessionMediaProperties[] tracks;
        private int track;
        private GlobalSystemMediaTransportControlsSessionPlaybackStatus status = GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused;
        private TimeSpan position;
        private DateTimeOffset positionTime = DateTimeOffset.UtcNow;

        public GlobalSystemMediaTransportControlsSession(string sourceAppUserModelId, params GlobalSystemMediaTransportControlsSessionMediaProperties[] tracks)
        {
            SourceAppUserModelId = sourceAppUserModelId;
            this.tracks = tracks;
        }

        public string SourceAppUserModelId { get; }

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo()
        {
            lock (gate)
            {
                bool playing = status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
                // Unlike the Windows Runtime, where the player reports which controls it enables,
                // here they follow from the track index and status. With three tracks at index 0,
                // Previous is off, Next is on, and Play is on unless the session is playing.
                var controls = new GlobalSystemMediaTransportControlsSessionPlaybackControls(track > 0, track < tracks.Length - 1, tracks.Length > 0, !playing && tracks.Length > 0, playing);
                // The rate is fixed at 1.0 in this stub, while the Windows Runtime reports the
                // player's own rate, which may be null.
                return new GlobalSystemMediaTransportControlsSessionPlaybackInfo(status, controls, 1.0);
            }
        }

        public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
        {
            return new FinishedOperation<GlobalSystemMediaTransportControlsSessionMediaProperties>(() => { lock (gate) return tracks.Length == 0 ? null : tracks[track]; });
        }

        /// <summary>
        /// The position as of the last change of state; a reader adds the time since while playing.
        /// </summary>
        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties()
        {
            lock (gate)
            {
                var duration = tracks.Length == 0 ? TimeSpan.Zero : tracks[track].Duration;
                // StartTime is always zero in this stub; the Windows Runtime gives the start that
                // the player reports.
                return new GlobalSystemMediaTransportControlsSessionTimelineProperties(TimeSpan.Zero, duration, position, positionTime);
            }
        }

        public IAsyncOperation<bool> TrySkipPreviousAsync() { return Change(() => Skip(-1)); }

        public IAsyncOperation<bool> TrySkipNextAsync() { return Change(() => Skip(1)); }

        public IAsyncOperation<bool> TryTogglePlayPauseAsync()
        {
            return Change(() => Play(status != GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing));
        }

        public IAsyncOperation<bool> TryPauseAsync() { return Change(() => Play(false)); }

        public IAsyncOperation<bool> TryPlayAsync() { return Change(() => Play(true)); }

        private IAsyncOperation<bool> Change(Func<bool> command)
        {
            return new FinishedOperation<bool>(() => { lock (gate) return command(); });
        }

        private bool Skip(int step)
        {
            int next = track + step;
            if (next < 0 || next >= tracks.Length) return false;
            track = next;
            position = TimeSpan.Zero;
            positionTime = DateTimeOffset.UtcNow;
            return true;
        }

        private bool Play(bool play)
        {
            if (tracks.Length == 0) return false;
            var now = DateTimeOffset.UtcNow;
            // Playing time is added to the position only when the state changes, and the position
            // is capped at the track's duration. For example, a track paused at 10 s, played, then
            // paused 5 s later ends at 15 s.
            if (status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing) position += now - positionTime;
            if (position > tracks[track].Duration) position = tracks[track].Duration;
            positionTime = now;
            status = play ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused;
            return true;
        }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        internal GlobalSystemMediaTransportControlsSessionPlaybackInfo(GlobalSystemMediaTransportControlsSessionPlaybackStatus status, GlobalSystemMediaTransportControlsSessionPlaybackControls controls, double? rate)
        {
            PlaybackStatus = status;
            Controls = controls;
            PlaybackRate = rate;
        }

        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; }
        public GlobalSystemMediaTransportControlsSessionPlaybackControls Controls { get; }
        public double? PlaybackRate { get; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackControls
    {
        internal GlobalSystemMediaTransportControlsSessionPlaybackControls(bool previous, bool next, bool toggle, bool play, bool pause)
        {
            IsPreviousEnabled = previous;
            IsNextEnabled = next;
            IsPlayPauseToggleEnabled = toggle;
            IsPlayEnabled = play;
            IsPauseEnabled = pause;
        }

        public bool IsPreviousEnabled { get; }
        public bool IsNextEnabled { get; }
        public bool IsPlayPauseToggleEnabled { get; }
        public bool IsPlayEnabled { get; }
        public bool IsPauseEnabled { get; }
    }

    /// <summary>
    /// One track as a player describes it; the duration stands for the player's timeline.
    /// </summary>
    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        public GlobalSystemMediaTransportControlsSessionMediaProperties(string title, string artist, string albumTitle, TimeSpan duration, IRandomAccessStreamReference thumbnail = null)
        {
            Title = title;
            Artist = artist;
            AlbumTitle = albumTitle;
            Duration = duration;
            Thumbnail = thumbnail;
        }

        public string Title { get; }
        public string Artist { get; }
        public string AlbumTitle { get; }
        public IRandomAccessStreamReference Thumbnail { get; }
        internal TimeSpan Duration { get; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
    {
        internal GlobalSystemMediaTransportControlsSessionTimelineProperties(TimeSpan start, TimeSpan end, TimeSpan position, DateTimeOffset lastUpdated)
        {
            StartTime = start;
            EndTime = end;
            Position = position;
            LastUpdatedTime = lastUpdated;
        }

        public TimeSpan StartTime { get; }
        public TimeSpan EndTime { get; }
        public TimeSpan Position { get; }
        public DateTimeOffset LastUpdatedTime { get; }
    }
}
