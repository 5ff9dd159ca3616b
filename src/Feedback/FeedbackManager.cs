namespace ZaltaVan.App.Service.Feedback;

// SKELETON: replaced by the feedback issue's work.
public class FeedbackManager
{
    public bool IsCompleted { get; private set; }
    public bool IsCancelled { get; private set; }
    public bool IsFailed { get; private set; }
    public int Progress { get; private set; }
    public string ErrorMessage { get; private set; } = string.Empty;
    public string FeedbackFileName { get; } = string.Empty;
    public long FeedbackFileSize { get; private set; }

    public Task BuildFeedbackAsync(bool includeLogs, bool includeDumps, string appDataDirectory, string appTempDirectory) => throw new NotImplementedException();
    public Task SendFeedbackAsync(string name, string email, string instanceId, string message, bool includeAttachment) => throw new NotImplementedException();
    public void Cancel() => throw new NotImplementedException();
}
