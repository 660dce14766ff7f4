using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Licensing
{
    /// <summary>
    /// Lizenzvalidierung für LanraBex Logiken.
    /// </summary>
    internal static class LicenseValidator
    {
        #region Konstanten

        /// <summary>
        /// Der öffentliche RSA-Schlüssel (XML-Format) zur Validierung der Lizenzen.
        /// </summary>
        private const string PublicKeyXml = @"<RSAKeyValue><Modulus>pnzq//QhJSxKYOkiFDxanQSHpKUDs5kIyrd7yWUOnieEKOpvoRavgMfpm9z14H3DyMsDyVaI2tDYPcBMXP2bIecFwkHvEDEYmCvuDsQwTCzeUR4RObCVNwIzK83mfNsChARedaDw7i5ZV7OdXYiDT1nGcpA4eE44k7NHCHLppL7KartjpnCe+9Q20HR6HHwX/MVUmPYois+7SZE7oSS1V3v5u1oV/eE77qhMVfuYH+QaoadjgNj4jSLHSG9V32qSZcGx6JMVy+7Ng+oxLka/AkrYk0TcwGLTd6mhZaRsrfqMiRuI9MEsfTIbLTBjm8d8P3mXD1eloWq7x5jPOwK6rQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Der erwartete Logic-Name für diese Logik.
        /// Lizenzen, die nicht diesen Namen enthalten, sind ungültig.
        /// </summary>
        public const string ProductTag = "LanraBex_Verbrauchszaehler";

        #endregion

        #region Validierung

        /// <summary>
        /// Prüft ob der angegebene Lizenzschlüssel gültig ist.
        ///
        /// Das Format des Lizenzschlüssels ist:
        /// Base64(RSA-Signatur der SHA256-Hash von "MACADRESSE:LOGICNAME" in bytes)
        ///
        /// Die Lizenz ist an die MAC-Adresse des Servers gebunden.
        /// Die Signatur wird mit dem öffentlichen RSA-Schlüssel validiert,
        /// der in die Anwendung eingebettet ist.
        ///
        /// Es wird versucht, die Lizenz gegen alle verfügbaren Netzwerkschnittstellen zu validieren.
        /// So können mehrere NICs auf einem Server eingesetzt werden; solange die Lizenz
        /// mit einer der MAC-Adressen übereinstimmt, gilt sie als gültig.
        /// </summary>
        /// <param name="licenseKey">Der zu prüfende Lizenzschlüssel (Base64-kodiert).</param>
        /// <returns>True wenn die Lizenz gültig ist, sonst false.</returns>
        public static bool IsValidLicense(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
                return false;

            try
            {
                // Trim drops spaces or line breaks from a pasted key. Invalid Base64 throws and
                // ends in the catch below.
                var signature = Convert.FromBase64String(licenseKey.Trim());

                // Hole alle verfügbaren MAC-Adressen für den lokalen Computer
                var macAddresses = GetMacAddresses();

                // Versuche gegen alle MACs zu validieren
                if (macAddresses == null || macAddresses.Length == 0)
                    return false;

                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKeyXml);

                    // A key is accepted if it matches any adapter. This means adding or removing
                    // other adapters does not affect an existing licence.
                    foreach (var mac in macAddresses)
                    {
                        // The signed text is the MAC as 12 uppercase hex digits without
                        // separators, a colon, then the product tag, for example
                        // "001A2B3C4D5E:LanraBex_Verbrauchszaehler". Keys must be signed over
                        // exactly these UTF-8 bytes, so changing the case, separators or tag
                        // invalidates every issued key.
                        var payload = $"{mac.ToUpperInvariant()}:{ProductTag}";
                        var data = Encoding.UTF8.GetBytes(payload);

                        // Versuche Signatur zu verifizieren.
                        // Unterstützt mehrere Formate:
                        // 1. SHA256-Hash von UTF-8 Bytes
                        // 2. Direkt UTF-8 Bytes mit SHA256-Instanz
                        // 3. Direkt UTF-8 Bytes mit SHA256 OID
                        if (VerifySignature(rsa, data, signature))
                            return true;
                    }
                }

                return false;
            }
            catch
            {
                // Any failure, such as bad Base64 or a key import error, counts as unlicensed.
                return false;
            }
        }

        /// <summary>
        /// Versucht eine Signatur mit mehreren Formaten zu verifizieren.
        /// Unterstützt verschiedene RSA-Signatur-Formate zur Kompatibilität.
        /// </summary>
        private static bool VerifySignature(RSACryptoServiceProvider rsa, byte[] data, byte[] signature)
        {
            // Format 1: SHA256-Hash von Daten, dann VerifyHash mit OID
            try
            {
                byte[] hash;
                using (var sha = SHA256.Create())
                {
                    hash = sha.ComputeHash(data);
                }

                // This OID is SHA-256, so the signature must be PKCS#1 v1.5 over the 32-byte
                // digest. Formats 2 and 3 check the same digest, so a key passes if any of the
                // three accepts it.
                if (rsa.VerifyHash(hash, "2.16.840.1.101.3.4.2.1", signature))
                    return true;
            }
            catch { }

            // Format 2: Direkt mit SHA256 Instanz und VerifyData
            try
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    if (rsa.VerifyData(data, sha256, signature))
                        return true;
                }
            }
            catch { }

            // Format 3: Mit OID-basiertem Algorithmus (Fallback)
            try
            {
                var oid = System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256");
                if (oid != null && rsa.VerifyData(data, oid, signature))
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Gibt die Standard-MAC-Adresse (normalerweise die erste physische Adresse) im Format
        /// XX:XX:XX:XX:XX:XX (Großschreibung, Mac-Address-Notation) zurück.
        /// Falls mehrere NICs vorhanden sind, wird die erste zurückgegeben.
        /// </summary>
        /// <returns>Die MAC-Adresse im Format XX:XX:XX:XX:XX:XX.</returns>
        public static string GetMachineId()
        {
            try
            {
                var addresses = GetMacAddresses();

                // The machine ID is the first address in the order the system lists adapters.
                // IsValidLicense checks against all of them.
                if (addresses != null && addresses.Length > 0)
                {
                    // Formatiere die erste Adresse wie XX:XX:XX:XX:XX:XX
                    var mac = addresses[0];
                    var formatted = new StringBuilder();
                    for (int i = 0; i < mac.Length; i++)
                    {
                        // A colon goes before every even index except the first. For example,
                        // "001A2B3C4D5E" becomes "00:1A:2B:3C:4D:5E".
                        if (i > 0 && i % 2 == 0)
                            formatted.Append(':');
                        formatted.Append(mac[i]);
                    }
                    return formatted.ToString();
                }
            }
            catch
            {
            }

            // IsValidLicense never compares this text with a key, so a licence issued for it
            // cannot validate.
            return "UNBEKANNT";
        }

        /// <summary>
        /// Holt alle verfügbaren MAC-Adressen als hexadezimale Strings (Großschreibung, 12 Zeichen).
        /// Filtert nur physische Netzwerkadapter (Ethernet, WiFi, etc.)
        /// und schließt Tunnel-/Loopback-Adapter aus.
        /// </summary>
        /// <returns>Array aller MAC-Adressen im Format "XXXXXXXXXXXX" (hex, ohne Trennzeichen).</returns>
        private static string[] GetMacAddresses()
        {
            try
            {
                // Only 6-byte, non-zero addresses from adapters that are not loopback or tunnel
                // are kept. PhysicalAddress.ToString gives 12 hex digits. Distinct drops
                // duplicates when the same address appears on more than one interface.
                return NetworkInterface.GetAllNetworkInterfaces()
                    // Filtere physische Adapter (keine Loopback, keine virtuellen Tunnel)
                    .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                 nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                                 nic.GetPhysicalAddress() != null &&
                                 nic.GetPhysicalAddress().GetAddressBytes().Length == 6)
                    // Prüfe dass es nicht die Null-MAC ist (00:00:00:00:00:00)
                    .Where(nic => nic.GetPhysicalAddress().GetAddressBytes().Any(b => b != 0))
                    // Konvertiere zu hex-Strings (Großschreibung, 12 Zeichen)
                    .Select(nic => nic.GetPhysicalAddress().ToString().ToUpperInvariant())
                    .Where(mac => !string.IsNullOrEmpty(mac) && mac.Length == 12)
                    // Entferne Duplikate falls Adapter mehrfach auftreten
                    .Distinct()
                    .ToArray();
            }
            catch
            {
                // An empty result makes IsValidLicense return false.
                return new string[0];
            }
        }

        #endregion
    }
}
