// Stand-in for the Shazam recognition step. No package available to this build speaks Shazam's
// audio-signature protocol, so this step honestly answers "no match" (never a made-up song);
// recognition then goes on to ACRCloud (AcrCloudService), as it does after any Shazam miss.
namespace PrivoTra
{
    public partial class RecordingService
    {
        private Task<(AcrRecognitionResult Result, bool NetworkFailure, string Error)> RecognizeWithShazamAsync(string clipPath)
        {
            return Task.FromResult((new AcrRecognitionResult { Success = false }, false, "no_match"));
        }
    }
}
