/*
 * Rows keyed by staff ISTID: SYS_BASE holds the staff's codes, names and company link, and
 * SYS_INFOJB holds a job text.
 */
using CN.URS.Domain.PBs;

namespace CN.URS.Domain.SYSs
{
    public class SYS_BASE
    {
        public int ISTID { get; set; }
        public int IACCID { get; set; }
        public int? ICPID { get; set; }
        public int? IZGS { get; set; }
        public string CSTCODE { get; set; }
        public string CSTNAME { get; set; }
        public PB_COMPANY PB_COMPANY { get; set; }
    }

    public class SYS_INFOJB
    {
        public int ISTID { get; set; }
        public string CJOB { get; set; }
    }
}
