/*
 * SOLNOTECAesGcm against the framework's own AES-GCM, and its refusal of changed data.
 */
using System.Security.Cryptography;
using System.Text;
using SOLNOTEC.Support;
using Xunit;

namespace Tests
{
  /// <summary>
  /// Checks that SOLNOTECAesGcm.encrypt gives the framework AesGcm's ciphertext followed by its
  /// 16-byte tag. It also checks that decrypt returns the plaintext, and returns null for a changed
  /// byte, changed associated data or too-short input.
  /// </summary>
  public class AesGcmTests
  {
    [Fact]
    public void roundTripWithAadMatchesFrameworkAndRefusesChanges()
    {
      byte[] key = RandomNumberGenerator.GetBytes(32);
      byte[] iv = RandomNumberGenerator.GetBytes(12);
      byte[] plain = Encoding.UTF8.GetBytes("a message of more than two blocks, ending mid-block");
      byte[] aad = Encoding.UTF8.GetBytes("header");

      byte[] sealedData = SOLNOTECAesGcm.encrypt(key, iv, plain, aad);

      byte[] cipher = new byte[plain.Length];
      byte[] tag = new byte[16];
      using (var reference = new AesGcm(key, 16))
        reference.Encrypt(iv, plain, cipher, tag, aad);
      Assert.Equal(cipher, sealedData[..plain.Length]);
      Assert.Equal(tag, sealedData[plain.Length..]);

      Assert.Equal(plain, SOLNOTECAesGcm.decrypt(key, iv, sealedData, aad));

      // Flipping one bit of byte 3 must break the tag. Flipping it back means the next check
      // changes only the associated data.
      sealedData[3] ^= 1;
      Assert.Null(SOLNOTECAesGcm.decrypt(key, iv, sealedData, aad));
      sealedData[3] ^= 1;
      Assert.Null(SOLNOTECAesGcm.decrypt(key, iv, sealedData, Encoding.UTF8.GetBytes("Header")));
      // Fifteen bytes is shorter than the 16-byte tag alone.
      Assert.Null(SOLNOTECAesGcm.decrypt(key, iv, new byte[15], aad));
    }
  }
}
