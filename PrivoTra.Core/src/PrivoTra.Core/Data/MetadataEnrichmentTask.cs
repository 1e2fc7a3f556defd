/*
 * One row per track awaiting metadata enrichment: MusicDbContext gives TrackId a unique index and
 * indexes NextAttemptUtc for scheduling lookups.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace PrivoTra.Core.Data
{
    public class MetadataEnrichmentTask
    {
        [Key]
        public int Id { get; set; }
        public int TrackId { get; set; }
        public string MissingFields { get; set; } = string.Empty;
        public int AttemptCount { get; set; }
        public DateTime NextAttemptUtc { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime? LastAttemptUtc { get; set; }
    }
}
