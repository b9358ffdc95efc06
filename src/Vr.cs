/*
 * Finds RepoXR's VRSession type by reflection once and reads its static InVR flag on each call.
 */
using System;
using System.Linq;
using System.Reflection;

namespace CysaVel
{
    internal static class Vr
    {
        const string Guid = "io.daxcess.repoxr";
        static bool resolved;
        static PropertyInfo inVr;

        // whether RepoXR is loaded and reports a VR session; looked up once by reflection, false on any failure
        internal static bool InVR
        {
            get
            {
                if (!resolved)
                {
                    // The flag is set before the lookup, so an absent plugin or a failed lookup is
                    // never retried.
                    resolved = true;
                    if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid))
                        inVr = AppDomain.CurrentDomain.GetAssemblies()
                            .Select(a => a.GetType("RepoXR.Managers.VRSession", false)).FirstOrDefault(t => t != null)
                            ?.GetProperty("InVR", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                }
                // The property is read on every call, and any exception from it or from the cast
                // gives false.
                try { return inVr != null && (bool)inVr.GetValue(null); } catch (Exception) { return false; }
            }
        }
    }
}
