/*
 * Holds a working-time report reply: an array of strings and the server's date and time.
 */
using TimeTracking.Model;

namespace TimeTracking.Services;

public class WorkTimeReportRouteRootDTO
{
    public string[] workingTimeArray { get; set; }

    public ServerDateTime ServerDateTime { get; set; }

    public WorkTimeReportRouteRootDTO() { }
}
