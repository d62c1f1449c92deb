using System.Security.Principal;

namespace cytaRia
{
    public static class NgenRunner
    {
        /// <summary>
        /// True when the process runs with administrator rights.
        /// </summary>
        public static bool IsAdmin {
            get
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }
    }
}
