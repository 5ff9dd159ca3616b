// Stand-in for the HttpProgress package (not served here): a GET that copies the body into a
// stream and reports through the project's own ICopyProgress.
using System.Diagnostics;

namespace ZaltaVan.App.Service.External.HttpProgress;

public static class HttpClientProgressExtensions
{
    public static async Task<HttpResponseMessage> GetAsync(this HttpClient client, string requestUri, Stream destination,
        IProgress<ICopyProgress> progress, CancellationToken cancellationToken)
    {
        var response = await client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        var expected = response.Content.Headers.ContentLength ?? -1;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);

        var buffer = new byte[81920];
        var stopwatch = Stopwatch.StartNew();
        long transferred = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            transferred += read;
            progress?.Report(new CopyProgress(stopwatch.Elapsed, transferred, expected));
        }

        return response;
    }

    private sealed record CopyProgress(TimeSpan TransferTime, long BytesTransferred, long ExpectedBytes) : ICopyProgress
    {
        public long BytesPerSecond => TransferTime.TotalSeconds > 0 ? (long)(BytesTransferred / TransferTime.TotalSeconds) : 0;

        public double PercentComplete => ExpectedBytes > 0 ? (double)BytesTransferred / ExpectedBytes : -1;
    }
}
