/*
 * Holds two compile-time string constants: a PEM-encoded public key, with newlines between its
 * lines, and a hexadecimal string kept beside it.
 */
namespace Zalvoro.V2.Core;

public static class ChiaviPubbliche
{
    public const string Portale =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEjAMCoy1lcini7I9mfi8FAH6wHxel\n" +
        "ufQrbJc97ehXnnZohbORKGrMxG3FdQ61/pt2G3/+eWbOlfapp2aqfsDVBg==\n" +
        "-----END PUBLIC KEY-----";

    public const string ImprontaPortale =
        "b8f46fc17690dbc24750b2abfd31107c";
}
