using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace OBDALIA.Game
{
    /// <summary>
    /// Enveloppe de la sauvegarde scellée : un voile XOR tiré de SHA-256 à
    /// compteur et un scellé de huit octets. La clé vit dans le client : on
    /// repère une sauvegarde abîmée ou retouchée, on n'empêche pas une
    /// imitation déterminée.
    /// </summary>
    public static class SaveVault
    {
        // "TFG1" — les quatre premiers octets du fichier une fois scellé ;
        // LooksSealed s'en sert pour distinguer une enveloppe d'une ancienne
        // sauvegarde en clair.
        private static readonly byte[] Magic = { 0x54, 0x46, 0x47, 0x31 };

        private const int NonceLength = 8;
        private const int SealLength = 8;
        private const int HeaderLength = 4 + NonceLength + SealLength;
        /// <summary>
        /// The key is built into the client, so anyone holding the client can make a valid seal.
        /// </summary>
        private static readonly byte[] Key =
            Encoding.UTF8.GetBytes("SAVE_VAULT_KEY_PLACEHOLDER");

        /// <summary>
        /// Scelle le texte clair. Le résultat est prêt à être écrit tel quel.
        /// </summary>
        public static byte[] Seal(string content)
        {
            byte[] clear = Encoding.UTF8.GetBytes(content);
            var nonce = new byte[NonceLength];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(nonce);
            }

            // Layout: 4 magic bytes, 8 nonce bytes, 8 seal bytes, then the scrambled body. Empty
            // content still gives a 20-byte file.
            var sealed_ = new byte[HeaderLength + clear.Length];
            Buffer.BlockCopy(Magic, 0, sealed_, 0, Magic.Length);
            Buffer.BlockCopy(nonce, 0, sealed_, Magic.Length, NonceLength);
            // The mark must be taken before Scramble, because Scramble rewrites clear in place.
            Buffer.BlockCopy(Mark(nonce, clear), 0, sealed_, Magic.Length + NonceLength, SealLength);
            Scramble(nonce, clear, 0, clear.Length);
            Buffer.BlockCopy(clear, 0, sealed_, HeaderLength, clear.Length);
            return sealed_;
        }

        /// <summary>
        /// Ouvre une enveloppe. Refuse ce qui n'en est pas une, ou ce dont le
        /// scellé ne correspond plus au contenu.
        /// </summary>
        public static string Open(byte[] sealed_)
        {
            // Both checks give the caller a FormatException rather than an index error on a short
            // or foreign buffer.
            if (sealed_ == null || sealed_.Length < HeaderLength)
            {
                throw new FormatException("Sauvegarde trop courte pour être une enveloppe.");
            }
            if (!LooksSealed(sealed_))
            {
                throw new FormatException("Ce ne sont pas nos octets.");
            }

            var nonce = new byte[NonceLength];
            Buffer.BlockCopy(sealed_, Magic.Length, nonce, 0, NonceLength);
            var clear = new byte[sealed_.Length - HeaderLength];
            Buffer.BlockCopy(sealed_, HeaderLength, clear, 0, clear.Length);
            // XOR with the same stream undoes the scrambling, so one routine both hides and
            // restores the body.
            Scramble(nonce, clear, 0, clear.Length);

            // The mark is checked against the restored text, in the same order Seal made it.
            byte[] expected = Mark(nonce, clear);
            // Only the first 8 of SHA-256's 32 bytes are stored and compared.
            for (int i = 0; i < SealLength; i++)
            {
                if (sealed_[Magic.Length + NonceLength + i] != expected[i])
                {
                    throw new FormatException("Sauvegarde abîmée ou retouchée.");
                }
            }
            return Encoding.UTF8.GetString(clear);
        }

        public static bool LooksSealed(byte[] bytes)
        {
            if (bytes == null || bytes.Length < HeaderLength)
            {
                return false;
            }
            for (int i = 0; i < Magic.Length; i++)
            {
                if (bytes[i] != Magic[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static void Scramble(byte[] nonce, byte[] data, int offset, int length)
        {
            using (var sha = SHA256.Create())
            {
                var stream = new byte[Key.Length + NonceLength + 4];
                Buffer.BlockCopy(Key, 0, stream, 0, Key.Length);
                Buffer.BlockCopy(nonce, 0, stream, Key.Length, NonceLength);
                int counterAt = Key.Length + NonceLength;

                byte[] keys = null;
                for (int i = 0; i < length; i++)
                {
                    // Each hash gives 32 bytes of stream. Byte 70 uses block 2, byte 6.
                    int block = i / 32;
                    if (i % 32 == 0)
                    {
                        // The counter is written in little-endian order after the key and the
                        // nonce. Seal and Open must keep this same layout.
                        stream[counterAt] = (byte)block;
                        stream[counterAt + 1] = (byte)(block >> 8);
                        stream[counterAt + 2] = (byte)(block >> 16);
                        stream[counterAt + 3] = (byte)(block >> 24);
                        keys = sha.ComputeHash(stream);
                    }
                    data[offset + i] ^= keys[i % 32];
                }
            }
        }

        private static byte[] Mark(byte[] nonce, byte[] clear)
        {
            using (var sha = SHA256.Create())
            {
                var stream = new byte[Key.Length + NonceLength + clear.Length];
                Buffer.BlockCopy(Key, 0, stream, 0, Key.Length);
                Buffer.BlockCopy(nonce, 0, stream, Key.Length, NonceLength);
                Buffer.BlockCopy(clear, 0, stream, Key.Length + NonceLength, clear.Length);
                return sha.ComputeHash(stream);
            }
        }
    }
}
