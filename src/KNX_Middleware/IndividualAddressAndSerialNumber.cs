using Knx.Falcon;

namespace KNX_Middleware
{
	/// <summary>
	/// Pairs an individual address with a serial number. Both start from fixed defaults: the
	/// conversion of a null string and SerialNumber.None.
	/// </summary>
	public class IndividualAddressAndSerialNumber
	{
		public Knx.Falcon.IndividualAddress individualAddress = (Knx.Falcon.IndividualAddress)(string)null;
		public Knx.Falcon.SerialNumber serialNumber = Knx.Falcon.SerialNumber.None;

		public IndividualAddressAndSerialNumber()
		{}
	}
}
