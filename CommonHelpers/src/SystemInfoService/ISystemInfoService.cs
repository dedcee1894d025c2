using CommonHelpers.SystemInfoService.Models;

namespace CommonHelpers.SystemInfoService
{
    public interface ISystemInfoService
    {
        /// <summary>
        /// This method should be the starting point for refreshing all kinds hardware info
        /// Implementation should route calls to specific system recommender modules and return
        /// the compiled properities like gpu, cpu, motherboard etc.
        /// </summary>
        void Refresh();

        /// <summary>
        /// This method returns the data compiled after the Refresh function
        /// </summary>
        /// <returns> Returns a structure of type SystemInformationData</returns>
        SystemInformationData GetSystemInformationDataAfterRefresh();

        /// <summary>
        /// This method returns a json formatted string containing hardware info
        /// Should only be called after the Refresh function is completed.
        /// </summary>
        /// <returns>A json formatted string containing hardware detils in the structure of
        /// System_CheckPcType schema. Check schema file for more details.</returns>
        string GetSystemInfoForLogging();
    }
}
