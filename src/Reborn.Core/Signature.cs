/*
 * Decides whether a downloaded manifest may be used. It checks size and signature shape, finds a
 * built-in public key whose Ed25519 signature verifies over the raw bytes, and only then parses
 * the manifest. The parsed manifest must then match product, channel, signer key id and the
 * anti-rollback version. Expiry is reported as a flag on the result rather than as an error.
 */
using System;
using System.Collections.Generic;

namespace Reborn.Core
{
    public sealed class TrustedKey
    {
        public string Id;
        public byte[] PublicKey;
        /// <summary>
        /// Decodes the hex key and rejects any length other than an Ed25519 public key.
        /// </summary>
        public TrustedKey(string id, string hex)
        {
            Id = id;
            PublicKey = Hex.Decode(hex);
            if (PublicKey.Length != Ed25519.PublicKeyBytes)
            {
                throw new ArgumentException("klíč");
            }
        }
    }

    public static class TrustedKeys
    {
        /// <summary>Produkční klíče. Žádný testovací klíč.</summary>
        public static List<TrustedKey> Default()
        {
            // Builds a new list on each call, so changes a caller makes to it do not affect later
            // calls. Verify tries the keys in list order.
            return new List<TrustedKey>
            {
                // generace a – původní klíč
                new TrustedKey("reborn-2026-a", "f667fbd95310d1192d045d6509d68f32661df02ca5b9247091b5e599a1e6ea3f"),
                // generace b – zrotovaný klíč
                new TrustedKey("reborn-2026-b", "62865927a5f9c660ef0413dbdd649bd7cbfe6da84d79cf85f9d4211090d8ac76"),
            };
        }

        /// <summary>False v produkčním buildu.</summary>
        public static bool HasTestKey { get { return false; } }
    }

    public sealed class VerifiedManifest
    {
        public Manifest Manifest;
        public byte[] Bytes;
        public byte[] Signature;
        public string KeyId;
        /// <summary>Manifest je po datu expires.</summary>
        public bool Expired;
    }

    public static class ManifestVerifier
    {
        public const string Product = "reborn";

        /// <param name="lastAccepted">nejvyšší dosud přijatá version pro tento kanál (anti-rollback)</param>
        public static VerifiedManifest Verify(byte[] bytes, byte[] sig, IList<TrustedKey> keys,
                                              string expectedChannel, long lastAccepted, DateTime nowUtc)
        {
            if (bytes == null || bytes.Length == 0)
            {
                throw new ManifestException("Prázdný manifest");
            }
            // Anything over 16 MiB is refused before any signature work is done.
            if (bytes.Length > 16 * 1024 * 1024)
            {
                throw new ManifestException("Manifest je příliš velký");
            }
            if (sig == null || sig.Length != Ed25519.SignatureBytes)
            {
                throw new ManifestException("Chybí nebo je vadný podpis manifestu");
            }
            if (keys == null || keys.Count == 0)
            {
                throw new ManifestException("Launcher nemá žádný důvěryhodný klíč (vývojové sestavení bez klíčů)");
            }
            TrustedKey signer = null;
            foreach (TrustedKey k in keys)
            {
                // The first key that verifies becomes the signer. Its Id must later match the
                // manifest's key_id.
                if (Ed25519.Verify(k.PublicKey, bytes, sig))
                {
                    signer = k;
                    break;
                }
            }
            if (signer == null)
            {
                throw new ManifestException("Podpis manifestu je neplatný – soubor mohl být podvržen. Aktualizace se nepoužije.");
            }
            // Parsing happens only after a signature has verified, so unsigned bytes are never
            // interpreted.
            Manifest m = Manifest.Parse(bytes);
            if (m.Product != Product)
            {
                throw new ManifestException("Manifest je pro jiný produkt (" + m.Product + ")");
            }
            if (m.Channel != expectedChannel)
            {
                throw new ManifestException("Manifest je pro kanál " + m.Channel + ", čekán " + expectedChannel);
            }
            if (!m.SchemaTooNew && m.KeyId != signer.Id)
            {
                // Budoucí schéma: key_id se nenačítá, kontrola se přeskočí.
                throw new ManifestException("key_id manifestu (" + m.KeyId + ") nesedí s klíčem podpisu (" + signer.Id + ")");
            }
            // Equal versions pass, so the last accepted manifest can be loaded again. Only a
            // strictly older version fails.
            if (m.Version < lastAccepted)
            {
                throw new ManifestException("Server poslal starší verzi manifestu (" + m.Version + " < " + lastAccepted + "). Možný útok přehráním – aktualizace se nepoužije.");
            }
            // Expired is computed only for supported schemas, because Expires stays unset
            // otherwise. The flag is returned, not thrown, so the caller decides how to treat an
            // expired manifest.
            return new VerifiedManifest
            {
                Manifest = m,
                Bytes = bytes,
                Signature = sig,
                KeyId = signer.Id,
                Expired = !m.SchemaTooNew && nowUtc > m.Expires,
            };
        }
    }
}
