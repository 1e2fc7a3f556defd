using PrivoTra.Core.Data;
using PrivoTra.ViewModels;
using Xunit;

namespace PrivoTra.Tests.Library;

public class RecordedTrackViewModelTests
{
    [Fact]
    public void Row_announces_changes_made_on_its_model_and_writes_its_own_to_the_model()
    {
        var model = new RecordedTrack { Title = "Track 3", Artist = "Unknown Artist", FilePath = "/music/Live at home.mp3", RecognitionStatus = "Unidentified" };
        var row = new RecordedTrackViewModel(model);
        var raised = new List<string?>();
        row.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        Assert.Equal("Live at home", row.DisplayTitle);
        model.Title = "Song";
        row.Artist = "Band";

        Assert.Equal(new[] { "Title", "DisplayTitle", "Artist", "DisplayTitle" }, raised);
        Assert.Equal(("Band", "Song"), (model.Artist, row.DisplayTitle));
    }
}
