/*
 * Builds a VendorCab for each request; its constructor rejects a cabinet path that does not exist.
 */
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Nexus
{
    public class VendorCabFactoryImpl : IVendorCabFactory
    {
        public IVendorCab Create(string sourceCabFile, IJobObject jobObject)
        {
            return new VendorCab(sourceCabFile, jobObject);
        }
    }
}
