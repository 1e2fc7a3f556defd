using Windows.Media.Control;

namespace PrivoTra;

public partial class SmtcMonitor
{
    private bool IsMetadataComplete(dynamic props)
    {
        if (props == null) return false;

        try
        {
            string title = (string)(props.Title ?? "");
            string artist = (string)(props.Artist ?? "");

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

    private async Task TryPollMetadataAsync(GlobalSystemMediaTransportControlsSession session, int maxRetries = 10, int retryDelayMs = 500)
    {
        for (int i = 0; i < maxRetries; i++)
        {
            if (_disposed || session != _effectiveSession) break;

            await Task.Delay(retryDelayMs);

            try
            {
                var properties = await session.TryGetMediaPropertiesAsync();
                if (properties == null) continue;

                string title = properties.Title ?? "";
                string artist = properties.Artist ?? "";

                string str = artist + "|" + title;
                if (IsMetadataComplete(properties) &&
                    ((bool)(_lastTrackIdentifier != null && 
                      _lastTrackIdentifier.Equals(str, StringComparison.Ordinal))))
                {
                    MediaChanged?.Invoke(this, new MediaChangedEventArgs(new MediaInfo
                    {
                        Title = title,
                        Artist = artist,
                        Album = properties.AlbumTitle ?? "",
                        AlbumArtist = properties.AlbumArtist ?? "",
                        TrackNumber = (int)properties.TrackNumber,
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

    private void PublishOptionalMetadataRefresh(dynamic properties, string title, string artist)
    {
        string str = artist + "|" + title;
        if (!IsMetadataComplete(properties) || !string.Equals(str, _lastTrackIdentifier, StringComparison.Ordinal))
        {
            return;
        }

        MediaChanged?.Invoke(this, new MediaChangedEventArgs(new MediaInfo
        {
            Title = title,
            Artist = artist,
            Album = properties.AlbumTitle ?? "",
            AlbumArtist = properties.AlbumArtist ?? "",
            TrackNumber = (int)properties.TrackNumber,
            SourceAppId = GetSessionSourceAppName()
        }, null, MediaChangeKind.MetadataUpdated));
    }

    private async Task ProcessCompleteMetadataAsync(GlobalSystemMediaTransportControlsSession session, dynamic mediaProperties)
    {
        try
        {
            if (_disposed || session != _effectiveSession) return;

            string title = mediaProperties.Title ?? "";
            string artist = mediaProperties.Artist ?? "";
            
            if (!string.IsNullOrEmpty(title) || !string.IsNullOrEmpty(artist))
            {
                SmtcConfirmed = true;
            }

            string track_key = artist + "|" + title;
            
            // Publish optional early metadata refresh without cover
            PublishOptionalMetadataRefresh(mediaProperties, title, artist);
            
            if (track_key != _lastTrackIdentifier)
            {
                _lastTrackTitle = title;
                _lastTrackIdentifier = track_key;
                
                LogService.Info("[SMTC] Track changed: " + artist + " - " + title);
                
                // Send metadata event immediately (without cover)
                var result_info = new MediaInfo
                {
                    Title = title,
                    Artist = artist,
                    Album = mediaProperties.AlbumTitle ?? "",
                    AlbumArtist = mediaProperties.AlbumArtist ?? "",
                    TrackNumber = (int)mediaProperties.TrackNumber,
                    CoverData = null,
                    SourceAppId = GetSessionSourceAppName()
                };

                MediaInfo mediaInfo = result_info;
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

        await Task.CompletedTask;
    }
}
