/*
 * A property of the driver's entity: setting Value publishes it to the host under its key.
 */
using SOLNOTEC.SDK;

namespace SOLNOTEC.SDK.EntityModel
{
  public class SOLNOTECProperty<T> : ICPLLCProperty
  {
    readonly ICPLLCOwner owner;
    readonly string key;
    T value;

    public SOLNOTECProperty(ICPLLCOwner owner, string key)
    {
      this.owner = owner;
      this.key = key;
    }

    public T Value
    {
      get { return value; }
      set
      {
        this.value = value;
        owner.Entity.SetPropertyValue(key, value);
      }
    }
  }
}
