/*
 * Builds a machine identifier from WMI. It takes the first processor's ProcessorId, joins it with
 * a dash to the baseboard SerialNumber, and uses the machine name when both come back empty.
 * GetDeviceID1 and GetDeviceID compute the same value.
 */
using System;
using System.Management;

namespace Jaltatec.Helpers
{
    public static class DeviceInfo
    {
        public static string GetDeviceID1()
        {
            // 1. جرب بصمة المعالج
            string processorId = GetIdentifier("Win32_Processor", "ProcessorId");

            // 2. جرب بصمة البورد الأم
            string boardSerial = GetIdentifier("Win32_BaseBoard", "SerialNumber");

            // 3. لو فشل الاثنان، استعمل اسم الجهاز (MachineName) كبصمة احتياطية
            if (string.IsNullOrEmpty(processorId) && string.IsNullOrEmpty(boardSerial))
            {
                return Environment.MachineName;
            }

            // At most one side is empty here, giving results such as "ABC-" or "-XYZ". Trim strips
            // whitespace, not the dash.
            return (processorId + "-" + boardSerial).Trim();
        }
        public static string GetDeviceID()
        {
            string processorId = GetIdentifier("Win32_Processor", "ProcessorId");
            string boardSerial = GetIdentifier("Win32_BaseBoard", "SerialNumber");
            string finalID = ""; // المتغير الراجع

            if (string.IsNullOrEmpty(processorId) && string.IsNullOrEmpty(boardSerial))
            {
                finalID = Environment.MachineName;
            }
            else
            {
                finalID = (processorId + "-" + boardSerial).Trim();
            }

            return finalID;
        }

        /// <summary>
        /// Returns the property from the first WMI instance where it reads as non-null. It returns
        /// "" when the query fails or no instance has the property, because every exception is
        /// swallowed.
        /// </summary>
        private static string GetIdentifier(string wmiClass, string wmiProperty)
        {
            string result = "";
            try
            {
                // استخدام ManagementClass لقراءة البيانات
                var mc = new ManagementClass(wmiClass);
                var moc = mc.GetInstances();
                foreach (var mo in moc)
                {
                    if (result == "")
                    {
                        try
                        {
                            // A null property makes ToString throw, and the inner catch moves on
                            // to the next instance.
                            result = mo[wmiProperty].ToString();
                            break; // نأخذ أول قيمة ونكتفي
                        }
                        catch { }
                    }
                }
            }
            catch
            {
                // في حالة فشل WMI لأي سبب (مثلاً صلاحيات)
            }
            return result;
        }
    }
}
