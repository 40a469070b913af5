/*
 * Stand-in for the maker's licence check, whose licence service is not to be had here. It always
 * refuses: isLicensed stays false, no key is accepted and onLicensed never reports a change.
 */
using System;
using System.Reflection;

namespace SOLNOTEC.License
{
  public class LicenseKey : IDisposable
  {
    public LicenseKey(Assembly assembly, int seconds)
    {
    }

    public Action onLicensed;

    public bool isLicensed
    {
      get { return false; }
    }

    public void setID(string id)
    {
    }

    public void setBundle(string bundle)
    {
    }

    /// <summary>
    /// Every key is refused.
    /// </summary>
    public void applyKey(bool has, bool changed, string key)
    {
    }

    public void Dispose()
    {
    }
  }
}
