/*
 * Solo per il ponte net48: i sorgenti Formati condivisi con Tools (net10.0) chiamano
 * Convert.ToHexString e SHA256.HashData, che .NET Framework 4.8 non ha. Qui li si aggiunge come
 * membri di estensione statici, con lo stesso risultato (esadecimale maiuscolo, SHA-256 dei byte);
 * su net10.0 questo file non viene compilato e restano quelli del framework.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Zalvoro.V2.Formati
{
    internal static class Compatibilita48
    {
        extension(Convert)
        {
            public static string ToHexString(byte[] byte_)
            {
                var sb = new StringBuilder(byte_.Length * 2);
                foreach (var b in byte_) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }

        extension(SHA256)
        {
            public static byte[] HashData(byte[] dati)
            {
                using (var sha = SHA256.Create()) return sha.ComputeHash(dati);
            }
        }
    }
}
