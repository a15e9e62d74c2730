/*
 * Declares the dual COM interface through which clients start and stop watching processes, query
 * allocation impact and foreign thread counts, and cancel queries.
 */
using System;
using System.Runtime.InteropServices;

namespace GarvoTo
{
    [Guid("617C1826-BBC8-4210-A508-F675F5CAD67D")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IExternalAllocationTracker
    {
        bool Start(int pid);
        long GetEstimatedImpact(int pid);
        int GetExternalThreadCount(int pid, double proportion);
        void CancelQueries();
        bool Stop(int pid);
    }
}
