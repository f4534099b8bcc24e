/*
 * Decides whether the process runs in a read-only inspection mode in which tasks must not start.
 * InspectionOnly is true when EmailDevelopmentRuntime.Enabled is set or the command line carries
 * the inspection argument. RequireExecution turns that state into a non-retryable
 * ONECUT_INSPECTION_ONLY exception, so calling it ahead of task work stops that work.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QianchuanAuto
{
    internal static class OneCutStartupSafety
    {
        internal const string InspectionArgument = "--onecut-tasks-readonly";
        internal const string InspectionMessage = "一刀不剪验收模式：本次通过仅查看参数启动，任务未启动；这不代表官方授权权限不足。正常退出后，不带验收参数启动即可恢复正常任务模式。";
        internal static bool InspectionOnly
        {
            get
            {
                // Skip(1) drops the executable path that GetCommandLineArgs returns first, so only
                // user arguments are matched.
                return EmailDevelopmentRuntime.Enabled || IsInspectionRequested(Environment.GetCommandLineArgs().Skip(1));
            }
        }
        internal static bool IsInspectionRequested(IEnumerable<string> arguments)
        {
            // The match is ordinal and case-sensitive, and a null argument list counts as not
            // requested.
            return arguments != null && arguments.Any(value => string.Equals(value, InspectionArgument, StringComparison.Ordinal));
        }
        internal static void RequireExecution()
        {
            if (InspectionOnly)
            {
                throw new OneCutPlatformNonRetryableException("ONECUT_INSPECTION_ONLY", InspectionMessage);
            }
        }
    }
}
