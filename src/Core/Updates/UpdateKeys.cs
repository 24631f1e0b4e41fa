namespace TunMon.Core.Updates;

/// <summary>
/// Public key used to verify update signatures.
/// </summary>
public static class UpdateKeys
{
    /// <summary>
    /// Base64 text of the public key in DER form; replacing it means updates signed with the old
    /// key no longer verify.
    /// </summary>
    public const string PublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE89ugqnnsiX+Q5H6ytBgM/g3L09xsPq8yfC9X50rryl5s+NjdU78iIktE375PtGAgTI6uXf/RM7S0IfSLk/+X5g==";
}
