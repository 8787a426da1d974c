// Stand-in: the few .NET 8 members that the core uses and that neither net48 nor the Polyfill
// package has (see README, "Stand-ins"). Compiled into the core only.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace System.Net.Http
{
    /// net48 has no SocketsHttpHandler; its HttpClientHandler does the same work here.
    internal sealed class SocketsHttpHandler : HttpClientHandler { }
}

namespace System.Net.Security
{
    internal sealed class SslClientAuthenticationOptions
    {
        public string? TargetHost { get; set; }
    }
}

namespace System.Runtime.CompilerServices
{
    /// What the compiler calls for an array range such as u[^2..].
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (anfang, laenge) = range.GetOffsetAndLength(array.Length);
            var teil = new T[laenge];
            Array.Copy(array, anfang, teil, 0, laenge);
            return teil;
        }
    }
}

namespace SolmeLor.Kern
{
    internal static class Net8Compat
    {
        extension(DecompressionMethods)
        {
            public static DecompressionMethods All => DecompressionMethods.GZip | DecompressionMethods.Deflate;
        }

        public static async Task AuthenticateAsClientAsync(this SslStream ssl, SslClientAuthenticationOptions o, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            using (ct.Register(ssl.Dispose)) await ssl.AuthenticateAsClientAsync(o.TargetHost);
        }

        public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener hoerer, CancellationToken ct)
        {
            using (ct.Register(hoerer.Stop)) return await hoerer.AcceptTcpClientAsync();
        }

        /// Removes the entry only while it still holds that value.
        public static bool TryRemove<K, V>(this ConcurrentDictionary<K, V> d, KeyValuePair<K, V> eintrag) where K : notnull =>
            ((ICollection<KeyValuePair<K, V>>)d).Remove(eintrag);

        /// <summary>
        /// Imports an RSA public key in PEM form ("PUBLIC KEY", a DER SubjectPublicKeyInfo).
        /// </summary>
        public static void ImportFromPem(this RSA rsa, string pem)
        {
            var zeilen = pem.Split('\n').Select(z => z.Trim()).Where(z => z != "").ToList();
            if (zeilen.Count < 3 || zeilen[0] != "-----BEGIN PUBLIC KEY-----" || zeilen[^1] != "-----END PUBLIC KEY-----")
                throw new ArgumentException("Kein öffentlicher Schlüssel im PEM-Format.");
            var der = Convert.FromBase64String(string.Concat(zeilen.Skip(1).Take(zeilen.Count - 2)));
            var stelle = 0;
            // SEQUENCE { SEQUENCE { OID rsaEncryption, NULL }, BIT STRING { SEQUENCE { n, e } } }
            Teil(der, ref stelle, 0x30, hinein: true);
            var algorithmus = Teil(der, ref stelle, 0x30);
            if (!algorithmus.AsSpan().StartsWith(new byte[] { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 }))
                throw new CryptographicException("Kein RSA-Schlüssel.");
            var bits = Teil(der, ref stelle, 0x03);
            var innen = 1;  // the count of unused bits
            Teil(bits, ref innen, 0x30, hinein: true);
            rsa.ImportParameters(new RSAParameters { Modulus = Zahl(Teil(bits, ref innen, 0x02)), Exponent = Zahl(Teil(bits, ref innen, 0x02)) });
        }

        /// Reads one DER element of the given tag and steps over it, or into it.
        private static byte[] Teil(byte[] d, ref int stelle, byte tag, bool hinein = false)
        {
            if (d[stelle++] != tag) throw new CryptographicException("Unerwarteter Aufbau des Schlüssels.");
            int laenge = d[stelle++];
            if (laenge > 0x80)
            {
                var n = laenge & 0x7F;
                laenge = 0;
                for (var i = 0; i < n; i++) laenge = laenge << 8 | d[stelle++];
            }
            var inhalt = d.Skip(stelle).Take(laenge).ToArray();
            if (inhalt.Length != laenge) throw new CryptographicException("Der Schlüssel ist unvollständig.");
            if (!hinein) stelle += laenge;
            return inhalt;
        }

        /// An INTEGER without the leading zero that keeps it positive.
        private static byte[] Zahl(byte[] d) => d.Length > 1 && d[0] == 0 ? d.Skip(1).ToArray() : d;
    }
}
