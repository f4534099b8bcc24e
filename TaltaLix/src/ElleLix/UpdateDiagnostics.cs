/*
 * Records and summarizes evidence about update failures on exceptions. Attach stores one
 * UpdateFailureEvidence record in an exception's Data dictionary and leaves any record already
 * there untouched. Run and HashFile wrap an operation so that any exception escaping it gets a
 * record before it is rethrown. Describe reads the exception chain later. It merges the first
 * stored record with the native code of the innermost Windows-style exception and names the first
 * stack frame inside this assembly that lies outside this class.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;

namespace ElleLix
{
    /// <summary>
    /// Factual evidence attached to an update failure.
    /// </summary>
    [Serializable]
    internal sealed class UpdateFailureEvidence
    {
        /// <summary>
        /// Check, FilePath, Expected and Actual are set by Attach; the other fields are filled only
        /// when Describe builds a summary.
        /// </summary>
        public string Check;
        public string FilePath;
        public string Expected;
        public string Actual;
        public string ExceptionType;
        public string FailureSite;
        public int ManagedHResult;
        public int? NativeErrorCode;
        public string Occupancy;
        public string Interception;

        public UpdateFailureEvidence()
        {
        }
    }

    internal static class UpdateDiagnostics
    {
        /// <summary>
        /// Attach and Describe share this Data key, so records stored under any other key stay
        /// invisible to Describe.
        /// </summary>
        private const string Key = "Dorberel.UpdateFailureEvidence.v1";

        /// <summary>
        /// Attach factual evidence exactly once.
        /// Existing first evidence wins. The call site supplies operation-owned facts,
        /// but never overwrites a lower-level first failure that was already recorded.
        /// </summary>
        internal static T Attach<T>(T error, string check, string path,
                                    string expected, string actual) where T : Exception
        {
            if (ReferenceEquals(error, null))
            {
                return error;
            }

            // Any failure while writing to Data is swallowed, so recording evidence never replaces
            // the exception being reported.
            try
            {
                // Only the first call stores a record. Later calls on the same exception object
                // leave it unchanged, including outer Run wrappers that the exception passes
                // through by rethrow.
                if (!error.Data.Contains(Key))
                {
                    UpdateFailureEvidence evidence = new UpdateFailureEvidence();
                    evidence.Check = check;
                    evidence.FilePath = path;
                    evidence.Expected = expected;
                    evidence.Actual = actual;
                    error.Data[Key] = evidence;
                }
            }
            catch (Exception)
            {
            }

            return error;
        }

        /// <summary>
        /// Operation-level evidence wrapper.
        /// The innermost wrapper wins: a deep operation failure is never replaced by an
        /// outer page, graph or gate summary when it crosses those boundaries.
        /// </summary>
        internal static T Run<T>(string check, string path, string expected, Func<T> action)
        {
            try
            {
                return action();
            }
            catch (Exception error)
            {
                // Actual is fixed to not-established because the wrapper knows only that the
                // operation failed. The bare throw rethrows the same object with its stack intact,
                // so the record travels with it.
                Attach(error, check, path, expected, "not-established");
                throw;
            }
        }

        internal static void Run(string check, string path, string expected, Action action)
        {
            // Adapts the void overload by returning null, so both overloads share one
            // attach-and-rethrow path.
            Run<object>(check, path, expected, delegate()
            {
                action();
                return null;
            });
        }

        /// <summary>
        /// Channel helper for byte-hash APIs.
        /// It classifies failure to open or read the bytes; it never declares that those bytes
        /// do or do not match a certificate expectation.
        /// </summary>
        internal static string HashFile(string check, string path,
                                        string expected, Func<string> hash)
        {
            // Only the hashing delegate is wrapped; the returned hash passes through untouched,
            // and comparing it is left to the caller.
            return Run(check, path, expected, hash);
        }

        internal static UpdateFailureEvidence Describe(Exception error)
        {
            UpdateFailureEvidence evidence = null;
            Exception winOperation = null;

            // Walks from the outer exception inward. The evidence keeps the first record found,
            // while winOperation is overwritten on each match and so ends at the innermost
            // qualifying exception.
            for (Exception current = error; !ReferenceEquals(current, null);
                 current = current.InnerException)
            {
                if (ReferenceEquals(evidence, null))
                {
                    evidence = current.Data[Key] as UpdateFailureEvidence;
                }

                // Qualifies any Win32Exception, or an IO, access or security exception whose
                // HResult has 0x8007 in its upper 16 bits. For example, HResult 0x80070020
                // qualifies and later yields native code 32.
                if (current is Win32Exception ||
                    ((current is IOException || current is UnauthorizedAccessException
                      || current is SecurityException) &&
                     (current.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)))
                {
                    winOperation = current;
                }
            }

            UpdateFailureEvidence result = new UpdateFailureEvidence();
            // These defaults mark the values as unknown when no record exists. ExceptionType and
            // ManagedHResult always describe the outer exception, which may not be the one the
            // native code came from.
            result.Check = ReferenceEquals(evidence, null) ? "unclassified-operation" : evidence.Check;
            result.FilePath = ReferenceEquals(evidence, null) ? null : evidence.FilePath;
            result.Expected = ReferenceEquals(evidence, null) ? "not-recorded" : evidence.Expected;
            result.Actual = ReferenceEquals(evidence, null) ? "not-established" : evidence.Actual;
            result.ExceptionType = ReferenceEquals(error, null) ? null : error.GetType().FullName;
            result.ManagedHResult = ReferenceEquals(error, null) ? 0 : error.HResult;
            result.Occupancy = "unknown";
            result.Interception = "unknown";

            if (!ReferenceEquals(winOperation, null))
            {
                Win32Exception win = winOperation as Win32Exception;
                // A Win32Exception supplies its own NativeErrorCode; other qualifying exceptions
                // use the low 16 bits of their HResult.
                int native = ReferenceEquals(win, null)
                    ? winOperation.HResult & 0xFFFF : win.NativeErrorCode;
                result.NativeErrorCode = native;
                if (native == 32 || native == 33)
                {
                    result.Occupancy = "reported-sharing-or-lock-violation";
                }

                if (native == 225 || native == 226)
                {
                    result.Interception = "windows-reported-security-block";
                }
                else if (native == 5)
                {
                    result.Interception = "access-denied-cause-unconfirmed";
                }

                if (native == 2 || native == 3)
                {
                    result.Actual = "missing";
                }
            }

            if (!ReferenceEquals(error, null))
            {
                // Scans only the outer exception's own stack trace. The first frame whose method
                // is declared in this assembly, but not in UpdateDiagnostics itself, becomes
                // FailureSite, which skips Run's own frames.
                StackFrame[] frames = new StackTrace(error, false).GetFrames();
                if (!ReferenceEquals(frames, null))
                {
                    foreach (StackFrame frame in frames)
                    {
                        MethodBase method = frame.GetMethod();
                        Type owner = ReferenceEquals(method, null) ? null : method.DeclaringType;
                        if (!ReferenceEquals(owner, null)
                            && owner.Assembly == typeof(UpdateDiagnostics).Assembly
                            && owner != typeof(UpdateDiagnostics))
                        {
                            result.FailureSite = owner.FullName + "." + method.Name;
                            break;
                        }
                    }
                }
            }

            return result;
        }
    }
}
