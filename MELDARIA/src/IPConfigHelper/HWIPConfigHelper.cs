/*
 * Codes for a hardware IP-configuration exchange: DHCP mode, control status and commands, and
 * write results.
 */
using System.Linq.Expressions;

namespace MELDARIA.IPConfigHelper
{
    public enum DHCPMODE
    {
        DHCP_UNSUP = 0,
        DHCP_OFF = 1,
        DHCP_ON_1 = 2,
        DHCP_ON_2 = 3,
    }

    public enum CTRLSTATUS
    {
        CSOK = 0,
        CSFORBIDDEN = 1,
    }

    public enum CTRLCMD
    {
        CC_RESET = 0,
        CC_TEST_START = 1,
        CC_TEST_STOP = 2,
    }

    public enum WRITESTATUS
    {
        WSOK = 0,
        WSDISABLED = 1,
        /// <summary>
        /// WSNG is 11 rather than 2, so the values are not contiguous.
        /// </summary>
        WSNG = 11,
    }
}
