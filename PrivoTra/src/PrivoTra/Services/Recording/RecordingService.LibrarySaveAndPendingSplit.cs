/*
 * Turns a finished recording into a library entry and holds the state that decides where a
 * recording is split into songs. Converted audio gets a name from a settings pattern and is moved
 * into a folder built from the output path, the date and the artist/album. It is then tagged with
 * TagLib, paired with its lossless WAV when asked for, and stored as a RecordedTrack row before
 * TrackPersisted and a library refresh are raised. Tracks still missing metadata are queued as
 * MetadataEnrichmentTask rows, and a single background worker retries them with a growing delay. A
 * MediaChange notice arms a PendingSplit that is committed only after segment, playback, session
 * and identity checks. SMTC song and Closed notices can instead be deferred as a transport
 * boundary, which completes once enough buffered PCM follows.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using TagLib;
using System.Net.Http;
using System.Net.Sockets;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using WinRT;
using System.Windows;
using PrivoTra.Core.Data;
using PrivoTra.Services;
using File = System.IO.File;

namespace PrivoTra
{
    public partial class RecordingService : IDisposable
    {
        /// <summary>
        /// Builds a base name, with no directory or extension, by putting sanitized values into the
        /// settings pattern, collapsing separators left by empty tokens and capping the length.
        /// Example: pattern '%Track% - %Artist% - %Title%' with no track number, artist 'A' and
        /// title 'B' gives ' - A - B'. The trim turns that into '- A - B', and the leading '- '
        /// check reduces it to 'A - B'.
        /// </summary>
        private string GenerateFilename(string artist, string title, string album, string year, string genre, 
            int? trackNumber, int? discNumber, DateTime? recordedAt, int? recordingSequence = null)
        {
            // Blank artist, title and album fall back to the placeholder settings before
            // sanitizing, while a null year or genre becomes empty.
            string a = SanitizeFilename(string.IsNullOrWhiteSpace(artist) ? _appSettings.PlaceholderUnknownArtist : artist);
            string t = SanitizeFilename(string.IsNullOrWhiteSpace(title) ? _appSettings.PlaceholderUnknownTitle : title);
            string al = SanitizeFilename(string.IsNullOrWhiteSpace(album) ? _appSettings.PlaceholderUnknownAlbum : album);
            string y = SanitizeFilename(year ?? "");
            string g = SanitizeFilename(genre ?? "");
            // Track and recording sequence numbers are zero-padded to two digits, so 7 becomes
            // '07' and 123 stays '123'. The disc number is not padded.
            string tr = trackNumber.HasValue ? trackNumber.Value.ToString("D2") : string.Empty;
            string sequence = recordingSequence.HasValue ? recordingSequence.Value.ToString("D2") : string.Empty;
            string disc = discNumber?.ToString() ?? "";

            // With no recording time, the current local time is used, so naming the same track
            // twice can give different %Date% and %Time% values. The invariant culture keeps these
            // parts in the Gregorian calendar with ASCII digits, whatever the user's locale.
            DateTime dtVal = recordedAt ?? DateTime.Now;
            string datePart = dtVal.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            string timePart = dtVal.ToString("HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            string dateTimePart = dtVal.ToString("yyyyMMdd.HHmmss", System.Globalization.CultureInfo.InvariantCulture);

            // Determine which pattern to use (Unidentified vs Normal)
            bool isUnidentified = ShouldUseUnidentifiedFilenamePattern(artist, title);

            // The unidentified check gets the raw artist and title, not the
            // placeholder-substituted values used in the replacements.
            string pattern = isUnidentified ? _appSettings.UnidentifiedFilenamePattern : _appSettings.FilenamePattern;
            if (string.IsNullOrWhiteSpace(pattern))
            {
                pattern = isUnidentified ? "Recording%RecordingNumber%" : "%Artist% - %Title%";
            }

            // Apply replacements
            string fn = pattern
                .Replace("%Artist%", a)
                .Replace("%Title%", t)
                .Replace("%Album%", al)
                .Replace("%Year%", y)
                .Replace("%Genre%", g)
                .Replace("%Track%", tr)
                .Replace("%RecordingNumber%", sequence)
                .Replace("%Disc%", disc)
                .Replace("%Date%", datePart)
                .Replace("%Time%", timePart)
                .Replace("%DateTime%", dateTimePart);
            
            // Cleanup: collapse doubled spaces and separators left by empty values
            while (fn.Contains("  ")) fn = fn.Replace("  ", " ");
            while (fn.Contains(" - - ")) fn = fn.Replace(" - - ", " - ");
            while (fn.Contains("- -")) fn = fn.Replace("- -", "-");
            // The loops above handle empty tokens in the middle of the pattern. Trimming and the
            // end checks handle empty tokens at its start or end.
            fn = fn.Trim();
            if (fn.StartsWith("- ")) fn = fn.Substring(2);
            if (fn.EndsWith(" -")) fn = fn.Substring(0, fn.Length - 2);
            // Dashes are stripped at both ends, so '-- A --' goes to ' A --', then ' A ', then
            // 'A'.
            fn = fn.Trim().TrimStart('-').TrimEnd('-').Trim();

            // The result is sanitized again because literal text in the pattern may also hold
            // characters invalid in a file name. If nothing is left, the unknown-title placeholder
            // is used.
            var final = SanitizeFilename(fn.Trim());
            if (string.IsNullOrWhiteSpace(final))
            {
                final = SanitizeFilename(_appSettings.PlaceholderUnknownTitle);
            }
            // Names longer than 180 characters are shortened and given a hash suffix by
            // TruncateWithHash.
            return TruncateWithHash(final, 180);
        }

        /// <summary>Library folder of a track: the output path, then the date and Artist\Album levels the settings ask for.</summary>
        private string ResolveTrackDirectory(string? artist, string? album, DateTime recordedAt)
        {
            // Example: with both options on, the result is output path, then a yyyyMMdd folder,
            // then the sanitized artist (or the placeholder), then the sanitized album (or the
            // placeholder).
            string directory = _appSettings.OutputPath;
            if (_appSettings.OrganizeByDate)
            {
                directory = Path.Combine(directory, recordedAt.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
            }

            // Artist and album are sanitized separately, and invalid file name characters include
            // directory separators, so a slash in either cannot add an extra folder level.
            if (_appSettings.OrganizeByArtistAlbum)
            {
                directory = Path.Combine(directory,
                    SanitizeFilename(string.IsNullOrWhiteSpace(artist) ? _appSettings.PlaceholderUnknownArtist : artist),
                    SanitizeFilename(string.IsNullOrWhiteSpace(album) ? _appSettings.PlaceholderUnknownAlbum : album));
            }

            // The folder is not created here; MoveIntoLibrary creates it before moving.
            return directory;
        }

        /// <summary>
        /// Returns directory\baseName+extension, or else the first free 'baseName (n)' variant
        /// counting from 1. Example: if 'Song.mp3' and 'Song (1).mp3' both exist, the result is
        /// 'Song (2).mp3'.
        /// </summary>
        private static string GetAvailablePath(string directory, string baseName, string extension)
        {
            string path = Path.Combine(directory, baseName + extension);
            for (int dupIndex = 1; File.Exists(path); dupIndex++)
            {
                path = Path.Combine(directory, $"{baseName} ({dupIndex}){extension}");
            }
            return path;
        }

        /// <summary>
        /// Moves a finished file to a free name in its library folder. When that folder cannot be written the
        /// file goes to the fallback output folder and SaveFailed tells the UI. Returns the path, or null.
        /// </summary>
        private string? MoveIntoLibrary(string sourcePath, string directory, string baseName, string extension)
        {
            // intendedPath is the name without any duplicate suffix. Logs and both SaveFailed
            // events report it even when a suffixed or fallback path was used.
            string intendedPath = Path.Combine(directory, baseName + extension);
            Exception? failure = null;
            try
            {
                // CreateDirectory does nothing when the folder already exists, so repeated saves
                // into one folder are fine.
                Directory.CreateDirectory(directory);
                string target = GetAvailablePath(directory, baseName, extension);
                File.Move(sourcePath, target);
                return target;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors lead to the fallback; any other exception propagates
                // to the caller with the file left in place.
                failure = ex;
                LogService.Error($"[Save] Could not write '{intendedPath}'", ex);
            }

            try
            {
                // OutputPathResolver is asked with null for a fallback folder. If it cannot supply
                // one, the fallback is skipped and the failure event below is raised.
                if (OutputPathResolver.TryResolve(null, out string fallbackDirectory, out _))
                {
                    string fallbackPath = GetAvailablePath(fallbackDirectory, baseName, extension);
                    File.Move(sourcePath, fallbackPath);
                    LogService.Warning($"[Save] Saved to fallback folder instead: '{fallbackPath}'");
                    // A fallback that succeeds still raises SaveFailed, with ErrorType
                    // FallbackSuccess and the path actually used in TempFilePath, so the window
                    // can say where the file went.
                    SaveFailed?.Invoke(this, new SaveFailedEventArgs { TempFilePath = fallbackPath, TargetPath = intendedPath, ErrorType = "FallbackSuccess" });
                    return fallbackPath;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LogService.Error("[Save] Fallback folder not writable either", ex);
            }

            // When both attempts fail, the source file stays where it was and its path is reported
            // so it can still be found. The error type is classified from the first failure, not
            // the fallback's.
            SaveFailed?.Invoke(this, new SaveFailedEventArgs { TempFilePath = sourcePath, TargetPath = intendedPath, ErrorType = ClassifySaveError(failure) });
            return null;
        }

        /// <summary>ErrorType of a save failure, as the window's OnSaveFailed tells them apart.</summary>
        private static string ClassifySaveError(Exception? ex) => ex switch
        {
            UnauthorizedAccessException => "AccessDenied",
            PathTooLongException => "PathTooLong",
            DirectoryNotFoundException or DriveNotFoundException => "InvalidPath",
            IOException io when (io.HResult & 0xFFFF) is 32 or 33 => "FileLocked", // sharing / lock violation
            _ => "IOException"
        };

        /// <summary>
        /// Puts a converted file into the library under baseName with its identity: tags, the lossless
        /// WAV beside it when asked for, and the library row. Returns the row, or null when the file found no folder.
        /// </summary>
        private async Task<RecordedTrack?> SaveTrackToLibraryAsync(
            string convertedPath,
            string? wavFilePath,
            string baseName,
            AcrRecognitionResult identity,
            bool identified,
            string recognitionStatus,
            string localCoverPath,
            int recordingSequence,
            double durationSeconds,
            DateTime? segmentStartUtc,
            DateTime? segmentEndUtc,
            string correlationId)
        {
            // Segment start is kept in UTC; converting it to local time makes the date folder
            // follow the local calendar day.
            DateTime recordedAt = segmentStartUtc?.ToLocalTime() ?? DateTime.Now;
            string extension = Path.GetExtension(convertedPath);
            // Unidentified recordings pass null artist and album, so they land in the placeholder
            // folders even if the recognizer returned partial values.
            string directory = ResolveTrackDirectory(identified ? identity.Artist : null, identified ? identity.Album : null, recordedAt);
            // Tagging happens after the move so the file at its final path is the one tagged. Null
            // means the file could not be placed anywhere; then no tag is written and no row is
            // added.
            string? finalPath = MoveIntoLibrary(convertedPath, directory, baseName, extension);
            if (finalPath == null)
            {
                return null;
            }

            // A cover is embedded and recorded on the row only when its file exists on disk.
            bool hasCover = !string.IsNullOrWhiteSpace(localCoverPath) && File.Exists(localCoverPath);
            WriteTag(finalPath, identity, hasCover ? localCoverPath : "");

            // The WAV is kept only when the converted file is not itself a WAV and the source WAV
            // still exists. It takes the final audio name, including any ' (n)' suffix.
            // RenameTrackFile later looks for it by that name under the WAV subfolder.
            if (_appSettings.SaveLosslessWav
                && !string.Equals(extension, ".wav", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(wavFilePath) && File.Exists(wavFilePath))
            {
                string trackDirectory = Path.GetDirectoryName(finalPath)!;
                string wavDirectory = _appSettings.OrganizeWavInSubfolder ? Path.Combine(trackDirectory, "WAV") : trackDirectory;
                try
                {
                    Directory.CreateDirectory(wavDirectory);
                    File.Move(wavFilePath, GetAvailablePath(wavDirectory, Path.GetFileNameWithoutExtension(finalPath), ".wav"));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A failed WAV move is only logged; the track is still saved and the WAV stays
                    // at its old path.
                    LogService.Warning($"[Save] Lossless WAV not kept: {ex.Message}");
                }
            }

            // Unidentified tracks keep the recognizer's title but get the placeholder artist and
            // album and empty tag fields, matching the folder choice above. SizeBytes is read
            // after tagging, so it includes embedded tags and cover.
            var track = new RecordedTrack
            {
                Title = identity.Title,
                Artist = identified ? identity.Artist : _appSettings.PlaceholderUnknownArtist,
                Artists = identified ? ArtistMetadata.GetTagPerformers(identity.Artist, identity.Artists) : Array.Empty<string>(),
                AlbumArtist = identified ? identity.AlbumArtist ?? "" : "",
                Album = identified && !string.IsNullOrWhiteSpace(identity.Album) ? identity.Album : _appSettings.PlaceholderUnknownAlbum,
                Year = identified ? identity.Year ?? "" : "",
                Genre = identified ? identity.Genre ?? "" : "",
                TrackNumber = identified ? identity.TrackNumber : null,
                DiscNumber = identified ? identity.DiscNumber : null,
                RecordingSequence = recordingSequence > 0 ? recordingSequence : null,
                DurationSeconds = durationSeconds,
                DateAdded = DateTime.Now,
                SegmentStartUtc = segmentStartUtc,
                SegmentEndUtc = segmentEndUtc,
                SizeBytes = new FileInfo(finalPath).Length,
                FilePath = finalPath,
                Format = extension.TrimStart('.').ToUpperInvariant(),
                Bitrate = _appSettings.Bitrate,
                RecognitionStatus = recognitionStatus,
                CoverArtUrl = hasCover ? localCoverPath : "",
                CoverSource = hasCover ? (string.IsNullOrWhiteSpace(identity.CoverSource) ? "Online" : identity.CoverSource) : "",
                CorrelationId = correlationId ?? ""
            };

            // A fresh context is used for each save. SaveChangesAsync assigns the row's Id, which
            // the log and event below use.
            await using (var db = new MusicDbContext())
            {
                db.Tracks.Add(track);
                await db.SaveChangesAsync();
            }

            // The sequence is marked committed only after the row is stored, so a failed database
            // save leaves it uncommitted.
            MarkRecordingSequenceCommitted(recordingSequence);
            LogService.Info($"[Save] Track {track.Id} saved: '{finalPath}', status='{recognitionStatus}', seq={recordingSequence}, corr='{correlationId}'");
            TrackPersisted?.Invoke(this, new TrackPersistedEventArgs
            {
                TrackId = track.Id,
                CorrelationId = track.CorrelationId,
                DurationSeconds = durationSeconds,
                SizeBytes = track.SizeBytes,
                DateAdded = track.DateAdded
            });
            // Listeners hear TrackPersisted with the new Id first, then the general library
            // refresh.
            RaiseLibraryShouldRefresh();
            return track;
        }

        /// <summary>
        /// A recognized track number wins, and so does any recognized identity even without a
        /// number. A number is parsed from a generated title by GeneratedTrackTitle only for
        /// unidentified tracks. So an identified track without a track number gets an empty
        /// %Track%.
        /// </summary>
        private static int? ResolveFilenameTrackNumber(string? title, int? recognizedTrackNumber, bool hasRecognizedIdentity)
        {
            if (recognizedTrackNumber.HasValue || hasRecognizedIdentity)
            {
                return recognizedTrackNumber;
            }

            return GeneratedTrackTitle.TryParseNumber(title);
        }

        /// <summary>
        /// Removes every character invalid in a file name, including directory separators, rather
        /// than replacing it, then trims. Null, empty, or a name made only of invalid characters
        /// all give an empty string.
        /// </summary>
        private static string SanitizeFilename(string? name)
        {
            if (string.IsNullOrEmpty(name))
                return "";
            
            string invalidChars = new string(Path.GetInvalidFileNameChars());
            foreach (char c in invalidChars)
            {
                name = name.Replace(c.ToString(), "");
            }
            
            return name.Trim();
        }

        /// <summary>
        /// Names up to maxLength are returned unchanged. A longer name keeps its first maxLength-9
        /// characters, loses trailing spaces, dots and dashes, and gets '_' plus the first 8
        /// lowercase hex digits of the SHA-256 of the whole name. For 180 that is at most 171
        /// characters plus 9, so long names that share a prefix still come out different.
        /// </summary>
        private static string TruncateWithHash(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            {
                return value;
            }

            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)))
                .Substring(0, 8)
                .ToLowerInvariant();
            return value.Substring(0, maxLength - hash.Length - 1).TrimEnd(' ', '.', '-') + "_" + hash;
        }

        /// <summary>
        /// GenerateFilename and GenerateFilenameFromMetadata both use this, so they pick the same
        /// pattern for the same artist and title.
        /// </summary>
        private bool ShouldUseUnidentifiedFilenamePattern(string? artist, string? title)
        {
            return FilenamePatternRules.ShouldUseUnidentifiedPattern(artist, title, _appSettings.PlaceholderUnknownTitle);
        }

        /// <summary>
        /// Rebuilds a track's base name from its stored row. The time used is the local segment
        /// start, then DateAdded, then now when DateAdded was never set, so %Date% follows the
        /// start of the audio where it is known.
        /// </summary>
        internal string GenerateFilenameFromMetadata(RecordedTrack track)
        {
            bool hasIdentity = !ShouldUseUnidentifiedFilenamePattern(track.Artist, track.Title);
            return GenerateFilename(
                track.Artist,
                track.Title,
                track.Album,
                track.Year,
                track.Genre,
                ResolveFilenameTrackNumber(track.Title, track.TrackNumber, hasIdentity),
                track.DiscNumber,
                track.SegmentStartUtc?.ToLocalTime() ?? (track.DateAdded == default ? DateTime.Now : track.DateAdded),
                track.RecordingSequence);
        }

        /// <summary>
        /// Renames a track's audio file, in its current folder, to the name its metadata now gives,
        /// then renames a WAV of the same name in the WAV subfolder. Returns the new path, or the
        /// unchanged path when the name already matches. Returns null when the file is missing, is
        /// still being recorded, or the move fails. The database row is not changed here.
        /// </summary>
        private string RenameTrackFile(RecordedTrack track)
        {
            try
            {
                // 1. Rename Audio File
                string currentPath = track.FilePath;
                if (!File.Exists(currentPath))
                {
                    return null;
                }

                // Do not rename the file currently being recorded
                if (currentPath == this.currentWavPath)
                {
                    LogService.Warning($"[Rename] Skipped: File is currently being recorded: {currentPath}");
                    return null;
                }

                string dir = Path.GetDirectoryName(currentPath);
                string ext = Path.GetExtension(currentPath);
                string newBaseName = GenerateFilenameFromMetadata(track);
                string newPath = Path.Combine(dir, newBaseName + ext);

                // Handle filename collision upfront
                string finalPath = newPath;
                // The comparison ignores case, so a new name that differs only in letter case
                // counts as already correct and no rename happens.
                if (string.Equals(currentPath, finalPath, StringComparison.OrdinalIgnoreCase))
                {
                    return currentPath;
                }

                // Counts up ' (1)', ' (2)' and so on until a name is free. If the file is already
                // 'Name (1)' and 'Name' belongs to another file, the loop passes over its own name
                // and the file moves to 'Name (2)'.
                int dupIndex = 1;
                while (File.Exists(finalPath))
                {
                    string candidate = Path.Combine(dir, $"{newBaseName} ({dupIndex}){ext}");
                    finalPath = candidate;
                    dupIndex++;
                }

                // Perform audio rename
                File.Move(currentPath, finalPath);
                LogService.Info($"[Rename] File renamed: {Path.GetFileName(currentPath)} -> {Path.GetFileName(finalPath)}");

                // --- ASSOCIATED WAV RENAME ---
                try
                {
                    // Only the WAV subfolder is searched, and only for the old base name with
                    // .wav. A WAV kept beside the audio file is not renamed.
                    string wavDir = Path.Combine(dir, "WAV");
                    string foundWavPath = "";
                    
                    // Look for WAV with same basename as current audio file
                    string expectedWavName = Path.GetFileNameWithoutExtension(currentPath) + ".wav";
                    string expectedWavPath = Path.Combine(wavDir, expectedWavName);
                    
                    if (File.Exists(expectedWavPath))
                    {
                        foundWavPath = expectedWavPath;
                    }
                    else if (Directory.Exists(wavDir))
                    {
                        LogService.Info($"[Rename] WAV not renamed: no deterministic same-name match found.");
                    }

                    // foundWavPath is set only when expectedWavPath existed; the existence test is
                    // repeated here right before renaming.
                    if (!string.IsNullOrEmpty(foundWavPath) && File.Exists(foundWavPath))
                    {
                        string newWavName = Path.GetFileNameWithoutExtension(finalPath) + ".wav";
                        
                        string newWavPath = Path.Combine(wavDir, newWavName);
                        
                        // Handle WAV collision
                        int wDup = 1;
                        // The loop stops early when the candidate is the WAV itself, so a WAV that
                        // already has the new name is left in place.
                        while (File.Exists(newWavPath) && !string.Equals(newWavPath, foundWavPath, StringComparison.OrdinalIgnoreCase))
                        {
                            string wBase = Path.GetFileNameWithoutExtension(finalPath);
                            newWavPath = Path.Combine(wavDir, $"{wBase} ({wDup}).wav");
                            wDup++;
                        }
                        
                        if (!string.Equals(foundWavPath, newWavPath, StringComparison.OrdinalIgnoreCase))
                        {
                            File.Move(foundWavPath, newWavPath);
                            LogService.Info($"[Rename] Associated WAV renamed: {Path.GetFileName(foundWavPath)} -> {Path.GetFileName(newWavPath)}");
                        }
                        else
                        {
                            LogService.Info($"[Rename] WAV filename unchanged, skipping");
                        }
                    }
                    else if (Directory.Exists(wavDir))
                    {
                        LogService.Info($"[Rename] No matching WAV found in: {wavDir}");
                    }
                    else
                    {
                        LogService.Info($"[Rename] WAV directory does not exist: {wavDir}");
                    }
                }
                catch (Exception ex)
                {
                    LogService.Warning($"[Rename] Failed to rename associated WAV: {ex.Message}");
                }

                return finalPath;
            }
            catch (Exception ex)
            {
                // Any failure of the audio rename returns null; in that case the WAV has not been
                // touched.
                LogService.Warning($"[Rename] Failed to rename file (in use?): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Writes title, performers, album artist, album, year, genre, track, disc and front cover
        /// into the file's tags, retrying while the file is locked. Title, album and album artists
        /// are always overwritten, even with null or empty values. Year is set only when it parses
        /// as an unsigned integer. Empty genre, track and disc leave the existing values.
        /// </summary>
        private void WriteTag(string path, AcrRecognitionResult info, string localCoverPath)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            if (!IsTagWriteSupported(path))
            {
                LogService.Info($"[Tag] Skipping tag write for unsupported format: {Path.GetExtension(path)}");
                return;
            }

            // Up to 10 attempts with waits of 500, 1000, 1500, 2000 and 2500 ms, then 3000 ms four
            // times: 19.5 s in all. Thread.Sleep blocks the calling thread during these waits.
            int maxRetries = 10;
            int successAttempt = 0;
            
            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    using (var f = TagLib.File.Create(path))
                    {
                        f.Tag.Title = info.Title;
                        f.Tag.Performers = ArtistMetadata.GetTagPerformers(info.Artist, info.Artists);
                        f.Tag.AlbumArtists = string.IsNullOrWhiteSpace(info.AlbumArtist)
                            ? Array.Empty<string>()
                            : new[] { info.AlbumArtist };
                        f.Tag.Album = info.Album;
                        if (!string.IsNullOrEmpty(info.Year) && uint.TryParse(info.Year, out uint y)) f.Tag.Year = y;
                        if (!string.IsNullOrEmpty(info.Genre)) f.Tag.Genres = new[] { info.Genre };
                        if (info.TrackNumber.HasValue) f.Tag.Track = (uint)info.TrackNumber.Value;
                        if (info.DiscNumber.HasValue) f.Tag.Disc = (uint)info.DiscNumber.Value;

                        // --- COVER SUPPORT ---
                        if (!string.IsNullOrEmpty(localCoverPath) && File.Exists(localCoverPath))
                        {
                            // The picture is loaded from the cover file, and the new array
                            // replaces all pictures already in the tag. Without a cover file,
                            // existing pictures are kept.
                            var picture = new TagLib.Picture(localCoverPath)
                            {
                                Type = PictureType.FrontCover,
                                Description = "Cover"
                            };
                            f.Tag.Pictures = new TagLib.IPicture[] { picture };
                        }
                        
                        f.Save();
                    }

                    successAttempt = i + 1;
                    if (i > 0) LogService.Info($"[Tag] WriteTag succeeded on attempt {successAttempt}/{maxRetries} for {Path.GetFileName(path)}");
                    break; // サクセス
                }
                catch (IOException) // File locked or in use
                {
                    int backoff = Math.Min(500 * (i + 1), 3000); // capped at 3s
                    LogService.Warning($"[Tag] WriteTag attempt {i + 1}/{maxRetries} failed (file locked), will retry in {backoff}ms... Path: {Path.GetFileName(path)}");
                    // The last attempt does not sleep. The failure is logged and the method
                    // returns without throwing, so callers go on with an untagged file.
                    if (i == maxRetries - 1)
                    {
                        LogService.Error($"[Tag] WriteTag failed after {maxRetries} attempts for {path}");
                        break; // Exit loop after max retries
                    }
                    System.Threading.Thread.Sleep(backoff);
                    continue;
                }
                catch (UnauthorizedAccessException) // May also be transient lock on Windows
                {
                    int backoff = Math.Min(500 * (i + 1), 3000);
                    LogService.Warning($"[Tag] WriteTag attempt {i + 1}/{maxRetries} failed (access denied), will retry in {backoff}ms... Path: {Path.GetFileName(path)}");
                    if (i == maxRetries - 1)
                    {
                        LogService.Error($"[Tag] WriteTag failed after {maxRetries} attempts for {path}");
                        break;
                    }
                    System.Threading.Thread.Sleep(backoff);
                    continue;
                }
                catch (Exception ex)
                {
                    // Any other exception is logged and ends the attempts at once, with no retry.
                    LogService.Error($"[Tag] WriteTag failed with unexpected error on attempt {i + 1} for {path}", ex);
                    break;
                }
            }
        }

        /// <summary>
        /// Sets RecognitionStatus on a stored row. An unknown Id is ignored, and any error is
        /// logged rather than thrown.
        /// </summary>
        private async Task UpdateTrackStatusAsync(int trackId, string status)
        {
            try
            {
                using var db = new MusicDbContext();
                var t = await db.Tracks.FindAsync(trackId);
                if (t != null)
                {
                    t.RecognitionStatus = status;
                    await db.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                LogService.Warning($"[Status] Failed to update track {trackId} status: {ex.Message}");
            }
        }

        /// <summary>
        /// _metadataRetryWorkerActive is a 0/1 flag set atomically, so at most one worker runs and
        /// a call made while one runs returns at once. The flag is cleared in finally whenever the
        /// worker exits.
        /// </summary>
        private void StartMetadataRetryWorker()
        {
            if (Interlocked.CompareExchange(ref _metadataRetryWorkerActive, 1, 0) != 0)
            {
                return;
            }

            RegisterBackgroundTask(Task.Run(async () =>
            {
                try
                {
                    await ProcessPendingMetadataRetriesAsync();
                }
                finally
                {
                    Interlocked.Exchange(ref _metadataRetryWorkerActive, 0);
                }
            }));
        }

        /// <summary>
        /// Keeps the task table in line with a track's missing fields. It removes the task when
        /// nothing is missing, adds one due in 30 s when something is, or updates the existing one.
        /// It then starts the worker, which does nothing if a worker is already running.
        /// </summary>
        private async Task QueueMetadataRetryIfNeededAsync(int trackId)
        {
            await using var db = new MusicDbContext();
            var track = await db.Tracks.FindAsync(trackId);
            if (track == null) return;

            string missing = string.Join(",", MetadataMergePolicy.GetMissingFields(track));
            // SingleOrDefaultAsync expects at most one task per track; EF Core throws if more than
            // one matches.
            var entry = await db.MetadataEnrichmentTasks
                .SingleOrDefaultAsync(task => task.TrackId == trackId);

            if (string.IsNullOrEmpty(missing))
            {
                if (entry != null)
                {
                    db.MetadataEnrichmentTasks.Remove(entry);
                }
                await db.SaveChangesAsync();
                return;
            }

            if (entry == null)
            {
                db.MetadataEnrichmentTasks.Add(new MetadataEnrichmentTask
                {
                    TrackId = trackId,
                    MissingFields = missing,
                    CreatedUtc = DateTime.UtcNow,
                    NextAttemptUtc = DateTime.UtcNow.AddSeconds(30)
                });
                LogService.Info($"[EnrichRetry] Queued Track {trackId}; missing={missing}; first retry in 30s");
            }
            else
            {
                entry.MissingFields = missing;
                // A task never attempted is brought forward to 30 s from now if it was due later.
                // Tasks already attempted keep the backoff the worker set.
                if (entry.AttemptCount == 0 && entry.NextAttemptUtc > DateTime.UtcNow.AddSeconds(30))
                {
                    entry.NextAttemptUtc = DateTime.UtcNow.AddSeconds(30);
                    LogService.Info($"[EnrichRetry] Accelerated Track {trackId}; missing={missing}; first retry in 30s");
                }
            }

            await db.SaveChangesAsync();
            StartMetadataRetryWorker();
        }

        /// <summary>
        /// Loops until cancellation, or until no task with attempts left remains. Each pass takes
        /// the earliest due task, counts the attempt and saves the next due time before enrichment
        /// runs, so an attempt that throws still counts. Tasks that reach MetadataRetryMaxAttempts
        /// stay in the table but are no longer selected.
        /// </summary>
        private async Task ProcessPendingMetadataRetriesAsync()
        {
            try
            {
                while (!_cancellationTokenSource.IsCancellationRequested)
                {
                    // While recording is active, the worker pauses in one-minute steps and does no
                    // database or network work.
                    if (IsRecording)
                    {
                        await Task.Delay(TimeSpan.FromMinutes(1), _cancellationTokenSource.Token);
                        continue;
                    }

                    // `await using var` disposes this context at the end of each loop pass,
                    // including on continue.
                    await using var db = new MusicDbContext();
                    var task = await db.MetadataEnrichmentTasks
                        .Where(item => item.NextAttemptUtc <= DateTime.UtcNow && item.AttemptCount < MetadataRetryMaxAttempts)
                        .OrderBy(item => item.NextAttemptUtc)
                        .FirstOrDefaultAsync(_cancellationTokenSource.Token);

                    if (task == null)
                    {
                        // With nothing due yet, the worker sleeps until the earliest remaining
                        // task, for at least 1 s. When no task with attempts left remains, it
                        // returns and the worker ends.
                        var nextTrackValue = await db.MetadataEnrichmentTasks
                            .Where(item => item.AttemptCount < MetadataRetryMaxAttempts)
                            .OrderBy(item => item.NextAttemptUtc)
                            .Select(item => (DateTime?)item.NextAttemptUtc)
                            .FirstOrDefaultAsync(_cancellationTokenSource.Token);

                        if (!nextTrackValue.HasValue)
                        {
                            return;
                        }

                        TimeSpan wait = nextTrackValue.Value - DateTime.UtcNow;
                        if (wait < TimeSpan.FromSeconds(1))
                        {
                            wait = TimeSpan.FromSeconds(1);
                        }
                        await Task.Delay(wait, _cancellationTokenSource.Token);
                        continue;
                    }

                    var track = await db.Tracks.FindAsync(new object[] { task.TrackId }, _cancellationTokenSource.Token);
                    // A deleted row or a missing audio file drops the task without counting an
                    // attempt.
                    if (track == null || !File.Exists(track.FilePath))
                    {
                        db.MetadataEnrichmentTasks.Remove(task);
                        await db.SaveChangesAsync(_cancellationTokenSource.Token);
                        continue;
                    }

                    task.AttemptCount++;
                    task.LastAttemptUtc = DateTime.UtcNow;
                    // Example: after the second attempt AttemptCount is 2, so the next try comes 2
                    // minutes later; from the fourth attempt on, the gap is 15 minutes.
                    TimeSpan delay = task.AttemptCount switch
                    {
                        1 => TimeSpan.FromSeconds(30),
                        2 => TimeSpan.FromMinutes(2),
                        3 => TimeSpan.FromMinutes(5),
                        _ => TimeSpan.FromMinutes(15)
                    };
                    task.NextAttemptUtc = DateTime.UtcNow.Add(delay);
                    LogService.Info($"[EnrichRetry] Attempt {task.AttemptCount}/5 for Track {task.TrackId}; missing={task.MissingFields}; next retry in {delay.TotalSeconds:0}s");
                    await db.SaveChangesAsync(_cancellationTokenSource.Token);

                    // Only identity fields go into the retry, so enrichment works from the artist,
                    // title and album as currently stored.
                    var retryInfo = new AcrRecognitionResult
                    {
                        Artist = track.Artist,
                        Artists = track.Artists,
                        Title = track.Title,
                        Album = track.Album,
                        AlbumArtist = track.AlbumArtist
                    };

                    // File.Exists on CoverArtUrl works because SaveTrackToLibraryAsync stores a
                    // local cover path there.
                    var (resolvedLocalCoverPath, enrichment) = await EnrichAndDownloadCoverAsync(retryInfo, File.Exists(track.CoverArtUrl), false, false, true, false);
                    // The row is updated only when a cover path came back or enrichment found
                    // data. Either way the track is queued again, which deletes its task once
                    // nothing is missing.
                    if (!string.IsNullOrEmpty(resolvedLocalCoverPath) || enrichment?.Found == true)
                    {
                        await UpdateCoverOnlyAsync(track.Id, resolvedLocalCoverPath, enrichment, false, track, null, null);
                    }
                    await QueueMetadataRetryIfNeededAsync(track.Id);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other error stops the worker with the task still queued; the next call to
                // QueueMetadataRetryIfNeededAsync starts a new worker.
                LogService.Warning($"[EnrichRetry] Background retry stopped: {ex.Message}");
            }
        }

        /// <summary>
        /// Probes the system proxy once per process. If the proxy chosen for a sample HTTP address
        /// cannot be reached over TCP within 500 ms, the process-wide default proxy is replaced by
        /// an empty WebProxy and _forceNoProxy is set. Later calls only copy the cached result into
        /// _forceNoProxy.
        /// </summary>
        private void CheckAndFixProxySettings()
        {
            // Proof check runs only once per application process.
            if (_proxyCheckDone)
            {
                _forceNoProxy = _proxyCheckResult;
                return;
            }

            try
            {
                // Get system default proxy
                var systemProxy = System.Net.WebRequest.GetSystemWebProxy();
                if (systemProxy == null)
                {
                    _proxyCheckDone = true;
                    return;
                }

                // Target URI (arbitrary endpoint just to query proxy resolution)
                Uri targetUri = new Uri("http://www.google.com");
                // GetProxy returns the target itself when that address bypasses the proxy, and the
                // check below treats that as no proxy.
                Uri proxyUri = systemProxy.GetProxy(targetUri);

                // Proxy is not configured or returned the target directly
                if (proxyUri == null || proxyUri == targetUri)
                {
                    _proxyCheckDone = true;
                    return;
                }

                LogService.Info($"[Network] Detected system proxy: {proxyUri}");

                // Check connectivity toward the resolved proxy server
                using (var sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    // BeginConnect with a 500 ms wait bounds the probe, and the socket is disposed
                    // when the using block ends, whether or not the connect finished.
                    var result = sock.BeginConnect(proxyUri.Host, proxyUri.Port, null, null);
                    bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(500), true);

                    if (success && sock.Connected)
                    {
                        LogService.Info("[Network] Proxy is active and reachable. Keeping system settings.");
                    }
                    else
                    {
                        LogService.Warning("[Network] Proxy port unreachable (Connection Refused/Timeout). Detected stale proxy settings.");
                        LogService.Warning("[Network] Disabling proxy for this process (affects all HttpClient instances).");
                        
                        // Disable default proxy behavior for this process
                        System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy();
                        
                        _proxyCheckResult = true; // Cache result: disable proxy
                        _forceNoProxy = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the system settings stay in force, and the finally block still
                // marks the check done, so it is not repeated.
                LogService.Warning($"[Network] Proxy check failed: {ex.Message}. Using default settings.");
            }
            finally
            {
                _proxyCheckDone = true;
            }
        }

        /// <summary>
        /// Takes and clears the pending split under the lock and logs outside it. Clearing also
        /// ends every commit attempt scheduled for it, because TryCommitPendingSplit returns when
        /// no split matches its token. With nothing pending this does nothing.
        /// </summary>
        private void CancelPendingSplit(string reason)
        {
            PendingSplit? ps;
            lock (_pendingSplitLock)
            {
                ps = _pendingSplit;
                _pendingSplit = null;
            }
            if (ps != null)
            {
                LogService.Info($"[CutDecision] PendingSplit canceled. segId={ps.SegmentId}, corr='{ps.CorrelationId}', wav='{ps.WavPath}', prevToken={ps.Token}, reason='{reason}', meta='{ps.Meta.Summary}'");
            }
        }

        /// <summary>
        /// Records a candidate cut for the current segment under a new token and schedules the
        /// first commit attempt on the thread pool. Arming replaces any earlier pending split,
        /// whose scheduled retries then see a token mismatch and stop. Nothing is armed while a cut
        /// is being finalized.
        /// </summary>
        private void ArmPendingSplit(MediaInfo meta, string reason, BoundarySignalTiming boundarySignal = null)
        {
            if (_cutPendingFinalize) return;

            // The expected source is captured now, so a later commit can see that another player
            // has taken over. An error here leaves it empty, which turns that check off.
            string expectedSrc = "";
            try
            {
                if (_smtcMonitor?.IsRecordingSessionLocked ?? false)
                {
                    expectedSrc = _smtcMonitor?.RecordingLockedSourceAppId ?? "";
                }
                else
                {
                    expectedSrc = _smtcMonitor?.EffectiveSourceAppId ?? "";
                }
            }
            catch (Exception ex)
            {
                LogService.Error("[PendingSplit] Failed to resolve expected source app ID: " + ex.Message, ex);
            }

            PendingSplit ps;
            lock (_pendingSplitLock)
            {
                // Incrementing under the lock gives each armed split its own token.
                _pendingSplitToken++;
                long token = _pendingSplitToken;
                var segId = _currentSegmentId;
                var wavPath = currentWavPath;
                var correlationId = GetCorrelationIdForWavPath(wavPath);

                ps = new PendingSplit
                {
                    Token = token,
                    SegmentId = segId,
                    WavPath = wavPath,
                    CorrelationId = correlationId,
                    ExpectedSourceAppId = expectedSrc,
                    Meta = meta,
                    BoundarySignal = boundarySignal,
                    Attempts = 0
                };
                _pendingSplit = ps;
            }

            LogService.Info($"[CutDecision] PendingSplit armed. {GetCurrentSegmentDebugTag()}, token={ps.Token}, reason='{reason}', expectedSource='{ps.ExpectedSourceAppId}', meta='{meta.Summary}'");

            // The first commit attempt runs on the thread pool, so the caller does not wait for
            // the checks.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Yield();
                    TryCommitPendingSplit(ps.Token, reason);
                }
                catch (Exception ex)
                {
                    LogService.Error("[PendingSplit] ArmPendingSplit background task failed: " + ex.Message, ex);
                }
            });
        }

        /// <summary>
        /// Checks a pending split in order: same segment with an open writer, playback, same source
        /// app, a usable baseline identity, then a real track change. Any failure cancels the
        /// split. Only a not-playing state is retried, with policy delays and a limit of 4 passed
        /// to CutDecisionPolicy. When every check passes, the split is cleared and the cut arbiter
        /// is asked to cut with the incoming metadata.
        /// </summary>
        private void TryCommitPendingSplit(long token, string initialReason)
        {
            PendingSplit ps;
            lock (_pendingSplitLock)
            {
                // A stale call exits here: the split was cancelled, committed, or replaced by a
                // newer arm. Attempts is counted under the lock.
                if (_pendingSplit == null) return;
                if (_pendingSplit.Token != token) return;
                ps = _pendingSplit;
                ps.Attempts++; // PendingSplit commit試行回数
            }

            // 0) セグメント整合
            bool segOk = false;
            try
            {
                lock (_stateLock)
                {
                    // The split holds only for the segment and WAV it was armed on, and only while
                    // non-silent audio is being written.
                    segOk = !isSilent
                            && writer != null
                            && _currentSegmentId == ps.SegmentId
                            && string.Equals(currentWavPath, ps.WavPath, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                LogService.Error("[PendingSplit] Segment consistency check failed: " + ex.Message, ex);
            }

            if (!segOk)
            {
                CancelPendingSplit("SegmentChanged");
                return;
            }

            // 1) Wait until actually playing (or session locked)
            bool playOk = false;
            try { playOk = IsPlayingAndSessionOk(); }
            catch (Exception ex) 
            {
                LogService.Error("[PendingSplit] PlayingLike check failed: " + ex.Message, ex);
            }

            if (!playOk)
            {
                if (CutDecisionPolicy.ShouldRetryPendingSplit(ps.Attempts, 4))
                {
                    int delayMs = CutDecisionPolicy.GetPendingSplitRetryDelayMs(ps.Attempts);
                    LogService.Info($"[CutDecision] PendingSplit retry scheduled (not PlayingLike). {GetCurrentSegmentDebugTag()}, token={ps.Token}, attempt={ps.Attempts}, delayMs={delayMs}, initialReason='{initialReason}', status='{_smtcMonitor?.PlaybackStatus}'");
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(delayMs);
                            TryCommitPendingSplit(token, initialReason);
                        }
                        catch (Exception ex)
                        {
                            LogService.Error("[PendingSplit] Retry background task failed: " + ex.Message, ex);
                        }
                    });
                    return;
                }

                CancelPendingSplit("NotPlayingLike");
                return;
            }

            // SMTCセッション変更チェック: セッションが変わったらPendingSplitをキャンセル
            try
            {
                // A blank value on either side skips this check, so a source that could not be
                // resolved never cancels the split.
                string currentSourceAppId = "";
                if (_smtcMonitor?.IsRecordingSessionLocked ?? false)
                {
                    currentSourceAppId = _smtcMonitor?.RecordingLockedSourceAppId ?? "";
                }
                else
                {
                    currentSourceAppId = _smtcMonitor?.EffectiveSourceAppId ?? "";
                }
                if (!string.IsNullOrWhiteSpace(ps.ExpectedSourceAppId) && !string.IsNullOrWhiteSpace(currentSourceAppId) && 
                    !string.Equals(ps.ExpectedSourceAppId, currentSourceAppId, StringComparison.OrdinalIgnoreCase))
                {
                    CancelPendingSplit("CrossSessionDrift:" + ps.ExpectedSourceAppId + "->" + currentSourceAppId);
                    return;
                }

            }
            catch (Exception ex)
            {
                // An error in this check is logged and the commit goes on.
                LogService.Error("[PendingSplit] Cross-session drift check failed: " + ex.Message, ex);
            }

            // 2) 差分チェック（現在の確定識別子と PendingSplit のmetaが違うことが前提）
            // Seek/初回ガードのため、最終確定識別子を取得。
            // 確定でき得る strong meta だけ通し、弱いままなら fail closed する。
            MediaInfo? baselineMeta = _currentSegmentContext?.Identity ?? _currentRecordingMetadata;
            // The baseline is the current segment's identity, then the recording metadata, then
            // the final identity stored for the current WAV.
            if (baselineMeta == null)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(currentWavPath) && TryGetFinalIdentityAsMediaInfo(currentWavPath, out var filled))
                    {
                        baselineMeta = filled;
                    }
                }
                catch (Exception ex)
                {
                    LogService.Error("[PendingSplit] Failed to resolve baseline identity: " + ex.Message, ex);
                }
            }

            bool incomingStrong = HasUsableSmtcTrackIdentity(ps.Meta);

            // Without a baseline, only strong incoming metadata may go on. With one, weak metadata
            // that the policy judges to be the same track cancels the split.
            if (baselineMeta == null)
            {
                if (!incomingStrong)
                {
                    CancelPendingSplit("NoBaselineIdentity");
                    return;
                }
                LogService.Info($"[PendingSplit] No baseline identity, but incoming meta is complete. Proceeding with cut: '{ps.Meta.Title}'");
            }
            else
            {
                if (!incomingStrong && CutDecisionPolicy.ShouldSuppressWeakMediaChange(baselineMeta, ps.Meta, MetadataStrength.Weak))
                {
                    CancelPendingSplit("WeakSameTrack");
                    return;
                }
            }

            // If IsSameTrack throws, diff stays true and the commit goes on to the strength check.
            bool diff = true;
            try { diff = (baselineMeta == null) || IsSameTrack(baselineMeta, ps.Meta) == false; }
            catch (Exception ex)
            {
                LogService.Error("[PendingSplit] IsSameTrack check failed: " + ex.Message, ex);
            }

            if (!diff)
            {
                CancelPendingSplit("NoLongerDifferent");
                return;
            }
            // Weak incoming metadata is never committed: even when it differs from the baseline,
            // the split is cancelled.
            MediaInfo? commitMeta = incomingStrong ? ps.Meta : null;
            if (commitMeta == null)
            {
                CancelPendingSplit("WeakMediaChangeIdentity");
                LogService.Info($"[CutDecision] PendingSplit canceled because MediaChange identity is not trusted. Waiting for Timeline/PauseStop/Silence confirmation. {GetCurrentSegmentDebugTag()}, token={token}, meta='{ps.Meta.Summary}'");
                return;
            }

            // 3) Commit
            lock (_pendingSplitLock)
            {
                // The split is cleared only if it still carries this token, since a newer arm may
                // have replaced it while the checks ran outside the lock.
                if (_pendingSplit != null && _pendingSplit.Token == token)
                    _pendingSplit = null;
            }

            // A source guard rejection ends the commit here. The split has already been cleared,
            // so it is not retried.
            if (!CanAcceptSmtcBoundary(CutTriggerSource.MediaChange, ps.Meta, out var blockReason))
            {
                LogService.Info($"[CutDecision] PendingSplit commit canceled by source guard. {GetCurrentSegmentDebugTag()}, token={token}, reason='{blockReason}'");
                return;
            }

            LogService.Info($"[CutDecision] PendingSplit commit. {GetCurrentSegmentDebugTag()}, token={token}, initialReason='{initialReason}', meta='{ps.Meta.Summary}'");
            // CutArbiter を経由して切る（境界シグナル付き）
            if (RequestCutWithBoundarySignal(CutTriggerSource.MediaChange, commitMeta, ps.Meta, ps.BoundarySignal))
            {
                // The keep-alive is marked only when the arbiter accepted the cut.
                try { MarkSmtcKeepAlive(DateTime.UtcNow, "Cut:PendingSplit"); }
                catch (Exception ex) { LogService.Error("[PendingSplit] MarkSmtcKeepAlive failed: " + ex.Message, ex); }
            }
            else
            {
                LogService.Info($"[CutDecision] PendingSplit commit rejected by CutArbiter. {GetCurrentSegmentDebugTag()}, token={token}");
            }
        }

        /// <summary>
        /// Stores a PendingTransportBoundary instead of cutting now, so the cut can wait for the
        /// audio that follows the notice. Its frame is the end of the buffered PCM tail, with a
        /// search plan around it. This works only for SMTC segmentation with a deferred tail that
        /// belongs to the current writer; otherwise it returns false and stores nothing.
        /// </summary>
        private bool TryDeferSongBoundary(CutTriggerSource source, MediaInfo guard, BoundarySignalTiming signal)
        {
            lock (_writerIoLock)
            {
                if (writer == null || !_currentSegmentationIsSmtc || _deferredPcmTail == null || !ReferenceEquals(writer, _deferredTailWriter))
                {
                    return false;
                }

                DateTime detectedUtc = DateTime.UtcNow;
                SpytifyBoundaryFinder.Plan plan = CreateSpytifyBoundaryPlan(_deferredPcmTail, writer, detectedUtc);
                // Any earlier pending boundary is replaced. The new one records the identity of
                // the segment being closed, the guard identity from the notice, and evidence
                // seeded from this first plan.
                _pendingTransportBoundary = new PendingTransportBoundary(writer, _deferredPcmTail.EndFrame, detectedUtc, _currentSegmentContext?.Identity ?? _currentRecordingMetadata)
                {
                    Source = source,
                    GuardIdentity = guard,
                    Signal = signal,
                    ArbiterReserved = true,
                    Resumed = true,
                    Search = plan,
                    SongEvidence = new SongBoundaryEvidence(source, plan)
                };
                LogService.Info($"[TransportBoundary] source={source} accepted as candidate; awaiting surrounding PCM.");
                return true;
            }
        }

        /// <summary>
        /// A Closed status can arrive while the player hands over to the next song: keep the
        /// recording running and let the surrounding PCM decide the cut, as for a song boundary.
        /// </summary>
        private bool TryDeferClosedBoundary(MediaInfo? identity)
        {
            // A pending boundary already covers this change, so the Closed status is absorbed and
            // reported as deferred.
            if (_pendingTransportBoundary != null)
            {
                return true;
            }

            // The Closed status is handled as a PauseStop boundary with that source's boundary
            // signal.
            return TryDeferSongBoundary(CutTriggerSource.PauseStop, identity, GetBoundarySignal(CutTriggerSource.PauseStop));
        }

        /// <summary>Joins a second SMTC notice for the same song change into the pending boundary.</summary>
        private void TryMergePendingSongBoundary(CutTriggerSource source, MediaInfo? guard, object? mediaSession)
        {
            // Runs under the writer lock, so the pending boundary, writer and tail are read
            // together as TryDeferSongBoundary writes them.
            lock (_writerIoLock)
            {
                var pending = _pendingTransportBoundary;
                if (pending == null)
                {
                    return;
                }

                // A usable identity from the later notice replaces the guard, even when the PCM
                // merge below is skipped.
                if (guard != null && HasUsableSmtcTrackIdentity(guard))
                {
                    pending.GuardIdentity = guard;
                }

                if (pending.SongEvidence == null || writer == null || _deferredPcmTail == null || !ReferenceEquals(writer, _deferredTailWriter))
                {
                    return;
                }

                // A fresh plan for the current time is merged into the evidence; here the merge
                // result is only logged.
                var plan = CreateSpytifyBoundaryPlan(_deferredPcmTail, writer, DateTime.UtcNow);
                string merge = pending.SongEvidence.Merge(source, plan);
                LogService.Info($"[TransportBoundary] source={source} merged into pending {pending.Source} boundary: {merge}, session={(mediaSession != null ? "Y" : "N")}");
            }
        }

        /// <summary>
        /// Completes a deferred song boundary once the PCM after the notice has arrived:
        /// the cut then lands on the quiet point the search plan finds.
        /// </summary>
        private void CompletePendingTransportBoundary()
        {
            // The pending boundary is read without the lock. _completingTransportBoundary keeps
            // the method from running again while RequestCutCore is cutting.
            var pending = _pendingTransportBoundary;
            if (pending == null || _completingTransportBoundary)
            {
                return;
            }

            long bufferedEndFrame;
            lock (_writerIoLock)
            {
                if (writer == null || !ReferenceEquals(writer, pending.Writer)
                    || _deferredPcmTail == null || !ReferenceEquals(_deferredTailWriter, pending.Writer))
                {
                    // The writer was closed by another path; the boundary is obsolete.
                    _pendingTransportBoundary = null;
                    return;
                }
                bufferedEndFrame = _deferredPcmTail.EndFrame;
            }

            // The cut waits until the buffered tail reaches the upper end of the search window.
            // The merged evidence's window is used first, then the original plan's, then the
            // boundary frame itself. Example: with Hi at frame 96000 and the tail ending at 90000,
            // the method returns and the boundary is tried again on a later call.
            long requiredFrame = pending.SongEvidence?.Search.Hi ?? pending.Search?.Hi ?? pending.Frame;
            if (bufferedEndFrame < requiredFrame)
            {
                return;
            }

            _completingTransportBoundary = true;
            try
            {
                // The guard identity is passed for both identity arguments of the cut.
                bool cut = RequestCutCore(pending.Source, pending.GuardIdentity, pending.GuardIdentity, pending.Signal);
                LogService.Info($"[TransportBoundary] source={pending.Source} completed. cut={cut}, {GetCurrentSegmentDebugTag()}");
            }
            finally
            {
                // The pending boundary is cleared only if it is still the one just completed, so a
                // boundary deferred during the cut is kept.
                _completingTransportBoundary = false;
                if (ReferenceEquals(_pendingTransportBoundary, pending))
                {
                    _pendingTransportBoundary = null;
                }
            }
        }
    }
}
