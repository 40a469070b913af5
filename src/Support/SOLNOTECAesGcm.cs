/*
 * Implements AES-GCM authenticated encryption from raw AES block operations, using an ECB
 * transform with no padding as the block function. Encrypt derives the hash key from an all-zero
 * block, builds the initial counter block from a 12-byte IV, encrypts the data in counter mode and
 * appends a 16-byte tag. The tag is the GHASH of the AAD and ciphertext XORed with the encrypted
 * initial counter block. Decrypt recomputes the tag, decrypts only when it matches, and returns
 * null otherwise.
 */
using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
  // AES-GCM encrypt / decrypt built on AES-ECB, without System.Security.Cryptography.AesGcm
  public static class SOLNOTECAesGcm
  {
    public const int tagLength = 16;
    public const int ivLength = 12;

    public static byte[] encrypt(byte[] key, byte[] iv, byte[] plain, byte[] aad = null)
    {
      using (Aes a = createCipher(key))
      using (ICryptoTransform t = a.CreateEncryptor())
      {
        // Hash key: the cipher applied to an all-zero block.
        byte[] h = cipherBlock(t, new byte[tagLength]);
        byte[] j0 = j0Init(iv);
        byte[] cipher = cipherCTR(t, j0, plain ?? new byte[0]);
        byte[] ek = cipherBlock(t, j0);
        byte[] s = ghash(h, aad ?? new byte[0], cipher);
        // Holds the whole result, ciphertext followed by the tag; plain of 20 bytes gives 36
        // bytes.
        byte[] result = new byte[cipher.Length + tagLength];
        for (int k = 0; k < tagLength; k++)
          ek[k] ^= s[k];
        Buffer.BlockCopy(cipher, 0, result, 0, cipher.Length);
        Buffer.BlockCopy(ek, 0, result, cipher.Length, tagLength);
        return result;
      }
    }

    public static byte[] decrypt(byte[] key, byte[] iv, byte[] cipherAndTag, byte[] aad = null)
    {
      // Anything shorter than a tag cannot be authenticated and yields null rather than an
      // exception.
      if (cipherAndTag == null || cipherAndTag.Length < tagLength)
        return null;
      using (Aes a = createCipher(key))
      using (ICryptoTransform t = a.CreateEncryptor())
      {
        byte[] h = cipherBlock(t, new byte[tagLength]);
        byte[] j0 = j0Init(iv);
        byte[] cipher = new byte[cipherAndTag.Length - tagLength];
        Buffer.BlockCopy(cipherAndTag, 0, cipher, 0, cipher.Length);

        byte[] ek = cipherBlock(t, j0);
        byte[] s = ghash(h, aad ?? new byte[0], cipher);

        // All 16 tag bytes are compared, with each difference ORed in, before deciding.
        int mismatch = 0;
        for (int i = 0; i < tagLength; i++)
          mismatch |= ek[i] ^ s[i] ^ cipherAndTag[cipher.Length + i];
        return mismatch == 0 ? cipherCTR(t, j0, cipher) : null;
      }
    }

    static Aes createCipher(byte[] key)
    {
      if (key == null)
        throw new ArgumentNullException("key");
      Aes a = Aes.Create();
      // ECB with no padding makes each TransformBlock one raw AES encryption of a 16-byte block.
      // Aes rejects keys that are not 16, 24 or 32 bytes.
      a.Mode = CipherMode.ECB;
      a.Padding = PaddingMode.None;
      a.Key = key;
      return a;
    }

    static byte[] cipherBlock(ICryptoTransform t, byte[] block)
    {
      byte[] o = new byte[tagLength];
      if (t.TransformBlock(block, 0, tagLength, o, 0) != tagLength)
        throw new CryptographicException("One block op not complete len err");
      return o;
    }

    /// <summary>
    /// Requires exactly a 12-byte IV; the counter block is IV, then three zero bytes, then 1.
    /// </summary>
    static byte[] j0Init(byte[] iv)
    {
      if (iv == null || iv.Length != ivLength)
        throw new ArgumentException($"iv  expected: {ivLength} B", "iv");
      byte[] j0 = new byte[tagLength];
      Buffer.BlockCopy(iv, 0, j0, 0, ivLength);
      j0[15] = 1;
      return j0;
    }

    /// <summary>
    /// The counter is incremented before each block, so data starts at counter 2 while counter 1 is
    /// kept for the tag. Only the last four bytes carry, wrapping at 32 bits. Example: 20 input
    /// bytes use counters 2 and 3, and only 4 bytes of the second keystream block.
    /// </summary>
    static byte[] cipherCTR(ICryptoTransform t, byte[] j0Init, byte[] input)
    {
      byte[] o = new byte[input.Length];
      byte[] j0 = (byte[])j0Init.Clone();
      for (int i = 0; i < input.Length; i += tagLength)
      {
        for (int j = 15; j >= ivLength; j--)
          if (++j0[j] != 0)
            break;
        byte[] ks = cipherBlock(t, j0);
        int n = Math.Min(tagLength, input.Length - i);
        for (int k = 0; k < n; k++)
          o[i + k] = (byte)(input[i + k] ^ ks[k]);
      }
      return o;
    }

    /// <summary>
    /// Hashes the AAD, then the ciphertext, each cut into 16-byte blocks with the last one
    /// zero-padded. It then mixes in a block holding both lengths in bits, for example 40 for a
    /// 5-byte AAD.
    /// </summary>
    static byte[] ghash(byte[] h, byte[] aad, byte[] cipher)
    {
      ulong h0 = be64(h, 0),
            h1 = be64(h, 8);
      ulong y0 = 0,
            y1 = 0;
      foreach (byte[] src in new byte[][] { aad, cipher })
        for (int o = 0; o < src.Length; o += tagLength)
        {
          byte[] block = new byte[tagLength];
          Buffer.BlockCopy(src, o, block, 0, Math.Min(tagLength, src.Length - o));
          y0 ^= be64(block, 0);
          y1 ^= be64(block, 8);
          gfMul(ref y0, ref y1, h0, h1);
        }
      y0 ^= (ulong)aad.Length * 8;
      y1 ^= (ulong)cipher.Length * 8;
      gfMul(ref y0, ref y1, h0, h1);
      byte[] s = new byte[tagLength];
      put64(y0, s, 0);
      put64(y1, s, 8);
      return s;
    }

    // GF(2^128) multi w/ GHASH poly reduction.
    static void gfMul(ref ulong y0, ref ulong y1, ulong h0, ulong h1)
    {
      ulong curHigh = 0,
            curLow = 0;
      ulong nextHigh = h0,
            nextLow = h1;
      for (int bit = 0; bit < 128; bit++)
      {
        bool bitSet = bit < 64
          ? ((y0 >> (63 - bit)) & 1) == 1
          : ((y1 >> (127 - bit)) & 1) == 1;
        if (bitSet)
        {
          curHigh ^= nextHigh;
          curLow ^= nextLow;
        }
        ulong lowBit = nextLow & 1;
        nextLow = (nextLow >> 1) | (nextHigh << 63);
        nextHigh >>= 1;
        if (lowBit == 1)
          nextHigh ^= 0xE100000000000000;
      }
      y0 = curHigh;
      y1 = curLow;
    }

    /// <summary>
    /// Big-endian read and write of 64-bit halves, matching GCM byte order.
    /// </summary>
    static ulong be64(byte[] s, int o)
    {
      ulong v = 0;
      for (int i = 0; i < 8; i++)
        v = (v << 8) | s[o + i];
      return v;
    }

    static void put64(ulong v, byte[] s, int o)
    {
      for (int i = 7; i >= 0; i--)
      {
        s[o + i] = (byte)v;
        v >>= 8;
      }
    }
  }
}
