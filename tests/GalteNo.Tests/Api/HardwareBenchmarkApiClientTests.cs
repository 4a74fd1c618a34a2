/*
 * Checks that the hardware benchmark client sends a GET to api/hardware-benchmarks and maps a 200
 * body into CPU entries. A 500 reply, a literal null body and a dropped connection each come back
 * as a failure with the error code listed in their row.
 */
using GalteNo.Api;

namespace GalteNo.Tests.Api;

public sealed class HardwareBenchmarkApiClientTests
{
    [Theory]
    [InlineData(200, """{"cpus":[{"model":"i5-12400","benchmarkScore":19500}]}""", null)]
    [InlineData(500, """{"error":"x"}""", "Api.InvalidResponse")]
    [InlineData(200, "null", "Api.InvalidResponse")]
    [InlineData(0, null, "Api.Network")]
    public async Task Reference_data_is_read_from_the_site(int status, string? body, string? code)
    {
        var site = new FakeSite(status, body);

        var result = await site.Client<IHardwareBenchmarkApiClient>().GetReferenceDataAsync();

        site.AssertRequest("GET", "api/hardware-benchmarks");
        Assert.Equal(code, result.IsFailure ? result.Error.Code : null);
        if (code is null)
        {
            Assert.Equal(("i5-12400", 19500), (result.Value.Cpus.Single().Model, result.Value.Cpus.Single().BenchmarkScore));
            // The body carries only cpus, so Gpus must come back as an empty list rather than
            // null.
            Assert.Empty(result.Value.Gpus);
        }
    }
}
