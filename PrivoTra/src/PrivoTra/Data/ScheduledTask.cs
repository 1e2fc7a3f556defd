/*
 * Bindable model of one scheduled recording, which the storage class serializes as JSON. Every
 * setter raises PropertyChanged, even when the value is unchanged. It also raises it for the
 * derived properties that depend on that value, so bound views of EndTime and DurationFormatted
 * refresh.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;

namespace PrivoTra.Data;

public class ScheduledTask : INotifyPropertyChanged
{
    /// <summary>
    /// Each new instance gets a fresh id; deserialization replaces it through the public setter.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    private string _taskName = "Recording";
    private DateTime _startTime;
    private int _durationMinutes = 30;
    private bool _enabled = true;
    private string _status = "Pending";

    public string TaskName
    {
        get => _taskName;
        set { _taskName = value; Notify(nameof(TaskName)); }
    }

    public DateTime StartTime
    {
        get => _startTime;
        set { _startTime = value; Notify(nameof(StartTime)); Notify(nameof(EndTime)); }
    }

    public int DurationMinutes
    {
        get => _durationMinutes;
        set { _durationMinutes = value; Notify(nameof(DurationMinutes)); Notify(nameof(DurationFormatted)); Notify(nameof(EndTime)); }
    }

    public bool Enabled
    {
        get => _enabled;
        set { _enabled = value; Notify(nameof(Enabled)); }
    }

    public string Status
    {
        get => _status;
        set { _status = value; Notify(nameof(Status)); }
    }

    [NotMapped]
    public string DurationFormatted => DurationMinutes < 60
        ? $"{DurationMinutes}m"
        : $"{DurationMinutes / 60}h {DurationMinutes % 60}m";

    [NotMapped]
    public string Recurrence => "Once Today";

    [NotMapped]
    public DateTime EndTime => StartTime.AddMinutes(DurationMinutes);

    public event PropertyChangedEventHandler? PropertyChanged;
    public void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
