/*
 * Holds the millisecond timings for switching between media sessions in an immutable record. Any
 * value can be overridden at creation through its init setter or a with expression. DefaultStable
 * is one shared instance with every default, and ToLogString prints all twelve values on one line.
 */
namespace PrivoTra
{
    /// <summary>
    /// SMTC / WASAPI 切换策略中心。
    /// 这里固化当前项目的“驻留 + 去抖 + 静音释放 + 锁续持”参数。
    /// </summary>
    public sealed record SmtcSwitchPolicy
    {
        public int SwitchingGraceWindowMs { get; init; } = 3000;
        public int CandidateStableMs { get; init; } = 2000;
        public int EffectiveMinResidenceMs { get; init; } = 3000;
        public int EffectiveSwitchCooldownMs { get; init; } = 4000;
        /// <summary>
        /// SwitchCooldownMs (20000) and EffectiveSwitchCooldownMs (4000) are separate settings, so
        /// changing one leaves the other as it is.
        /// </summary>
        public int SwitchCooldownMs { get; init; } = 20000;
        public int LockedMissingAutoFollowStartMs { get; init; } = 1500;
        public int LockedMissingAutoReleaseMs { get; init; } = 6000;
        public int LockedStallMsWhenPlaying { get; init; } = 2500;
        public int LockedStallMsWhenNotPlaying { get; init; } = 800;
        public int TimelineActiveGraceMs { get; init; } = 3000;
        public int SessionActivityGraceMs { get; init; } = 4000;
        public int PlaybackStopCutDelayMs { get; init; } = 1500;

        /// <summary>
        /// Created once; because every setter is init-only, callers derive variants with a with
        /// expression and this shared instance never changes.
        /// </summary>
        public static SmtcSwitchPolicy DefaultStable { get; } = new();

        public string ToLogString()
        {
            // Log labels differ from the property names (for example SwitchCooldownMs prints as
            // Cooldown and CandidateStableMs as Stable), so log searches need the short labels.
            return $"Grace={SwitchingGraceWindowMs}ms, Stable={CandidateStableMs}ms, Cooldown={SwitchCooldownMs}ms, " +
                   $"EffectiveMin={EffectiveMinResidenceMs}ms, EffectiveCooldown={EffectiveSwitchCooldownMs}ms, " +
                   $"LockMissingFollow={LockedMissingAutoFollowStartMs}ms, LockMissingRelease={LockedMissingAutoReleaseMs}ms, " +
                   $"LockedStall(P/N)={LockedStallMsWhenPlaying}/{LockedStallMsWhenNotPlaying}ms, " +
                   $"TimelineGrace={TimelineActiveGraceMs}ms, ActivityGrace={SessionActivityGraceMs}ms, StopCutDelay={PlaybackStopCutDelayMs}ms";
        }
    }
}
