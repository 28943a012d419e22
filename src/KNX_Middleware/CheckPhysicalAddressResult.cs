/*
 * Holds the outcome of probing an individual address: whether a reply arrived before the timeout,
 * whether a device answered, and which address was probed.
 */
using System.Net.Sockets;
using log4net;
using Knx.Falcon;
using KNX_Middleware;

namespace KNX_Middleware
{
    public class CheckPhysicalAddressResult
    {
        public bool requestResult;  // Indicate if the response message arrived or timeout exception kick in

        public bool deviceFound;    // Indicate if there is a device reachable with the given IndividualAddress
        public IndividualAddress individualAddress;

        public CheckPhysicalAddressResult()
        {
            requestResult = false;
            deviceFound = false;
            individualAddress = new IndividualAddress();
        }
    }
}
