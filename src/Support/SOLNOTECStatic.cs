/*
 * The hidden strings of the SDK's pages: property keys, labels, icons and console notes. Each holds
 * its own name.
 */
namespace SOLNOTEC.Support
{
  /// <summary>
  /// Holds string constants whose values match their own identifiers. Because they are const
  /// fields, the C# compiler copies each value into every assembly that uses it, so a changed value
  /// reaches another assembly only once that assembly is rebuilt. Writing SOLNOTECStatic.mAa
  /// instead of the literal lets the compiler reject a misspelt key, which would otherwise just
  /// fail to match at run time.
  /// </summary>
  public static class SOLNOTECStatic
  {
    /// <summary>
    /// The constants are in ordinal order, with capitals before small letters. That is why
    /// iAlertError comes before iaCode and the io names follow incode. A new constant placed by the
    /// same rule keeps that order.
    /// </summary>
    public const string iAlertError = "iAlertError";
    public const string iaCode = "iaCode";
    public const string incode = "incode";
    public const string ioDeviceAvailable = "ioDeviceAvailable";
    public const string ioDeviceMessage = "ioDeviceMessage";
    public const string ioDeviceStatusText = "ioDeviceStatusText";
    public const string ioHeaderText = "ioHeaderText";
    public const string ioUpdateContent = "ioUpdateContent";
    public const string ioWebViewIcon = "ioWebViewIcon";
    public const string ioWebViewTitle = "ioWebViewTitle";
    /// <summary>
    /// From here to mZr the second letter is a capital. mdS and mdT come after mZr because small
    /// letters sort after capitals.
    /// </summary>
    public const string mAa = "mAa";
    public const string mAc = "mAc";
    public const string mAd = "mAd";
    public const string mAe = "mAe";
    public const string mAf = "mAf";
    public const string mAg = "mAg";
    public const string mAi = "mAi";
    public const string mAj = "mAj";
    public const string mAk = "mAk";
    public const string mAl = "mAl";
    public const string mAm = "mAm";
    public const string mAo = "mAo";
    public const string mAq = "mAq";
    public const string mAs = "mAs";
    public const string mAu = "mAu";
    public const string mAv = "mAv";
    public const string mAw = "mAw";
    public const string mAx = "mAx";
    public const string mAy = "mAy";
    public const string mAz = "mAz";
    public const string mBa = "mBa";
    public const string mBb = "mBb";
    public const string mBc = "mBc";
    public const string mBd = "mBd";
    public const string mBe = "mBe";
    public const string mBf = "mBf";
    public const string mBg = "mBg";
    public const string mBh = "mBh";
    public const string mBi = "mBi";
    public const string mBq = "mBq";
    public const string mBr = "mBr";
    public const string mBt = "mBt";
    public const string mEe = "mEe";
    public const string mEr = "mEr";
    public const string mFa = "mFa";
    public const string mFb = "mFb";
    public const string mFc = "mFc";
    public const string mFe = "mFe";
    public const string mFf = "mFf";
    public const string mFg = "mFg";
    public const string mFh = "mFh";
    public const string mFi = "mFi";
    public const string mFo = "mFo";
    public const string mFp = "mFp";
    public const string mJg = "mJg";
    /// <summary>
    /// The value keeps this exact mixed case. An ordinal or default string comparison treats mKeY
    /// and mKey as different keys.
    /// </summary>
    public const string mKeY = "mKeY";
    public const string mLt = "mLt";
    public const string mNr = "mNr";
    public const string mPe = "mPe";
    public const string mPle = "mPle";
    public const string mPr = "mPr";
    public const string mSr = "mSr";
    public const string mTi = "mTi";
    public const string mWr = "mWr";
    public const string mYe = "mYe";
    public const string mZr = "mZr";
    public const string mdS = "mdS";
    public const string mdT = "mdT";
    /// <summary>
    /// These are the last two constants, since names starting with na sort after every m name.
    /// </summary>
    public const string naRoom = "naRoom";
    public const string naSpace = "naSpace";
  }
}
