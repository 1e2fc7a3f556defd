/*
 * Turns canned HTTP responses and exceptions into license results through LicenseApiResponse, then
 * checks each outcome. It checks the error code, the message, whether the code counts as a request
 * failure rather than a server refusal, and whether a paid entitlement can be derived.
 */
using System.Net;
using System.Text;
using Xunit;

namespace PrivoTra.Tests.Core;

public class LicenseApiResponseTests
{
    /// <summary>
    /// Builds a UTF-8 JSON response with the given status, which defaults to 200.
    /// </summary>
    private static HttpResponseMessage Response(string body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// The cases cover a licensed flag that contradicts the state, booleans sent as strings, a
    /// failure without a code, and a body that is not JSON. Each must give invalid_response and no
    /// paid entitlement.
    /// </summary>
    [Theory]
    [InlineData("""{"success":true,"licensed":false,"state":"licensed"}""")]
    [InlineData("""{"success":true,"licensed":true,"state":"TRIAL_EXPIRED"}""")]
    [InlineData("""{"success":"true","licensed":true}""")]
    [InlineData("""{"success":true,"licensed":"yes"}""")]
    [InlineData("""{"success":false}""")]
    [InlineData("not json")]
    public async Task Inconsistent_or_malformed_bodies_are_invalid_responses(string body)
    {
        var result = await LicenseApiResponse.ReadAsync<ActivationResult>(Response(body));

        Assert.False(result.Success);
        Assert.Equal("invalid_response", result.Code);
        Assert.Null(result.ToPaidEntitlement());
    }

    /// <summary>
    /// A refusal code sent by the server is kept together with its message, and IsRequestFailure
    /// does not count it as a transport problem.
    /// </summary>
    [Fact]
    public async Task Server_refusal_keeps_its_own_code_and_is_not_a_request_failure()
    {
        var result = await LicenseApiResponse.ReadAsync<ActivationResult>(Response(
            """{"success":false,"code":"invalid_key","message":"Key not found"}"""));

        Assert.Equal("invalid_key", result.Code);
        Assert.Equal("Key not found", result.Message);
        Assert.False(LicenseApiResponse.IsRequestFailure(result.Code));
    }

    /// <summary>
    /// The HTTP status decides the result even when the body claims a license. For example, 429
    /// gives rate_limited with the message "HTTP 429".
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.TooManyRequests, "rate_limited")]
    [InlineData(HttpStatusCode.ServiceUnavailable, "service_unavailable")]
    public async Task Http_errors_map_to_request_failures(HttpStatusCode status, string code)
    {
        var result = await LicenseApiResponse.ReadAsync<TrialStatusResult>(
            Response("""{"success":true,"licensed":true,"state":"licensed"}""", status));

        Assert.False(result.Success);
        Assert.Equal(code, result.Code);
        Assert.Equal($"HTTP {(int)status}", result.Message);
        Assert.True(LicenseApiResponse.IsRequestFailure(result.Code));
    }

    /// <summary>
    /// A timeout, a network error and any other exception each map to their own code, and all of
    /// them count as request failures, including invalid_response.
    /// </summary>
    [Theory]
    [InlineData(typeof(TaskCanceledException), "request_timeout")]
    [InlineData(typeof(HttpRequestException), "network_error")]
    [InlineData(typeof(InvalidOperationException), "invalid_response")]
    public void Exceptions_map_to_request_failures(Type exceptionType, string code)
    {
        var result = LicenseApiResponse.FromException<EntitlementStatusResult>(
            (Exception)Activator.CreateInstance(exceptionType)!);

        Assert.False(result.Success);
        Assert.Equal(code, result.Code);
        Assert.True(LicenseApiResponse.IsRequestFailure(result.Code));
    }

    /// <summary>
    /// The state is trimmed and lower-cased, so " Trial " becomes "trial", while an unknown state
    /// such as "active" is refused. The assertion compares State on success and Code otherwise.
    /// </summary>
    [Theory]
    [InlineData("""{"success":true,"state":" Trial ","remaining":4}""", "trial")]
    [InlineData("""{"success":true,"state":"active"}""", "invalid_response")]
    public async Task Entitlement_state_is_normalized_and_unknown_states_are_refused(string body, string expected)
    {
        var result = await LicenseApiResponse.ReadAsync<EntitlementStatusResult>(Response(body));

        Assert.Equal(expected, result.Success ? result.State : result.Code);
    }

    /// <summary>
    /// A paid entitlement comes only from a successful result whose state is "licensed" or whose
    /// licensed flag is true. A failure that names the licensed state still gives none.
    /// </summary>
    [Theory]
    [InlineData("""{"success":true,"state":"licensed"}""", true)]
    [InlineData("""{"success":true,"licensed":true}""", true)]
    [InlineData("""{"success":true,"licensed":false}""", false)]
    [InlineData("""{"success":true,"state":"trial","remaining":2}""", false)]
    [InlineData("""{"success":false,"code":"expired","state":"licensed"}""", false)]
    public async Task Trial_status_is_paid_only_when_the_server_says_licensed(string body, bool paid)
    {
        var result = await LicenseApiResponse.ReadAsync<TrialStatusResult>(Response(body));

        var entitlement = result.ToPaidEntitlement();

        Assert.Equal(paid, entitlement is not null);
    }

    /// <summary>
    /// Only a 403 whose JSON carries license_upgrade_blocked keeps that code and its message. Any
    /// other 403 body, including HTML, becomes service_unavailable, and a 200 succeeds with an
    /// empty code.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Forbidden, """{"success":false,"code":"license_upgrade_blocked","message":"Version 3 needs an upgrade"}""", "license_upgrade_blocked")]
    [InlineData(HttpStatusCode.Forbidden, """{"success":false,"code":"banned","message":"no"}""", "service_unavailable")]
    [InlineData(HttpStatusCode.Forbidden, "<html>forbidden</html>", "service_unavailable")]
    [InlineData(HttpStatusCode.OK, """{"success":true,"licensed":true,"state":"licensed"}""", "")]
    public async Task Download_check_recognises_only_a_well_formed_upgrade_block(
        HttpStatusCode status, string body, string code)
    {
        var result = await LicenseApiResponse.ReadDownloadAsync(Response(body, status));

        Assert.NotNull(result);
        Assert.Equal(code, result.Code);
        Assert.Equal(status == HttpStatusCode.OK, result.Success);
        if (code == "license_upgrade_blocked")
            Assert.Equal("Version 3 needs an upgrade", result.Message);
    }
}
