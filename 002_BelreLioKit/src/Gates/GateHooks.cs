/*
 * Prepare closes the kit's connect dialog if it is open, then calls GateStart on each scene
 * MonoBehaviour that implements IGateDriver.
 */
using UnityEngine;

namespace BelreLio.Kit.Gates
{
    // A bridge that owns runtime-only resources exposes this once; the proof driver then runs
    // the bridge's own runtime start path instead of duplicating it.
    public interface IGateDriver
    {
        void GateStart();
    }

    public static class GateHooks
    {
        public static void Prepare()
        {
            // Close the connect dialog, then let every driver in the scene start its runtime.
            if (KitUi.I != null && KitUi.I.Connect.IsOpen) KitUi.I.Connect.Close();
            // The sort mode None leaves driver start order unspecified.
            foreach (var mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (mb is not IGateDriver drv) continue;
                // Each exception is logged, so one failing driver does not stop the others.
                try { drv.GateStart(); } catch (System.Exception e) { Debug.LogException(e); }
            }
        }
    }
}
