namespace SOLNOTEC.Devices
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    // VieraKeys — the AES-CBC / HMAC-SHA256 framing of the TV's encrypted commands: the key, IV and
    // HMAC key derived from a challenge or a session key, and the encrypt/decrypt of one message.
    public class VieraKeys
    {
        private byte[] keyBytes;
        private byte[] ivBytes;
        private byte[] hmacBytes;

        public VieraKeys()
        {
        }

        private static readonly byte[] pinSalt = new byte[32];

        public byte[] key
        {
            get { return this.keyBytes; }
        }

        private void setKey(byte[] b)
        {
            this.keyBytes = b;
        }

        public byte[] iv
        {
            get { return this.ivBytes; }
        }

        private void setIv(byte[] b)
        {
            this.ivBytes = b;
        }

        public byte[] hmac
        {
            get { return this.hmacBytes; }
        }

        private void setHmac(byte[] b)
        {
            this.hmacBytes = b;
        }

        // Derive the three arrays from a Base64 16-byte challenge: the key is each 4-byte group
        // reversed and inverted, the IV is the challenge, the HMAC key is the salt XOR the challenge.
        public static VieraKeys forPin(string challenge)
        {
            byte[] raw = fromBase64(challenge);

            if (raw == null || raw.Length != 16)
            {
                return null;
            }

            int i;
            byte[] key = new byte[16];

            for (i = 0; i < 16; i += 4)
            {
                key[i] = (byte)~raw[i + 3];
                key[i + 1] = (byte)~raw[i + 2];
                key[i + 2] = (byte)~raw[i + 1];
                key[i + 3] = (byte)~raw[i];
            }

            byte[] hmac = new byte[32];

            for (i = 0; i < 32; i += 4)
            {
                hmac[i] = (byte)(pinSalt[i] ^ raw[(i + 2) & 15]);
                hmac[i + 1] = (byte)(pinSalt[i + 1] ^ raw[(i + 3) & 15]);
                hmac[i + 2] = (byte)(pinSalt[i + 2] ^ raw[(i + 0) & 15]);
                hmac[i + 3] = (byte)(pinSalt[i + 3] ^ raw[(i + 1) & 15]);
            }

            VieraKeys keys = new VieraKeys();

            keys.setKey(key);
            keys.setIv(raw);
            keys.setHmac(hmac);

            return keys;
        }

        // Derive the three arrays from a Base64 16-byte session key: the key swaps the halves of
        // each 4-byte group, the IV is the session key, the HMAC key is the session key twice.
        public static VieraKeys forSession(string sessionKey)
        {
            byte[] raw = fromBase64(sessionKey);
            byte[] hmac;

            if (raw == null || raw.Length != 16)
            {
                return null;
            }

            byte[] key = new byte[16];

            for (int i = 0; i < 16; i += 4)
            {
                key[i] = raw[i + 2];
                key[i + 1] = raw[i + 3];
                key[i + 2] = raw[i];
                key[i + 3] = raw[i + 1];
            }

            hmac = new byte[32];

            Buffer.BlockCopy(raw, 0, hmac, 0, 16);
            Buffer.BlockCopy(raw, 0, hmac, 16, 16);

            VieraKeys keys = new VieraKeys();

            keys.setKey(key);
            keys.setIv(raw);
            keys.setHmac(hmac);

            return keys;
        }

        // Null when the text is not valid Base64.
        private static byte[] fromBase64(string b)
        {
            try
            {
                return Convert.FromBase64String((b ?? string.Empty).Trim());
            }
            catch (FormatException)
            {
                return null;
            }
        }

        // Encrypt one command: 12 random bytes, a big-endian 4-byte length, then the text,
        // zero-padded to a 16-byte boundary; AES-CBC, then the HMAC-SHA256 of the ciphertext
        // appended, all Base64.
        public string encrypt(string text)
        {
            byte[] plain, cipherText, mac;

            byte[] tInBlob = Encoding.UTF8.GetBytes(text ?? string.Empty);

            int iBodyLen = 16 + tInBlob.Length;
            plain = new byte[iBodyLen + (16 - (iBodyLen % 16))];

            byte[] tRandom = new byte[12];
            RandomNumberGenerator rng = RandomNumberGenerator.Create();

            try
            {
                rng.GetBytes(tRandom);
            }
            finally
            {
                if (rng != null)
                {
                    rng.Dispose();
                }
            }

            System.Buffer.BlockCopy(tRandom, 0, plain, 0, 12);

            plain[12] = (byte)(tInBlob.Length >> 24);
            plain[13] = (byte)(tInBlob.Length >> 16);
            plain[14] = (byte)(tInBlob.Length >> 8);
            plain[15] = (byte)(tInBlob.Length);

            System.Buffer.BlockCopy(tInBlob, 0, plain, 16, tInBlob.Length);

            Aes cipher = this.createAes();

            try
            {
                ICryptoTransform encryptor = cipher.CreateEncryptor();

                try
                {
                    cipherText = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }
                finally
                {
                    if (encryptor != null)
                    {
                        encryptor.Dispose();
                    }
                }
            }
            finally
            {
                if (cipher != null)
                {
                    cipher.Dispose();
                }
            }

            HMACSHA256 hasher = new HMACSHA256(this.hmac);

            try
            {
                mac = hasher.ComputeHash(cipherText);
            }
            finally
            {
                if (hasher != null)
                {
                    hasher.Dispose();
                }
            }

            byte[] result = new byte[cipherText.Length + mac.Length];

            System.Buffer.BlockCopy(cipherText, 0, result, 0, cipherText.Length);
            System.Buffer.BlockCopy(mac, 0, result, cipherText.Length, mac.Length);

            return Convert.ToBase64String(result);
        }

        // Decrypt a Base64 reply body. Null on a malformed body; the text follows the 16-byte
        // header and ends at the first NUL.
        public string decrypt(string base64)
        {
            byte[] bytes = fromBase64(base64);

            if (bytes == null || bytes.Length < 16)
            {
                return null;
            }

            byte[] plain;

            int iBodyLen = bytes.Length - (bytes.Length % 16);

            Aes cipher = this.createAes();

            try
            {
                ICryptoTransform decryptor = cipher.CreateDecryptor();

                try
                {
                    plain = decryptor.TransformFinalBlock(bytes, 0, iBodyLen);
                }
                finally
                {
                    if (decryptor != null)
                    {
                        decryptor.Dispose();
                    }
                }
            }
            finally
            {
                if (cipher != null)
                {
                    cipher.Dispose();
                }
            }

            if (plain.Length <= 16)
            {
                return string.Empty;
            }

            int iTrim = Array.IndexOf(plain, (byte)0, 16);

            if (iTrim < 0)
            {
                iTrim = plain.Length;
            }

            return Encoding.UTF8.GetString(plain, 16, iTrim - 16);
        }

        // A fresh AES-CBC transform per call, without framework padding.
        private Aes createAes()
        {
            Aes cipher = Aes.Create();
            cipher.Mode = CipherMode.CBC;
            cipher.Padding = PaddingMode.None;
            cipher.Key = this.key;
            cipher.IV = this.iv;

            return cipher;
        }
    }
}
