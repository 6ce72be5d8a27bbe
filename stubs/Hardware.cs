// Plain stand-in for CN.AspNetCore.Utility.Hardware of the maker's utility library, which reads the machine's
// hardware code; this one gives the machine's name.
using System;

namespace CN.AspNetCore.Utility.Hardware
{
    public class LK
    {
        public string GetBS()
        {
            return Environment.MachineName;
        }
    }
}
