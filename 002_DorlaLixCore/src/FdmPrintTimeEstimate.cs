namespace DorlaLix.Core;

public static class FdmPrintTimeEstimate
{
    public static double[] CumulativeEstimatedMotion(FdmJob job, PrinterProfile? profile) => throw new NotImplementedException();
    public static int[] CumulativeChanges(FdmJob job) => throw new NotImplementedException();
    public static double AllowancePerChange(FdmJob job, PrinterProfile profile) => throw new NotImplementedException();
    public static string ProgressCommand(double elapsed, double total, bool finished = false) => throw new NotImplementedException();
}
