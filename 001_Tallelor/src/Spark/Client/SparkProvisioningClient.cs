/*
 * Wraps device provisioning calls on the Provisioning endpoint behind one shared client:
 * registering a device, creating factory info and removing it by platform family and hardware ID.
 */
using System.Net.Http;
using Tallelor.Spark.DataTransferObjects;

namespace Tallelor.Spark.Client
{
    public class SparkProvisioningClient : SparkClientBase
    {

        /// <summary>
        /// Created once when the class is initialized; the protected constructor lets subclasses
        /// build their own instances.
        /// </summary>
        private static SparkProvisioningClient sharedClient = new SparkProvisioningClient() ;

        public static SparkProvisioningClient SharedSparkClient
        {
            get
            {
                return sharedClient;
            }
        }

        protected SparkProvisioningClient()
            :base(SparkEndPointType.Provisioning)
        {

        }


        public string ProvisionDevice(DeviceDTO deviceDto)
        {
            var uri = GetUrl("/Devices");
            return Put(uri.ToString(), deviceDto);
        }

        /// <summary>
        /// Unlike ProvisionDevice, this goes through RestClient.Execute so the response comes back
        /// as a typed DeviceFactoryInfoDTO.
        /// </summary>
        public DeviceFactoryInfoDTO CreateFactoryInfo(DeviceFactoryInfoDTO deviceDto)
        {
            var uri = GetUrl("/Devices/FactoryInfo");

            return RestClient.Execute<DeviceFactoryInfoDTO>(HttpMethod.Put,
                                                          uri.ToString(),
                                                          CurrentAuthorization,
                                                          deviceDto);
        }

        public void RemoveFactoryInfo(string platformFamily, string deviceHardwareID)
        {
            // Both values are placed into the path as given, without encoding.
            var resource = GetUrl($"/Devices/FactoryInfo/{platformFamily}/{deviceHardwareID}").ToString();

            Delete(resource);
        }


    }
}
