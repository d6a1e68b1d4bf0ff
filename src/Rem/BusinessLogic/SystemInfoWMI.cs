/*
 * Collects a snapshot of the local machine: drive file systems through System.IO.DriveInfo, and
 * OS, memory, CPU, display and network adapter details through WMI. Each WMI-based public method
 * gets a class's instances from GetManagementClassInstances and reads the first instance, or every
 * instance for network adapters. Properties are read through the GetPropertyAs* helpers, and each
 * of these relies on GetPropertyValue. The helpers report success as a bool and assign the ref
 * target only on success, so callers set their own fallback values. There is no shared state, so
 * the public methods can be called in any order, and failures along these paths are logged to
 * IncidentLog and turned into defaults or null.
 */
using Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using UtilityDotNet;

namespace Rem.BusinessLogic;

/// <summary>
/// Holds only static methods and no fields, so the public queries are independent of each other.
/// </summary>
public class SystemInfoWMI
{
    /// <summary>
    /// Get file system details
    /// </summary>
    /// <returns>FileSystemIfo[] objects containing DriveLetter and FileSystem</returns>
    public static SystemInfo.FileSystemInfo[] GetFileSystemInfo()
    {
        IncidentLog.AddVerbose(typeof(SystemInfoWMI).FullName, "GetFileSystemInfo: retrieving FileSystem information ...");

        // GetDrives lists every logical drive, including drives with no media, and each one
        // produces exactly one entry in the result.
        System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
        List<SystemInfo.FileSystemInfo> retVal = new List<SystemInfo.FileSystemInfo>();

        foreach (System.IO.DriveInfo drive in drives)
        {
            try
            {
                // DriveFormat is read only when IsReady is true, so an empty removable drive
                // reports "Not Ready" instead of throwing on DriveFormat.
                var fileSys = new SystemInfo.FileSystemInfo
                {
                    DriveLetter = drive.Name,
                    FileSystem = drive.IsReady ? drive.DriveFormat : "Not Ready"
                };
                retVal.Add(fileSys);
            }
            catch (Exception ex)
            {
                // A failure for one drive is caught here so the loop goes on with the remaining
                // drives, and the failing drive still gets an entry marked "Error".
                IncidentLog.AddError(typeof(SystemInfoWMI).FullName, "Failed to read file-system info for drive '{0}'.", drive.Name);
                IncidentLog.AddException(typeof(SystemInfoWMI).FullName, ex);
                retVal.Add(new SystemInfo.FileSystemInfo
                {
                    DriveLetter = drive.Name,
                    FileSystem = "Error"
                });
            }
        }

        IncidentLog.AddVerbose(typeof(SystemInfoWMI).FullName, "GetFileSystemInfo: done retrieving FileSystem information");

        return retVal.ToArray();
    }//GetFileSystemInfo

    /// <summary>
    /// Get OS details
    /// </summary>
    /// <returns>OS object containing Name, Version and Architecture</returns>
    public static SystemInfo.OS GetOSInfo()
    {
        IncidentLog.AddVerbose(typeof(SystemInfoWMI).FullName, "GetOSInfo: retrieving OS information ...");

        // Starts with default field values, and this unfilled object is what is returned when the
        // query fails or finds no instance.
        SystemInfo.OS os = new SystemInfo.OS();

        ManagementObjectCollection osInstances = GetManagementClassInstances("Win32_OperatingSystem");

        if (osInstances != null && osInstances.Count > 0)
        {
            // Only the first Win32_OperatingSystem instance is read.
            ManagementObject osData = osInstances.OfType<ManagementObject>().First();

            // os.Name and os.Architecture are passed by ref, which requires them to be fields of
            // SystemInfo.OS, and a missing property leaves them as empty strings.
            if (!GetPropertyAsString(osData, "Caption", ref os.Name))
                os.Name = "";

            string ver = null;
            if (!GetPropertyAsString(osData, "Version", ref ver))
                ver = "";

            string service = null;
            // A missing CSDVersion becomes an empty string, so it adds nothing to Version but the
            // separating space.
            if (!GetPropertyAsString(osData, "CSDVersion", ref service))
                service = "";

            if (!GetPropertyAsString(osData, "OSArchitecture", ref os.Architecture))
                os.Architecture = "";

            // Joins the two parts with a space, e.g. "6.1.7601" and "Service Pack 1" give
            // "6.1.7601 Service Pack 1", while an empty service text leaves a trailing space.
            os.Version = $"{ver} {service}";
        }

        IncidentLog.AddVerbose(typeof(SystemInfoWMI).FullName, "GetOSInfo: done retrieving OS information");

        return os;
    }//GetOSInfo

    /// <summary>
    /// Get the physical memory installed in bytes
    /// </summary>
    /// <returns>Physical memory installed in bytes</returns>
    public static long GetMemory()
    {
        IncidentLog.AddVerbose(typeof(SystemInfoWMI).FullName, "GetMemory: retrieving physical memory ...");

        // Stays 0 both when no Win32_ComputerSystem instance is found and when TotalPhysicalMemory
        // cannot be read or converted.
        long memory = 0;

        ManagementObjectCollection memoryInstances = GetManagementClassInstances("Win32_ComputerSystem");

        // The && chain short-circuits, so the property is read only when the query returned at
        // least one instance, and only the first instance is used.
        if (memoryInstances != null && memoryInstances.Count > 0 && !GetPropertyAsInt64(memoryInstances.OfType<ManagementObject>().First(), "TotalPhysicalMemory", ref memory))
            memory = 0;

        IncidentLog.AddVerbose(typeof(SystemInfoWMI).FullName, "GetMemory: done retrieving physical memory");

        return memory;
    }//GetMemory


    /// <summary>
    /// Get the CPU data
    /// </summary>
    /// <returns>CPU object</returns>
    public static SystemInfo.CPU GetProcessorInfo()
    {
        IncidentLog.AddVerbose(typeof(SystemInfoWMI).FullName, "GetProcessorInfo: retrieving CPU information ...");

        // Returned with default field values if the processor query fails or finds nothing.
        SystemInfo.CPU cpu = new SystemInfo.CPU();

        ManagementObjectCollection cpuInstances = GetManagementClassInstances("Win32_Processor");

        if (cpuInstances != null && cpuInstances.Count > 0)
        {
            // The name and numeric fields come from the first processor instance only, while
            // NumberOfCPUs below counts all instances.
            ManagementObject cpuData = cpuInstances.OfType<ManagementObject>().First();

            string mainCpu = null;
            // The name goes through RemUtility.Trim only when present, otherwise MainCPU is empty.
            if (!GetPropertyAsString(cpuData, "Name", ref mainCpu))
                cpu.MainCPU = "";
            else
                cpu.MainCPU = RemUtility.Trim(mainCpu);

            // These are the fallbacks when a value is missing or does not fit in Int32: one core,
            // speed 0 and data width -1.
            if (!GetPropertyAsInt32(cpuData, "NumberOfCores", ref cpu.NumberOfCores))
                cpu.NumberOfCores = 1;

            if (!GetPropertyAsInt32(cpuData, "MaxClockSpeed", ref cpu.Speed))
                cpu.Speed = 0;

            if (!GetPropertyAsInt32(cpuData,"DataWidth" ,ref cpu.DataWidth))
                cpu.DataWidth = -1;

            // Counts processor instances, e.g. a query returning two Win32_Processor instances
            // gives NumberOfCPUs 2.
            cpu.NumberOfCPUs = cpuInstances.Count;
        }

        IncidentLog.AddVerbose(typeof(SystemInfoWMI).FullName, "GetProcessorInfo: done retrieving CPU information");

        return cpu;
    }//GetProcessorInfo


    /// <summary>
    /// Get information on the monitors
    /// </summary>
    /// <returns>Screen[] containing screen details</returns>
    public static SystemInfo.Screen[] GetScreenInfo()
    {
        // The try/finally writes the closing log entry on both the array return and the null
        // return.
        try
        {
            IncidentLog.AddVerbose(typeof(SystemInfoWMI).FullName, "GetScreenInfo: retrieving screen information ...");

            ManagementObjectCollection screens = GetManagementClassInstances("Win32_VideoController");

            if (screens != null && screens.Count > 0)
            {
                List<SystemInfo.Screen> screensInfo = new List<SystemInfo.Screen>();

                // Only the first video controller is read, so the returned array holds at most one
                // Screen.
                ManagementObject screen = screens.OfType<ManagementObject>().First();

                SystemInfo.Screen monitor = new SystemInfo.Screen();


                // -1 marks a resolution or colour depth that is missing or cannot be converted to
                // Int32.
                if (!GetPropertyAsInt32(screen, "CurrentHorizontalResolution", ref monitor.HorizontalResolution))
                    monitor.HorizontalResolution = -1;

                if (!GetPropertyAsInt32(screen, "CurrentVerticalResolution", ref monitor.VerticalResolution))
                    monitor.VerticalResolution = -1;

                if (!GetPropertyAsInt32(screen, "CurrentBitsPerPixel", ref monitor.BitsPerPixel))
                    monitor.BitsPerPixel = -1;

                screensInfo.Add(monitor);

                if (0 < screensInfo.Count)
                    return screensInfo.ToArray();
            }

            // Returns null, not an empty array, when the query failed or found no video
            // controllers.
            return null;
        }
        finally
        {
            IncidentLog.AddVerbose(typeof(SystemInfoWMI).FullName, "GetScreenInfo: done retrieving screen information");
        }
    }//GetScreenInfo


    /// <summary>
    /// Get information on all physical network cards
    /// </summary>
    /// <returns>Network[] containing network card details</returns>
    public static SystemInfo.Network[] GetNetworkInfo()
    {
        try
        {
            IncidentLog.AddVerbose(typeof(SystemInfoWMI).FullName, "GetNetworkInfo: retrieving network information ...");

            ManagementObjectCollection network = GetManagementClassInstances("Win32_NetworkAdapter");

            // Count is not checked here, because an empty collection simply leaves networkInfo
            // empty and leads to the null return below.
            if (network != null)
            {
                List<SystemInfo.Network> networkInfo = new List<SystemInfo.Network>();

                foreach (ManagementBaseObject nic in network)
                {
                    bool physicalAdapter = false;
                    // An adapter is kept only if PhysicalAdapter exists, converts to bool and is
                    // true, so adapters lacking the property are skipped like non-physical ones.
                    if (GetPropertyAsBoolean(nic, "PhysicalAdapter", ref physicalAdapter) && physicalAdapter)
                    {
                        SystemInfo.Network nw = new SystemInfo.Network();

                        if (!GetPropertyAsString(nic, "AdapterType", ref nw.Type))
                            nw.Type = "Unknown";

                        if (!GetPropertyAsString(nic, "NetConnectionID", ref nw.Name))
                            nw.Name = "Unknown";

                        long speed = 0;
                        // Integer division by 1,000,000 gives whole units, e.g. 1000000000 becomes
                        // 1000 and 54000000 becomes 54, while -1 marks a missing or unconvertible
                        // Speed.
                        if (!GetPropertyAsInt64(nic, "Speed", ref speed))
                            nw.Speed = -1;
                        else
                            nw.Speed = (int)(speed / 1000000);

                        if (!GetPropertyAsString(nic, "Description", ref nw.Description))
                            nw.Description = "Unknown";

                        int status = 0;
                        // A readable NetConnectionStatus is turned into text by ConnectionStatus,
                        // and a missing or unconvertible one gives "Unknown".
                        if (!GetPropertyAsInt32(nic, "NetConnectionStatus", ref status))
                            nw.Status = "Unknown";
                        else
                            nw.Status = ConnectionStatus(status);

                        networkInfo.Add(nw);
                    }
                }

                if (0 < networkInfo.Count)
                    return networkInfo.ToArray();
            }

            // Returns null when the query failed or no adapter passed the physical filter.
            return null;
        }
        finally
        {
            IncidentLog.AddVerbose(typeof(SystemInfoWMI).FullName, "GetNetworkInfo: done retrieving network information ...");
        }
    }//GetNetworkInfo

    #region private

    /// <summary>
    /// Get instances for specified WMI management class
    /// </summary>
    /// <param name="managementClass"></param>
    /// <returns>List of ManagementObject instances</returns>
    private static ManagementObjectCollection GetManagementClassInstances(string managementClass)
    {
        // Returns null for an empty class name or on any exception, which is why every caller
        // checks for null before using the collection.
        try
        {
            if (string.IsNullOrEmpty(managementClass))
            {
                IncidentLog.AddError(typeof(SystemInfoWMI).FullName, "GetManagementClassInstances: string parameter \"managementClass\" is \"null\" or \"empty\"");
                return null;
            }
            IncidentLog.AddVerbose(typeof(SystemInfoWMI).FullName, "GetManagementClassInstances: retrieving instances for ManagementClass \"{0}\"", managementClass);

            // No scope is given, so the class name is looked up in the default WMI namespace.
            ManagementClass mgmtClass = new ManagementClass(managementClass);
            ManagementObjectCollection retVal = mgmtClass.GetInstances();

            IncidentLog.AddVerbose(typeof(SystemInfoWMI).FullName, "GetManagementClassInstances: returning {0} instances for ManagementClass \"{1}\"", retVal.Count, managementClass);

            return retVal;
        }
        catch (Exception ex)
        {
            IncidentLog.AddError(typeof(SystemInfoWMI).FullName, "GetManagementClassInstances: exception while retrieving instances for ManagementClass \"{0}\" : \"{1}\"", managementClass, ex.Message);
            IncidentLog.AddException($"{typeof(SystemInfoWMI).FullName}.{nameof(GetManagementClassInstances)}", ex);
        }
        return null;
    }//GetManagementClassInstances


    /// <summary>
    /// Get object value from ManagementBaseObject
    /// </summary>
    /// <param name="mgmtObject">ManagementBaseObject containing info</param>
    /// <param name="property">Property to find</param>
    /// <returns>Object if found, otherwise null</returns>
    private static object GetPropertyValue(ManagementBaseObject mgmtObject, string property)
    {
        // Returns null for a null object, an empty name, a property the lookup fails on, or a
        // property whose value is null, and the typed helpers cannot tell these cases apart.
        try
        {
            if(mgmtObject == null)
            {
                IncidentLog.AddError(typeof(SystemInfoWMI).FullName, "GetPropertyValue: ManagementBaseObject parameter \"mgmtObject\" is \"null\"");
                return null;
            }
            if (string.IsNullOrEmpty(property))
            {
                IncidentLog.AddError(typeof(SystemInfoWMI).FullName, "GetPropertyValue: string parameter \"property\" is \"null\" or \"empty\"");
                return null;
            }

            IncidentLog.AddVerbose(typeof(SystemInfoWMI).FullName, "GetPropertyValue: retrieving value for property \"{0}\"", property);
            
            // The indexer throws for a property name the object does not have, and the catch below
            // turns that into a null result.
            object retVal = mgmtObject.Properties[property].Value;

            IncidentLog.AddVerbose(typeof(SystemInfoWMI).FullName, "GetPropertyValue: value for property \"{0}\" is \"{1}\"", property, retVal);
            return retVal;
        }
        catch (Exception ex)
        {
            IncidentLog.AddError(typeof(SystemInfoWMI).FullName, "GetPropertyValue: exception while retrieving value for property \"{0}\": \"{1}\"", property, ex.Message);
            IncidentLog.AddException($"{typeof(SystemInfoWMI).FullName}.{nameof(GetPropertyValue)}", ex);
        }
        return null;
    }//GetPropertyValue
  
    /// <summary>
    /// Get value from ManagementBaseObject as string
    /// </summary>
    /// <param name="mgmtObject">ManagementBaseObject containing info</param>
    /// <param name="property">Property to find</param>
    /// <param name="value">Returned string containing value </param>
    /// <returns>True if found otherwise false</returns>
    private static bool GetPropertyAsString(ManagementBaseObject mgmtObject, string property, ref string value)
    {
        // value is assigned only on success, so after false the caller's previous value stays, and
        // any non-null value counts as found because ToString is used.
        object propertyValue = GetPropertyValue(mgmtObject, property);
        if (propertyValue != null)
        {
            value = propertyValue.ToString();
            return true;
        }
        
        return false;
    }//GetPropertyAsString

    /// <summary>
    /// Get value from ManagementBaseObject as bool
    /// </summary>
    /// <param name="mgmtObject">ManagementBaseObject containing info</param>
    /// <param name="property">Property to find</param>
    /// <param name="value">Returned bool containing value</param>
    /// <returns>True if found otherwise false</returns>
    private static bool GetPropertyAsBoolean(ManagementBaseObject mgmtObject, string property, ref bool value)
    {
        object propertyValue = GetPropertyValue(mgmtObject, property);
        if (propertyValue != null)
        {
            try
            {
                // A conversion failure is logged and reported as false, leaving value unchanged.
                value = Convert.ToBoolean(propertyValue);
                return true;
            }
            catch (Exception ex)
            {
                IncidentLog.AddError(typeof(SystemInfoWMI).FullName, "GetPropertyAsBoolean: exception while converting property's \"{0}\" value \"{1}\" to Boolean: \"{2}\"", property, propertyValue, ex.Message);
                IncidentLog.AddException($"{typeof(SystemInfoWMI).FullName}.{nameof(GetPropertyAsBoolean)}", ex);
            }
        }

        return false;
    }//GetPropertyAsBoolean

    /// <summary>
    /// Get value from ManagementBaseObject as int
    /// </summary>
    /// <param name="mgmtObject">ManagementBaseObject containing info</param>
    /// <param name="property">Property to find</param>
    /// <param name="value">Returned int containing value </param>
    /// <returns>True if found otherwise false</returns>
    private static bool GetPropertyAsInt32(ManagementBaseObject mgmtObject, string property, ref int value)
    {
        object propertyValue = GetPropertyValue(mgmtObject, property);
        if (propertyValue != null)
        {
            try
            {
                // Convert.ToInt32 throws OverflowException for values above Int32.MaxValue, e.g.
                // 3000000000, so such a value ends up as false and the caller's fallback applies.
                value = Convert.ToInt32(propertyValue);
                return true;
            }
            catch (Exception ex)
            {
                IncidentLog.AddError(typeof(SystemInfoWMI).FullName, "GetPropertyAsInt32: exception while converting property's \"{0}\" value \"{1}\" to Int32: \"{2}\"", property, propertyValue, ex.Message);
                IncidentLog.AddException($"{typeof(SystemInfoWMI).FullName}.{nameof(GetPropertyAsInt32)}", ex);
            }
        }

        return false;
    }//GetPropertyAsInt32

    /// <summary>
    /// Get value from ManagementBaseObject as Int64
    /// </summary>
    /// <param name="mgmtObject">ManagementBaseObject containing info</param>
    /// <param name="property">Property to find</param>
    /// <param name="value">Returned Int64 containing value </param>
    /// <returns>True if found otherwise false</returns>
    private static bool GetPropertyAsInt64(ManagementBaseObject mgmtObject, string property, ref Int64 value)
    {
        object propertyValue = GetPropertyValue(mgmtObject, property);
        if (propertyValue != null)
        {
            try
            {
                // Int64 holds values too large for Int32, such as memory in bytes, and a
                // conversion error gives false with value left unchanged.
                value = Convert.ToInt64(propertyValue);
                return true;
            }
            catch (Exception ex)
            {
                IncidentLog.AddError(typeof(SystemInfoWMI).FullName, "GetPropertyAsInt64: exception while converting property's \"{0}\" value \"{1}\" to Int64: \"{2}\"", property, propertyValue, ex.Message);
                IncidentLog.AddException($"{typeof(SystemInfoWMI).FullName}.{nameof(GetPropertyAsInt64)}", ex);
            }
        }

        return false;
    }//GetPropertyAsInt64

    /// <summary>
    /// Maps a NetConnectionStatus code to display text, where codes 0 through 12 have names and any
    /// other code, including negatives, yields an empty string.
    /// </summary>
    private static string ConnectionStatus(int status)
    {
        switch (status)
        {
            case 0:
                return "Disconnected";
            case 1:
                return "Connecting";
            case 2:
                return "Connected";
            case 3:
                return "Disconnecting";
            case 4:
                return "Hardware not present";
            case 5:
                return "Hardware disabled";
            case 6:
                return "Hardware malfunction";
            case 7:
                return "Media disconnected";
            case 8:
                return "Authenticating";
            case 9:
                return "Authentication succeeded";
            case 10:
                return "Authentication failed";
            case 11:
                return "Invalid address";
            case 12:
                return "Credentials required";
            default:
                return "";
        }
    }//ConnectionStatus

    #endregion
}//SystemInfoWMI
