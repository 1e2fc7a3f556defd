/*
 * Merges the recorded fragments of one song into a single library track. It loads the pieces,
 * sorts them by segment start and then by sequence, and checks them in CanMerge. Then, holding a
 * TrackMutationCoordinator lease on every piece, it concatenates the audio with ffmpeg's concat
 * demuxer without re-encoding and copies the first piece's tags and pictures into the result. It
 * moves the result over the first piece's file and deletes the other files. Finally it updates the
 * first row and removes the other rows and their enrichment tasks. The temporary list file and
 * output file are deleted whatever the outcome.
 */
using Microsoft.EntityFrameworkCore;
using PrivoTra.Core.Data;

namespace PrivoTra.Services;

/// <summary>
/// Joins the fragments of one song that recording split apart into one library track: pieces of
/// at most MaxMergePieceSeconds with gaps of at most MaxMergeGapSeconds, in recording order.
/// </summary>
public sealed class TrackMergeService
{
    private readonly AppSettings _settings;

    public TrackMergeService(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// CanMerge applies each limit only when it is above zero, so 0 (the default) disables that
    /// check.
    /// </summary>
    public int MaxMergeGapSeconds { get; set; }
    public int MaxMergePieceSeconds { get; set; }

    /// <summary>
    /// With AutoMergeSplitFragments on, a track saved right after the previous saved track of the recording
    /// session, as a piece of the same song (same artist and title), is merged into it. Returns the merged id, or null.
    /// </summary>
    public Task<int?> MergeIntoPreviousAsync(RecordedTrack? previous, RecordedTrack saved, CancellationToken cancellationToken)
    {
        // The automatic path merges only when the setting is on, a previous track exists, and both
        // artist and title are the same identity. In every other case it returns null without
        // touching the database.
        if (!_settings.AutoMergeSplitFragments || previous == null
            || !ArtistMetadata.AreSameIdentity(previous.Artist, saved.Artist)
            || !ArtistMetadata.AreSameIdentity(previous.Title, saved.Title))
            return Task.FromResult<int?>(null);

        return MergeTracksAsync(new[] { previous.Id, saved.Id }, cancellationToken);
    }

    /// <summary>Returns the id of the merged track (the first piece), or null when the tracks are not fragments of one recording.</summary>
    public async Task<int?> MergeTracksAsync(IReadOnlyList<int> trackIds, CancellationToken cancellationToken)
    {
        List<RecordedTrack> pieces;
        await using (var db = new MusicDbContext())
        {
            // Distinct stops a repeated id from counting as two pieces in the "fewer than two
            // tracks" check.
            var ids = trackIds.Distinct().ToList();
            // Rows are read without tracking because these copies are never saved; the update
            // later loads the first row fresh. Rows with no segment start sort last, and CanMerge
            // rejects them anyway.
            pieces = (await db.Tracks.AsNoTracking().Where(t => ids.Contains(t.Id)).ToListAsync(cancellationToken))
                .OrderBy(t => t.SegmentStartUtc ?? DateTime.MaxValue)
                .ThenBy(t => t.RecordingSequence ?? int.MaxValue)
                .ToList();
        }

        if (!CanMerge(pieces, out string reason))
        {
            LogService.Info($"[Merge] Not merged: {reason}. ids=[{string.Join(",", trackIds)}]");
            return null;
        }

        var leases = new List<IDisposable>();
        string listPath = Path.Combine(Path.GetTempPath(), "PrivoTra", $"merge_{Guid.NewGuid():N}.ffconcat");
        // The output sits next to the list file in the temp folder and takes the first piece's
        // extension. CanMerge has already made sure every piece shares that extension.
        string mergedPath = Path.ChangeExtension(listPath, Path.GetExtension(pieces[0].FilePath));
        try
        {
            // Leases are taken in ascending id order, so two merges that share tracks cannot each
            // hold one gate while waiting for the other's.
            foreach (var piece in pieces.OrderBy(t => t.Id))
                leases.Add(await TrackMutationCoordinator.EnterAsync(piece.Id, cancellationToken));

            Directory.CreateDirectory(Path.GetDirectoryName(listPath)!);
            // Paths are single-quoted in the ffconcat list, and an embedded quote is written as
            // '\''. For example, it's.mp3 becomes 'it'\''s.mp3'.
            await File.WriteAllTextAsync(listPath, "ffconcat version 1.0\n"
                + string.Concat(pieces.Select(t => $"file '{t.FilePath.Replace("'", "'\\''")}'\n")), cancellationToken);
            // -safe 0 lets the list name absolute paths, -map 0:a keeps only the audio streams,
            // and -c copy joins the pieces without re-encoding.
            var (exitCode, stderr) = await RecordingService.RunFfmpegAsync(RecordingService.ResolveFfmpegPath(),
                $"-y -nostdin -f concat -safe 0 -i \"{listPath}\" -map 0:a -c copy \"{mergedPath}\"", 300_000, cancellationToken);
            // A zero exit code alone is not trusted; the output file must also exist.
            if (exitCode != 0 || !File.Exists(mergedPath))
            {
                LogService.Error($"[Merge] ffmpeg failed (rc={exitCode}): {stderr}");
                return null;
            }

            // The merged file keeps the first piece's tags, cover and place.
            var first = pieces[0];
            using (var source = TagLib.File.Create(first.FilePath))
            using (var target = TagLib.File.Create(mergedPath))
            {
                // CopyTo with overwrite set replaces the target's fields. Pictures are assigned
                // separately so the cover is carried over too.
                source.Tag.CopyTo(target.Tag, true);
                target.Tag.Pictures = source.Tag.Pictures;
                target.Save();
            }

            // The merged file takes the first piece's path, so the kept row's FilePath stays valid
            // and only the other pieces' files go away.
            File.Move(mergedPath, first.FilePath, overwrite: true);
            foreach (var piece in pieces.Skip(1))
                File.Delete(piece.FilePath);

            double duration;
            // The duration is read from the merged file. If the file reports zero, the sum of the
            // pieces' stored durations is used instead.
            using (var merged = TagLib.File.Create(first.FilePath))
                duration = merged.Properties.Duration.TotalSeconds;

            await using (var db = new MusicDbContext())
            {
                var kept = await db.Tracks.FindAsync(new object[] { first.Id }, cancellationToken);
                if (kept != null)
                {
                    kept.DurationSeconds = duration > 0 ? duration : pieces.Sum(t => t.DurationSeconds);
                    kept.SizeBytes = new FileInfo(first.FilePath).Length;
                    // The last piece in sort order supplies the end, so the kept row spans the
                    // whole song.
                    kept.SegmentEndUtc = pieces[^1].SegmentEndUtc;
                }
                var removedIds = pieces.Skip(1).Select(t => t.Id).ToList();
                // The removed rows and their enrichment tasks go out in the same SaveChanges as
                // the kept row's update.
                db.Tracks.RemoveRange(db.Tracks.Where(t => removedIds.Contains(t.Id)));
                db.MetadataEnrichmentTasks.RemoveRange(db.MetadataEnrichmentTasks.Where(task => removedIds.Contains(task.TrackId)));
                await db.SaveChangesAsync(cancellationToken);
            }

            LogService.Info($"[Merge] {pieces.Count} pieces merged into Track {first.Id}: '{first.FilePath}'");
            return first.Id;
        }
        finally
        {
            // Leases are released even when ffmpeg or the tagging fails. Temp-file deletion
            // swallows its own errors so that cleanup cannot replace the method's result or
            // exception.
            foreach (var lease in leases)
                lease.Dispose();
            foreach (var temp in new[] { listPath, mergedPath })
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// The checks run in order, and only the first failing one is reported as the reason.
    /// </summary>
    private bool CanMerge(List<RecordedTrack> pieces, out string reason)
    {
        reason = "";
        if (pieces.Count < 2)
        {
            reason = "fewer than two tracks";
            return false;
        }
        if (pieces.Any(t => string.IsNullOrWhiteSpace(t.FilePath) || !File.Exists(t.FilePath)))
        {
            reason = "file missing";
            return false;
        }
        if (pieces.Select(t => Path.GetExtension(t.FilePath).ToLowerInvariant()).Distinct().Count() > 1)
        {
            reason = "formats differ";
            return false;
        }
        if (pieces.Any(t => t.SegmentStartUtc == null || t.SegmentEndUtc == null))
        {
            reason = "not recorded segments";
            return false;
        }
        if (MaxMergePieceSeconds > 0 && pieces.Any(t => t.DurationSeconds > MaxMergePieceSeconds))
        {
            reason = $"a piece is longer than {MaxMergePieceSeconds}s";
            return false;
        }
        for (int i = 1; i < pieces.Count; i++)
        {
            // The gap runs from one piece's end to the next piece's start in sorted order, and a
            // negative gap means they overlap. Example: an end at 12:00:10 and a start at 12:00:12
            // give 2.0s, which a 5-second limit accepts.
            double gap = (pieces[i].SegmentStartUtc!.Value - pieces[i - 1].SegmentEndUtc!.Value).TotalSeconds;
            if (gap < 0 || (MaxMergeGapSeconds > 0 && gap > MaxMergeGapSeconds))
            {
                reason = $"gap of {gap:F1}s between pieces";
                return false;
            }
        }
        return true;
    }
}
