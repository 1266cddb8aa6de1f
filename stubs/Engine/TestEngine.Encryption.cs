// Stand-in for the host engine's stream encryption: its certificate (a PFX file named in the parameters), the
// master keys of the streams and their rotation, and the encryption manager that wraps keys with the certificate.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Genetec.UnitCertificationTool.Utils.Encryption;

namespace Genetec.UnitCertificationTool.Utils.Encryption
{
    /// <summary>A stream's SRTP master key and its key identifier.</summary>
    public class GuctSrtpKey
    {
        public GuctSrtpKey(byte[] key, uint mki)
        {
            Key = key;
            Mki = mki;
        }

        public byte[] Key { get; }
        public uint Mki { get; }
    }

    public delegate void EncryptionMasterKeyUpdatedHandler(object sender, Guid stream, GuctSrtpKey key);

    public static class EncryptionManager
    {
        /// <summary>The key encrypted with the certificate's public key (RSA, OAEP).</summary>
        public static byte[] EncryptKeyWithCertificate(byte[] key, X509Certificate2 certificate, StringBuilder information)
        {
            information?.AppendLine($"Encrypting a key of {key.Length} bytes with certificate {certificate.Thumbprint}");
            return certificate.GetRSAPublicKey().Encrypt(key, RSAEncryptionPadding.OaepSHA1);
        }
    }
}

namespace Genetec.UnitCertificationTool.CertificationTestEngine
{
    public partial class TestEngine
    {
        private readonly Dictionary<Guid, GuctSrtpKey> m_masterKeys = new Dictionary<Guid, GuctSrtpKey>();
        private readonly Dictionary<Guid, List<Guid>> m_rotatedStreamsByEncoder = new Dictionary<Guid, List<Guid>>();
        private X509Certificate2 m_encryptionCertificate;
        private Timer m_rotationTimer;

        public event EncryptionMasterKeyUpdatedHandler EncryptionMasterKeyUpdated;

        /// <summary>The name of the session, under which the tests' files are saved.</summary>
        public string SessionName => "Session_" + LogPrefix;

        /// <summary>The certificate of Encryption.CertificateFile (relative to the parameters file).</summary>
        public X509Certificate2 EncryptionCertificate => m_encryptionCertificate ?? (m_encryptionCertificate = new X509Certificate2(
            Path.Combine(Path.GetDirectoryName(((Utils.Configurable.ConfigurableParameters)Config).FilePath), Config.GetString("Encryption.CertificateFile")),
            Config.GetString("Encryption.CertificatePassword"), X509KeyStorageFlags.Exportable));

        /// <summary>The stream's current master key, made on first request; encrypted with the certificate when asked.</summary>
        public GuctSrtpKey GetEncryptionMasterKey(Guid stream, bool encryptedWithCertificate = false)
        {
            GuctSrtpKey key;
            lock (m_masterKeys)
            {
                if (!m_masterKeys.TryGetValue(stream, out key))
                    m_masterKeys[stream] = key = NewKey(1);
            }
            return encryptedWithCertificate ? new GuctSrtpKey(EncryptionManager.EncryptKeyWithCertificate(key.Key, EncryptionCertificate, null), key.Mki) : key;
        }

        /// <summary>The stream's key is replaced every Encryption.KeyRotationPeriod ms while its encoder is registered.</summary>
        public void RegisterEncoderForEncryptionKeyRotation(Guid encoder, Guid stream)
        {
            lock (m_masterKeys)
            {
                if (!m_rotatedStreamsByEncoder.TryGetValue(encoder, out var streams))
                    m_rotatedStreamsByEncoder[encoder] = streams = new List<Guid>();
                streams.Add(stream);
                int period = Config.GetInt("Encryption.KeyRotationPeriod");
                if (m_rotationTimer == null && period > 0)
                    m_rotationTimer = new Timer(_ => RotateKeys(), null, period, period);
            }
        }

        public void UnregisterEncodersForEncryptionKeyRotation(List<Guid> encoders)
        {
            lock (m_masterKeys)
            {
                encoders.ForEach(e => m_rotatedStreamsByEncoder.Remove(e));
                if (!m_rotatedStreamsByEncoder.Any())
                {
                    m_rotationTimer?.Dispose();
                    m_rotationTimer = null;
                }
            }
        }

        private void RotateKeys()
        {
            var rotated = new List<Tuple<Guid, GuctSrtpKey>>();
            lock (m_masterKeys)
            {
                foreach (var stream in m_rotatedStreamsByEncoder.Values.SelectMany(s => s).Distinct())
                {
                    var key = NewKey(m_masterKeys.TryGetValue(stream, out var old) ? old.Mki + 1 : 1);
                    m_masterKeys[stream] = key;
                    rotated.Add(Tuple.Create(stream, key));
                }
            }
            rotated.ForEach(r => EncryptionMasterKeyUpdated?.Invoke(this, r.Item1, r.Item2));
        }

        private static GuctSrtpKey NewKey(uint mki)
        {
            var key = new byte[16];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(key);
            return new GuctSrtpKey(key, mki);
        }
    }
}
