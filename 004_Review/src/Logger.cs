/*
 * Writes trace lines to the debug output, naming the method that called in through a stack frame
 * looked up at run time. The start and finish calls log entry and exit for that method, and the
 * finish call also returns the time the shared stopwatch has been running as "Nms". That stopwatch
 * is restarted only by MethodStartPerformance.
 */
using System.Diagnostics;
using System.Reflection;

namespace Review
{
    public class Logger
    {
        static readonly Stopwatch Stopwatch;
        static Logger()
        {
            Stopwatch = new Stopwatch();
            Append("Construct Log");
        }
        static public void MethodStart(int pIndex = 0)
        {
            MethodAppend(pIndex + 1);
        }
        static public void MethodAppend(int pIndex = 0)
        {
            // Frame 0 is this method and frame 1 is its caller, and each wrapper adds one to skip
            // itself. For example, X calling MethodStart() leads to MethodAppend(1), which reads
            // frame 2, and frame 2 is X.
            MethodBase method = new StackTrace().GetFrame(pIndex + 1).GetMethod();
            Append(method.DeclaringType + "." + method.Name + " start");
        }
        static public void MethodStartPerformance(int pIndex = 0)
        {
            Stopwatch.Restart();
            MethodStart(pIndex + 1);
        }
        static public string MethodFinish(int pIndex = 0)
        {
            MethodBase method = new StackTrace().GetFrame(pIndex + 1).GetMethod();
            Append(method.DeclaringType + "." + method.Name + " finish");
            return string.Format("{0}ms", Stopwatch.ElapsedMilliseconds);
        }
        static public void Append(string pText)
        {
            Debug.WriteLine(pText);
        }
    }
}
