/*
 * Holds one job's cron schedule and on/off flag, as stored in the settings' Jobs section.
 */
using System.Runtime.CompilerServices;

namespace RestoreMD;

public class HFJob
{
    public string CronSchedule { get; set; } = string.Empty;
    public HFJob() { }
    public HFJob(string cronSchedule, bool activate)
    {
        CronSchedule = cronSchedule;
        Activate = activate;
    }
    public bool Activate { get; set; }
}
