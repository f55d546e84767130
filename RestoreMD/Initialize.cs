/*
 * Reads per-job cron schedules from the "Jobs" section of appsettings.json and turns them into
 * Hangfire recurring jobs. MasterSchedule registers ResetSchedule to run every 20 minutes and also
 * triggers it at once, so edits to the Jobs section take effect within 20 minutes without a
 * restart. ResetSchedule applies one rule to each of its seven named jobs: a non-blank cron with
 * Activate true adds or updates the job, and anything else removes it. A job with no entry in the
 * file gets a default entry instead, and all new defaults are written back in one update at the
 * end.
 */
using Hangfire;
using Hangfire.Storage;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using TelteFen.RabbitMQ.Utilities.Wolverine;
using TelteFen.RabbitMQ.RestoreMD.Contracts;
using System.Collections.Concurrent;

namespace RestoreMD;

public static class Initialize
{
    /// <summary>
    /// Reads the "Jobs" section from appsettings.json, creating it empty when it is
    /// missing.
    /// </summary>
    public static Dictionary<string, HFJob> LoadSchedule()
    {
        var result = new Dictionary<string, HFJob>();

        // The Jobs object is read inside the AppSettingsFile.Update callback, which is also where
        // a missing Jobs object gets added; result is captured from the lambda.
        AppSettingsFile.Update(root =>
        {
            var jobs = AppSettingsFile.GetOrCreateSection(root);
            // The `as JObject` cast yields null both when Jobs is absent and when it holds a
            // non-object value, so both cases are replaced with an empty object.
            var loaded = jobs["Jobs"] as JObject;
            if (loaded is null)
            {
                loaded = new JObject();
                jobs["Jobs"] = loaded;
            }
            // Each property name becomes a job key, and an empty dictionary makes ResetSchedule
            // treat every job as missing.
            result = loaded.ToObject<Dictionary<string, HFJob>>() ?? [];
        });

        return result;
    }
    public static void MasterSchedule()
    {
        RecurringJob.AddOrUpdate("Internal_ResetSchedule", () => ResetSchedule(), "*/20 * * * *", new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
        Console.WriteLine($"Added/Updated Internal_ResetSchedule");

        // Runs the first reset now instead of waiting up to 20 minutes for the first cron tick.
        RecurringJob.TriggerJob("Internal_ResetSchedule");
    }

    /// <summary>
    /// A second ResetSchedule, such as a triggered run overlapping a cron run, waits up to 60
    /// seconds for the running one.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 60)]
    public static Task ResetSchedule()
    {
        Dictionary<string, HFJob> dicSchedule = LoadSchedule();

        // The initial value is overwritten by each TryGetValue, and oJob is read only when that
        // call returns true.
        HFJob oJob = new HFJob();
        bool addedDefaults = false;
        string strJobName = string.Empty;

        // Every block below follows the same pattern, so a new job needs its own id, tracked
        // wrapper and default cron.
        strJobName = "ReadConfigFile";
        if (dicSchedule.TryGetValue(strJobName, out oJob!))
        {
            if (!string.IsNullOrWhiteSpace(oJob.CronSchedule) && oJob.Activate)
            {
                RecurringJob.AddOrUpdate(strJobName, () => Helpers.ReadConfigFile_Tracked(), oJob.CronSchedule, new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
            }
            else
            {
                RecurringJob.RemoveIfExists(strJobName);
            }
        }
        else
        {
            // The default is only added to dicSchedule and is not registered here, so a fresh
            // install first schedules this job on the next reset, up to 20 minutes later.
            dicSchedule.Add(strJobName, new HFJob("*/5 * * * *", true));
            addedDefaults = true;
        }

        strJobName = "SendHeartbeat";
        if (dicSchedule.TryGetValue(strJobName, out oJob!))
        {
            if (!string.IsNullOrWhiteSpace(oJob.CronSchedule) && oJob.Activate)
            {
                RecurringJob.AddOrUpdate(strJobName, () => Helpers.SendHeartbeat_Tracked(), oJob.CronSchedule, new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
            }
            else
            {
                RecurringJob.RemoveIfExists(strJobName);
            }
        }
        else
        {
            dicSchedule.Add(strJobName, new HFJob("*/2 * * * *", true));
            addedDefaults = true;
        }

        strJobName = "ProcessLogFilesForRestore";
        if (dicSchedule.TryGetValue(strJobName, out oJob!))
        {
            if (!string.IsNullOrWhiteSpace(oJob.CronSchedule) && oJob.Activate)
            {
                RecurringJob.AddOrUpdate(strJobName, () => Helpers.ProcessLogFilesForRestore_Tracked(), oJob.CronSchedule, new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
            }
            else
            {
                RecurringJob.RemoveIfExists(strJobName);
            }
        }
        else
        {
            dicSchedule.Add(strJobName, new HFJob("*/30 * * * *", true));
            addedDefaults = true;
        }

        strJobName = "DownloadZipFiles";
        if (dicSchedule.TryGetValue(strJobName, out oJob!))
        {
            if (!string.IsNullOrWhiteSpace(oJob.CronSchedule) && oJob.Activate)
            {
                RecurringJob.AddOrUpdate(strJobName, () => Helpers.DownloadZipFiles_Tracked(), oJob.CronSchedule, new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
            }
            else
            {
                RecurringJob.RemoveIfExists(strJobName);
            }
        }
        else
        {
            // Fires every 15 minutes in hours 23 and 0 to 5 local time, which gives 7 hours × 4 =
            // 28 runs a night.
            dicSchedule.Add(strJobName, new HFJob("*/15 0-5,23 * * *", true));
            addedDefaults = true;
        }

        strJobName = "PruneZipDownloads";
        if (dicSchedule.TryGetValue(strJobName, out oJob!))
        {
            if (!string.IsNullOrWhiteSpace(oJob.CronSchedule) && oJob.Activate)
            {
                RecurringJob.AddOrUpdate(strJobName, () => Helpers.PruneZipDownloads_Tracked(), oJob.CronSchedule, new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
            }
            else
            {
                RecurringJob.RemoveIfExists(strJobName);
            }
        }
        else
        {
            // Fires at 05:30, 06:30 and 07:30.
            dicSchedule.Add(strJobName, new HFJob("30 5-7 * * *", true));
            addedDefaults = true;
        }


        strJobName = "SendStatusEmail";
        if (dicSchedule.TryGetValue(strJobName, out oJob!))
        {
            if (!string.IsNullOrWhiteSpace(oJob.CronSchedule) && oJob.Activate)
            {
                RecurringJob.AddOrUpdate(strJobName, () => Helpers.SendStatusEmail_Tracked(), oJob.CronSchedule, new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
            }
            else
            {
                RecurringJob.RemoveIfExists(strJobName);
            }
        }
        else
        {
            dicSchedule.Add(strJobName, new HFJob("0 8 * * *", true));
            addedDefaults = true;
        }

        strJobName = "PostStatusToSlack";
        if (dicSchedule.TryGetValue(strJobName, out oJob!))
        {
            if (!string.IsNullOrWhiteSpace(oJob.CronSchedule) && oJob.Activate)
            {
                // This job is scheduled directly rather than through a *_Tracked wrapper, so its
                // runs publish no job result event and skip the settings check.
                RecurringJob.AddOrUpdate(strJobName, () => Processor.PostStatusToSlack(), oJob.CronSchedule, new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
            }
            else
            {
                RecurringJob.RemoveIfExists(strJobName);
            }
        }
        else
        {
            dicSchedule.Add(strJobName, new HFJob("0 8 * * *", true));
            addedDefaults = true;
        }

        if (addedDefaults)
        {
            // The whole Jobs object is rebuilt from dicSchedule, which still holds every entry
            // read from the file, including names no block here handles, so only the added
            // defaults change.
            AppSettingsFile.Update(root => AppSettingsFile.GetOrCreateSection(root)["Jobs"] = JObject.FromObject(dicSchedule));
        }

        return Task.CompletedTask;
    }
}
