using Knx.Falcon;

namespace KNX_Middleware
{
	/// <summary>
	/// Pairs an individual address with a serial number. Both start from fixed defaults: null
	/// and SerialNumber.None.
	/// </summary>
	public class IndividualAddressAndSerialNumber
	{
		public Knx.Falcon.IndividualAddress individualAddress = null;
		public Knx.Falcon.SerialNumber serialNumber = Knx.Falcon.SerialNumber.None;

		public IndividualAddressAndSerialNumber()
		{}
	}
}
