// Stand-in for the WixToolset.Dtf.WindowsInstaller library, which no registry here serves, with
// only the members the custom actions call. The Windows installer that hands a custom action its
// session is not rebuilt: here a session is made directly and its log goes to standard output.
using System;

namespace WixToolset.Dtf.WindowsInstaller
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public enum ActionResult
    {
        Success,
    }

    public class Session
    {
        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }
    }
}
