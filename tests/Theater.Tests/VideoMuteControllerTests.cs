using System.Net;
using System.Text;
using System.Text.Json;
using Theater.Windows.Services;
using Xunit;

namespace Theater.Tests;

public sealed class VideoMuteControllerTests
{
    [Fact]
    public async Task MuteFadesToZeroAndUnmuteRestoresTheEarlierOpacity()
    {
        var arena = new Arena(0.8);
        using var mute = new VideoMuteController(arena);

        await mute.ToggleAsync("http://arena.test/", CancellationToken.None);
        Assert.True(mute.IsMuted);
        // The fade ends exactly at zero and never rises above the opacity read at the start.
        Assert.Equal(0, arena.Writes[^1]);
        Assert.True(arena.Writes.All(value => value is >= 0 and <= 0.8));

        arena.Writes.Clear();
        await mute.ToggleAsync("http://arena.test/", CancellationToken.None);
        Assert.False(mute.IsMuted);
        Assert.False(mute.Uncertain);
        // The restored value is compared to 6 decimal places, so small rounding from the fade is
        // allowed.
        Assert.Equal(0.8, arena.Writes[^1], 6);
    }

    [Fact]
    public async Task FailedWriteLeavesTheStateUncertain()
    {
        using var mute = new VideoMuteController(new Arena(1) { RefuseWrites = true });

        await Assert.ThrowsAsync<HttpRequestException>(() => mute.ToggleAsync("http://arena.test", CancellationToken.None));
        // A write that failed may have left the opacity partly changed, so the state is marked
        // Uncertain rather than kept.
        Assert.True(mute.Uncertain);
    }

    // Serves a composition whose video opacity follows the values written to it.
    private sealed class Arena(double opacity) : HttpMessageHandler
    {
        public readonly List<double> Writes = [];
        public bool RefuseWrites;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Method == HttpMethod.Get && request.RequestUri!.AbsolutePath == "/api/v1/composition")
            {
                // The PUT must target parameter 42, so the controller has to take the id from this
                // response.
                var json = JsonSerializer.Serialize(new { id = 5, video = new { opacity = new { id = 42, value = opacity } } });
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            }
            // Any other request, and every write while RefuseWrites is set, gets a 500. The second
            // test expects this to surface as HttpRequestException.
            if (request.Method != HttpMethod.Put || request.RequestUri!.AbsolutePath != "/api/v1/parameter/by-id/42" || RefuseWrites)
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
            // Keeping the written value makes a later GET return it, as a real composition would.
            opacity = body.RootElement.GetProperty("value").GetDouble();
            Writes.Add(opacity);
            return new HttpResponseMessage(HttpStatusCode.NoContent);
        }
    }
}
