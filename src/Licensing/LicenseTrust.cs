/*
 * Holds the license server's base address and a PEM-encoded public key as compile-time constants.
 */
namespace RenviRex.Licensing;

internal static class LicenseTrust
{
    public const string ServerUrl = "https://api.license-server.example/";
    /// <summary>
    /// The raw string literal keeps the PEM's line breaks and BEGIN/END markers exactly as written.
    /// </summary>
    public const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEAuQU+po0KiH2q/P+Iy+wuqga8Qr9
dwYJXgxR3v2r8Hm3c1cQIoIf+pLFEOIK10njoRldQfsYNaFW1Bgb8C8rRA==
-----END PUBLIC KEY-----
""";
}
