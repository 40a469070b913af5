/*
 * Device kinds that add nothing to the base device but their kind.
 */
namespace SOLNOTEC.BaseClass.EntityModel
{
  public class SOLNOTECPoolControllerDevice : SOLNOTECBaseDevice
  {
  }

  public class SOLNOTECPowerControllerDevice : SOLNOTECBaseDevice
  {
  }

  public class SOLNOTECSchedulingServiceDevice : SOLNOTECBaseDevice
  {
  }
}
