// Stands in for the licence and account server, which here always refuses: licence check and
// usage report (POST /LicenseEndpoint), token activation (POST /fnb), account status
// (GET /api/v1/account/status) and registration (POST /LookupString2151). Every answer is a 403
// whose body each client reads as a refusal; none carries success, a licence, a trial, a
// revocation or a signed-in status.
namespace DXWidget.Stubs;

internal static class LicenceStandIn
{
    public static Reply Refuse(string path) => new(403, path switch
    {
        // LicenseManager: no revocation, and ok is not true, so the local result stays.
        "/LicenseEndpoint" => """{"OkProperty":false}""",
        // ActivationClient: success is not true and the message is empty, so its own failure text shows.
        "/fnb" => """{"did":false,"fnc":""}""",
        // LicenseFlow: not signed in, and a failed status ends the flow quietly.
        "/api/v1/account/status" => """{"status":"activation_required"}""",
        // RegisterClientAsync: a failed status keeps its own fixed address.
        _ => "{}"
    });
}
