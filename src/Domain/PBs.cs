/*
 * Entity classes for operators, staff, posts, companies and OA ticket links. Navigation runs from
 * PB_OPERATOR.PB_STAFF to PB_STAFF.SYS_BASE to SYS_BASE.PB_COMPANY, and the rows are matched by
 * ISTID and IGWID. PB_WEBLOGINCHECK has no properties.
 */
using CN.URS.Domain.SYSs;

namespace CN.URS.Domain.PBs
{
    public class PB_OPERATOR
    {
        public int IOPERID { get; set; }
        public string COPERCODE { get; set; }
        public string COPERNAME { get; set; }
        public string CPASS { get; set; }
        public int ISTID { get; set; }
        public int IOPERTYPE { get; set; }
        public int IGWID { get; set; }
        public string BDELETE { get; set; }
        public PB_STAFF PB_STAFF { get; set; }
    }

    public class PB_STAFF
    {
        public int ISTID { get; set; }
        public int ISTEACHER { get; set; }
        public int IGWID { get; set; }
        public SYS_BASE SYS_BASE { get; set; }
    }

    public class PB_GW
    {
        public int IGWID { get; set; }
        public string CGWCODE { get; set; }
        public string CGWNAME { get; set; }
    }

    public class PB_COMPANY
    {
        public int IACCID { get; set; }
        public string CCPNAME { get; set; }
    }

    /// <summary>
    /// Maps an OA ticket to an operator through IOPERID.
    /// </summary>
    public class PB_OALogin
    {
        public string ticket { get; set; }
        public int IOPERID { get; set; }
    }

    public class PB_WEBLOGINCHECK
    {
    }
}
