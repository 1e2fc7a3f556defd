/*
 * Runs a same-day recording schedule on the UI thread's DispatcherTimer. Each tick first closes
 * the current recording when it ends or was stopped externally, then starts, skips or expires
 * today's enabled Pending tasks. Task state lives in the observable Tasks collection and the
 * single _current field. Changes are saved through ScheduleStorage, and failures raise a throttled
 * PersistenceFailed event. AddTask, ToggleTask and DeleteTask re-evaluate whether the timer should
 * run; it polls every second while recording or near a start, otherwise every thirty seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using PrivoTra.Data;
using System.Collections.ObjectModel;

namespace PrivoTra {

    public class SchedulerService : IDisposable {
        private readonly RecordingService _recordingService;
        private readonly ScheduleStorage _storage;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// The task whose recording is in progress, or null; at most one at a time, and while it is
        /// set the timer stays at the one-second interval.
        /// </summary>
        private ScheduledTask _current;
        /// <summary>
        /// MinValue means "never notified", so the first failure always raises the event.
        /// </summary>
        private DateTime _lastPersistenceErrorNotifyUtc = DateTime.MinValue;
        private const int PersistenceErrorNotifyCooldownSeconds = 5;
        private const int IdleIntervalSeconds = 30;
        private const int ActiveIntervalSeconds = 1;
        private const int ApproachingThresholdMinutes = 2;

        public event Action<string>? PersistenceFailed;

        public ObservableCollection<ScheduledTask> Tasks { get; }

        public SchedulerService(RecordingService recordingService) {
            _recordingService = recordingService;
            _storage = new ScheduleStorage();

            // Keep only tasks from yesterday onward, sorted by StartTime ascending
            var loaded = _storage.Load()
                .Where(t => t.StartTime.Date >= DateTime.Today.AddDays(-1))
                .OrderBy(t => t.StartTime)
                .ToList();

            // Normalize persisted statuses after app restart
            bool persistenceErrorDuringStartup = NormalizeTasksOnStartup(loaded);

            Tasks = new ObservableCollection<ScheduledTask>(loaded);

            // Saves only when normalization changed something. Tasks older than yesterday are
            // absent from the collection, so any save drops them from storage.
            if (persistenceErrorDuringStartup && !_storage.TrySave(loaded, out var saveError)) {
                NotifyPersistenceFailed(saveError);
            }

            // DispatcherTimer for UI thread safety
            _timer = new DispatcherTimer {
                Interval = TimeSpan.FromSeconds(IdleIntervalSeconds)
            };
            // The timer is only configured here; nothing runs until Start or a task change starts
            // it.
            _timer.Tick += OnTick;
        }

        public void Start() {
            // With no enabled Pending or Running task, Start leaves the timer stopped; AddTask or
            // ToggleTask start it later.
            if (HasPendingOrRunningTasks()) {
                AdjustTimerInterval();
                _timer.Start();
            }
        }

        public void Stop() {
            _timer.Stop();
        }

        /// <summary>
        /// The interval is adjusted before this tick's status changes. The current task is closed
        /// before the Pending scan, so one task can end and the next can start on the same tick.
        /// </summary>
        private void OnTick(object sender, EventArgs e) {
            DateTime now = DateTime.Now;
            
            // Adjust timer interval based on upcoming tasks
            AdjustTimerInterval();

            if (_current != null) {
                DateTime end = _current.EndTime;
                // Detect external manual stop
                if (!_recordingService.IsRecording && now < end) {
                    _current.Status    = "Stopped (Manual)";
                    _current.Enabled   = false;
                    _current           = null;
                    Persist();
                } else if (now >= end) {
                    try { _recordingService.StopRecording(); }
                    catch (Exception ex) { LogService.Error("[Scheduler] Failed to stop recording (task ended)", ex); }
                    _current.Status  = "Done";
                    _current.Enabled = false;
                    _current = null;
                    Persist();
                }
            }

            // A snapshot via ToList, since statuses change inside the loop. Here the match is
            // exact and case-sensitive, unlike IsStatus.
            foreach (var task in Tasks.Where(x => x.Enabled && x.Status == "Pending").OrderBy(x => x.StartTime).ToList()) {
                // Past-date Pending → Expired (never reschedule)
                if (task.StartTime.Date < DateTime.Today) {
                    task.Status  = "Expired";
                    task.Enabled = false;
                    Persist();
                    continue;
                }
                if (task.StartTime.Date != DateTime.Today) continue; // future date, skip
                // Example: task 10:00–10:30. A tick at 10:31 marks it Skipped (Missed). A tick at
                // 10:05, with no current task and an idle recorder, starts recording.
                if (now >= task.EndTime) {
                    task.Status = "Skipped (Missed)"; task.Enabled = false; Persist(); continue;
                }
                if (now >= task.StartTime && now < task.EndTime) {
                    // _current may have been set by an earlier iteration of this same loop, so
                    // when two tasks share a window only the earlier-starting one runs.
                    if (_current != null) {
                        task.Status = "Skipped (Overlap)"; task.Enabled = false; Persist();
                    } else if (_recordingService.IsRecording) {
                        task.Status = "Skipped (Busy)"; task.Enabled = false; Persist();
                    } else {
                        _recordingService.StartRecording();
                        // Success is judged by IsRecording immediately after StartRecording.
                        if (_recordingService.IsRecording) {
                            task.Status = "Running";
                            _current    = task;
                            Persist();
                        } else {
                            task.Status = "Failed to Start";
                            task.Enabled = false;
                            Persist();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example: a StartTime of 14:45:30 on any date becomes today at 14:45:00; seconds are
        /// dropped.
        /// </summary>
        public void AddTask(ScheduledTask task) {
            // Normalize date to today while preserving user's chosen time
            var today = DateTime.Today;
            task.StartTime = new DateTime(today.Year, today.Month, today.Day,
                                          task.StartTime.Hour, task.StartTime.Minute, 0);
            task.Status  = "Pending";
            task.Enabled = true;
            Tasks.Add(task);
            // Move keeps the collection ordered by StartTime while bound views see individual
            // moves instead of a reset.
            SortInPlace();
            Persist();
            ReconcileTimerState();
        }

        public void ToggleTask(Guid id) {
            var task = Tasks.FirstOrDefault(x => x.Id == id);
            if (task == null) return;
            // Toggling the running task stops recording and disables it. Otherwise Enabled flips
            // and only Pending and Disabled swap statuses, so re-enabling a Done or Skipped task
            // leaves it ignored by OnTick.
            if (_current != null && _current.Id == id && task.Enabled) {
                try { _recordingService.StopRecording(); }
                catch (Exception ex) { LogService.Error("[Scheduler] Failed to stop recording (task toggle)", ex); }
                _current = null; task.Status = "Disabled"; task.Enabled = false;
            } else {
                task.Enabled = !task.Enabled;
                if (!task.Enabled && task.Status == "Pending") task.Status = "Disabled";
                if (task.Enabled && task.Status == "Disabled") task.Status = "Pending";
            }
            Persist();
            ReconcileTimerState();
        }

        public void DeleteTask(Guid id) {
            var task = Tasks.FirstOrDefault(x => x.Id == id);
            if (task == null) return;
            if (_current != null && _current.Id == id) {
                try { _recordingService.StopRecording(); }
                catch (Exception ex) { LogService.Error("[Scheduler] Failed to stop recording (task delete)", ex); }
                _current = null;
            }
            Tasks.Remove(task);
            Persist();
            ReconcileTimerState();
        }

        public void RenameTask(Guid id, string newName) {
            var task = Tasks.FirstOrDefault(x => x.Id == id);
            if (task == null) return;
            task.TaskName = newName;
            Persist();
        }

        private void SortInPlace() {
            // Move items to sorted position
            var sorted = Tasks.OrderBy(x => x.StartTime).ToList();
            for (int i = 0; i < sorted.Count; i++) {
                // Example: [B 9:00, A 8:00] sorts to [A, B]; at i=0 B differs from A, so A moves
                // from index 1 to 0.
                if (Tasks[i] != sorted[i]) Tasks.Move(Tasks.IndexOf(sorted[i]), i);
            }
        }

        private void Persist() {
            if (!_storage.TrySave(Tasks.ToList(), out var error)) {
                NotifyPersistenceFailed(error);
            }
        }

        private void NotifyPersistenceFailed(string? error) {
            string message = string.IsNullOrWhiteSpace(error) ? "Unknown error" : error!;
            LogService.Warning($"[Scheduler] Persistence failed: {message}", null);

            DateTime now = DateTime.UtcNow;
            // Within five seconds of the last notification a failure is only logged; every failure
            // is logged above.
            if (_lastPersistenceErrorNotifyUtc != DateTime.MinValue
                && (now - _lastPersistenceErrorNotifyUtc).TotalSeconds < PersistenceErrorNotifyCooldownSeconds) {
                return;
            }

            _lastPersistenceErrorNotifyUtc = now;
            // Handler exceptions are swallowed so that a failing subscriber cannot break a tick or
            // a save.
            try { PersistenceFailed?.Invoke(message); } catch { /* ignore notification errors */ }
        }

        private static bool IsStatus(ScheduledTask task, string value) {
            return string.Equals(task.Status, value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Handles tasks carried over from a previous app session.
        /// - Running -> Enabled: if EndTime already passed mark Skipped (Missed), otherwise revert to Pending
        /// - Running -> Disabled: disable
        /// - Disabled + Enabled: revert to Pending
        /// - Pending + Disabled: mark Disabled
        /// </summary>
        private bool NormalizeTasksOnStartup(List<ScheduledTask> tasks) {
            // The rules run in sequence on each task. An enabled Running task whose EndTime is
            // still ahead becomes Pending, so OnTick can resume it inside its window. Returns true
            // when any status changed, which triggers the startup save.
            bool changed = false;
            DateTime now = DateTime.Now;

            foreach (var task in tasks) {
                // Running -> revert if disabled/expired
                if (IsStatus(task, "Running")) {
                    if (!task.Enabled) {
                        task.Status = "Disabled";
                        changed = true;
                    } else if (now >= task.EndTime) {
                        // EndTime has passed -> mark as Skipped (Missed)
                        task.Status  = "Skipped (Missed)";
                        task.Enabled = false;
                        changed = true;
                    } else {
                        // EndTime not yet reached -> revert to Pending (scheduler will execute)
                        task.Status  = "Pending";
                        changed = true;
                    }
                }

                // Disabled + Enabled -> revert
                if (task.Enabled && IsStatus(task, "Disabled")) {
                    task.Status = "Pending";
                    changed = true;
                }

                // Pending + Disabled -> mark as Disabled
                if (!task.Enabled && IsStatus(task, "Pending")) {
                    task.Status = "Disabled";
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Returns whether there are pending or running tasks.
        /// </summary>
        private bool HasPendingOrRunningTasks() {
            // Return true if currently recording (timer needed for monitoring)
            if (_current != null) return true;
            // Status matching here ignores case.
            return Tasks.Any(t => t.Enabled && (IsStatus(t, "Pending") || IsStatus(t, "Running")));
        }

        /// <summary>
        /// Adjusts timer interval based on the nearest pending task.
        /// - 1-second intervals while recording
        /// - 1-second intervals when a task is within 2 minutes
        /// - 30-second intervals during normal waiting
        /// </summary>
        private void AdjustTimerInterval() {
            var now = DateTime.Now;
            
            // Use 1-second intervals while recording
            if (_current != null) {
                if ((int)_timer.Interval.TotalSeconds != ActiveIntervalSeconds) {
                    _timer.Interval = TimeSpan.FromSeconds(ActiveIntervalSeconds);
                }
                return;
            }
            
            // Find nearest Pending task
            var nearestTask = Tasks
                .Where(t => t.Enabled && IsStatus(t, "Pending"))
                .OrderBy(t => t.StartTime)
                .FirstOrDefault();
            
            if (nearestTask == null) {
                // No Pending tasks -> stop timer
                _timer.Stop();
                return;
            }
            
            // Example: a start 1.5 minutes away gives 1 s; one 10 minutes away gives 30 s; a start
            // already passed gives negative minutes, hence 1 s.
            double minutesUntilStart = (nearestTask.StartTime - now).TotalMinutes;
            
            // 1-second intervals within 2 minutes, otherwise 30-second intervals
            int interval = minutesUntilStart <= ApproachingThresholdMinutes ? ActiveIntervalSeconds : IdleIntervalSeconds;
            
            if ((int)_timer.Interval.TotalSeconds != interval) {
                _timer.Interval = TimeSpan.FromSeconds(interval);
            }
        }

        /// <summary>
        /// Ensures the timer is running.
        /// </summary>
        private void EnsureTimerRunning() {
            if (!_timer.IsEnabled && HasPendingOrRunningTasks()) {
                AdjustTimerInterval();
                _timer.Start();
            }
        }

        /// <summary>
        /// Reconciles the timer state with the current task state.
        /// Starts the timer if pending/running tasks exist, otherwise stops it.
        /// </summary>
        private void ReconcileTimerState() {
            // EnsureTimerRunning only acts on a stopped timer, so AdjustTimerInterval runs again
            // to retune a timer that is already running.
            if (HasPendingOrRunningTasks()) {
                EnsureTimerRunning();
                AdjustTimerInterval();
            } else {
                _timer.Stop();
            }
        }

        /// <summary>
        /// Only the timer is stopped and detached; a recording in progress and the stored tasks are
        /// left as they are.
        /// </summary>
        public void Dispose() {
            _timer.Stop();
            _timer.Tick -= OnTick;
        }
    }
}
