/*
 * Reads total and free physical memory once, in the constructor, through a WMI query on
 * Win32_OperatingSystem. It exposes both as megabyte strings. Later reads of the properties return
 * these cached values and run no new query.
 */
using System;
using System.Management;
using DorraRio.Interface;
using DorraRio.NETStandard;

namespace DorraRio.NETStandard
{
    internal class PerformanceValues : IPerformanceValues
    {
        /// <summary>
        /// Both stay null when the query returns no rows or a value fails to parse, and both become
        /// "Error" when the query throws.
        /// </summary>
        string systemAvailableMemory = null;
        string systemTotalMemory = null;

        public PerformanceValues(){
            calculateMemory();
        }

        public string SystemTotalMemory
        { 
            get 
            {
                return systemTotalMemory;
            }
        }

        public string SystemAvailableMemory
        {
            get
            {
                return systemAvailableMemory;
            }
        }

        private void calculateMemory(){
            try{
                var wmiQuery = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
                using (var searcher = new ManagementObjectSearcher(wmiQuery))
                using (var collection = searcher.Get())
                {
                    foreach (ManagementObject mo in collection){
                        int value;
                        //TotalMemory
                        if (Int32.TryParse(Convert.ToString(mo["TotalVisibleMemorySize"]), out value)){
                            // WMI reports these sizes in kilobytes, so integer division by 1024
                            // gives whole megabytes and drops the remainder: 16777216 becomes
                            // "16384Mb".
                            systemTotalMemory = (value / 1024).ToString()+"Mb";
                        }
                        //AvailableMemory
                        if (Int32.TryParse(Convert.ToString(mo["FreePhysicalMemory"]), out value)){
                            systemAvailableMemory = (value / 1024).ToString()+"Mb";
                        }
                    }
                }
            }catch(Exception ex){
                // Both fields are overwritten here, including one already filled before the
                // exception.
                systemTotalMemory = "Error";
                systemAvailableMemory = "Error";
                Logger.Instance.Log(ex, "Exception while calculating Memory usage");
            }
        }
    }
}
