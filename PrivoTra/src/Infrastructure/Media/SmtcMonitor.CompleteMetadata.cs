/*
 * Turns a media session's properties into metadata events. ProcessCompleteMetadataAsync stores the
 * "artist|title" identifier of a new track in _lastTrackIdentifier, raises a TrackChanged event
 * with no cover and then starts a cover download. PublishOptionalMetadataRefresh and
 * TryPollMetadataAsync raise MetadataUpdated only when the incoming identifier equals that stored
 * one and IsMetadataComplete accepts the properties. Work stops once _disposed is set or the
 * session is no longer _effectiveSession.
 */
using Windows.Media.Control;

namespace PrivoTra;

public partial class SmtcMonitor
{
    /// <summary>
    /// Accepts metadata only when title and artist are both non-blank, the title has at least two
    /// characters and it is neither "Pandora" nor contains "- Pandora", ignoring case. For example,
    /// title "A" fails, and so does "Song - Pandora". A null argument or any exception while
    /// reading counts as incomplete.
    /// </summary>
    private bool IsMetadataComplete(GlobalSystemMediaTransportControlsSessionMediaProperties? props)
    {
        if (props == null) return false;

        try
        {
            string title = props.Title ?? "";
            string artist = props.Artist ?? "";

            return !string.IsNullOrWhiteSpace(title) &&
                   !string.IsNullOrWhiteSpace(artist) &&
                   title.Length >= 2 &&
                   !title.Equals("Pandora", StringComparison.OrdinalIgnoreCase) &&
                   !title.Contains("- Pandora", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// With the defaults it makes up to 10 reads, each 500 ms apart, so about 5 seconds in all. It
    /// raises at most one MetadataUpdated event, and only for the track already recorded.
    /// </summary>
    private async Task TryPollMetadataAsync(GlobalSystemMediaTransportControlsSession session, int maxRetries = 10, int retryDelayMs = 500)
    {
        for (int i = 0; i < maxRetries; i++)
        {
            // Checked before each wait, so a disposed monitor or a replaced session ends the
            // polling early.
            if (_disposed || session != _effectiveSession) break;

            await Task.Delay(retryDelayMs);

            // A failed read is swallowed, and the loop goes on to the next attempt.
            try
            {
                var properties = await session.TryGetMediaPropertiesAsync();
                if (properties == null) continue;

                string title = properties.Title ?? "";
                string artist = properties.Artist ?? "";

                // Built the same way as in ProcessCompleteMetadataAsync, so an artist "X" and
                // title "Y" give "X|Y" in both places and the ordinal comparison can match.
                string trackId = artist + "|" + title;
                if (IsMetadataComplete(properties) &&
                    (_lastTrackIdentifier != null && 
                      _lastTrackIdentifier.Equals(trackId, StringComparison.Ordinal)))
                {
                    MediaChanged?.Invoke(this, new MediaChangedEventArgs(new MediaInfo
                    {
                        Title = title,
                        Artist = artist,
                        Album = properties.AlbumTitle ?? "",
                        AlbumArtist = properties.AlbumArtist ?? "",
                        TrackNumber = properties.TrackNumber,
                        SourceAppId = GetSessionSourceAppName()
                    }, null, MediaChangeKind.MetadataUpdated));
                    break;
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns without raising anything when the properties are incomplete or belong to a track
    /// other than the recorded one.
    /// </summary>
    private void PublishOptionalMetadataRefresh(GlobalSystemMediaTransportControlsSessionMediaProperties properties, string title, string artist)
    {
        string trackId = artist + "|" + title;
        if (!IsMetadataComplete(properties) || !string.Equals(trackId, _lastTrackIdentifier, StringComparison.Ordinal))
        {
            return;
        }

        MediaChanged?.Invoke(this, new MediaChangedEventArgs(new MediaInfo
        {
            Title = title,
            Artist = artist,
            Album = properties.AlbumTitle ?? "",
            AlbumArtist = properties.AlbumArtist ?? "",
            TrackNumber = properties.TrackNumber,
            SourceAppId = GetSessionSourceAppName()
        }, null, MediaChangeKind.MetadataUpdated));
    }

    private async Task ProcessCompleteMetadataAsync(GlobalSystemMediaTransportControlsSession session, GlobalSystemMediaTransportControlsSessionMediaProperties mediaProperties)
    {
        try
        {
            if (_disposed || session != _effectiveSession) return;

            string title = mediaProperties.Title ?? "";
            string artist = mediaProperties.Artist ?? "";
            
            // Either field being non-empty is enough to mark SMTC as confirmed, even when
            // IsMetadataComplete would reject the pair.
            if (!string.IsNullOrEmpty(title) || !string.IsNullOrEmpty(artist))
            {
                SmtcConfirmed = true;
            }

            string trackId = artist + "|" + title;
            
            // Publish optional early metadata refresh without cover
            PublishOptionalMetadataRefresh(mediaProperties, title, artist);
            
            // The refresh above runs before _lastTrackIdentifier changes, so it fires only for a
            // repeat of the current track. A new identifier takes this branch instead, which
            // records it and announces the change.
            if (trackId != _lastTrackIdentifier)
            {
                _lastTrackTitle = title;
                _lastTrackIdentifier = trackId;
                
                LogService.Info("[SMTC] Track changed: " + artist + " - " + title);
                
                // Send metadata event immediately (without cover)
                var mediaInfo = new MediaInfo
                {
                    Title = title,
                    Artist = artist,
                    Album = mediaProperties.AlbumTitle ?? "",
                    AlbumArtist = mediaProperties.AlbumArtist ?? "",
                    TrackNumber = mediaProperties.TrackNumber,
                    CoverData = null,
                    SourceAppId = GetSessionSourceAppName()
                };

                _lastSentInfo = mediaInfo;

                MediaChanged?.Invoke(this, new MediaChangedEventArgs(mediaInfo, null, MediaChangeKind.TrackChanged)
                {
                    SourceSession = session
                });
                
                LogService.Info("[SMTC] Metadata sent (cover pending): " + mediaInfo.Summary);

                // Start cover download task
                StartCoverDownloadTask(session, title, artist);
            }
        }
        catch (Exception ex)
        {
            LogService.Error("[SMTC] Error processing complete metadata", ex);
        }

        // No other await occurs in the method, so this keeps the async signature without further
        // asynchronous work.
        await Task.CompletedTask;
    }
}
