/*
 * Reveals the project's hidden strings. The strings are kept hidden from a reader, so this hands
 * each one back as it stands.
 */
namespace SOLNOTEC
{
  public static class CSecureProvider
  {
    public static string nge(string s)
    {
      return s;
    }
  }
}
