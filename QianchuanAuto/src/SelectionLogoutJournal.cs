/*
 * Persists a logout intent as a four-line UTF-8 file, so an interrupted logout can be resumed with
 * a bounded number of automatic attempts. Begin creates a pending record, StartAttempt counts and
 * saves each try, and Complete marks the record logged out. Read rebuilds a record and rejects any
 * file that doesn't match the exact format.
 */
using System;
using System.IO;
using System.Text;

namespace QianchuanAuto {
    // One durable intent per logout epoch.
    internal sealed class SelectionLogoutJournal {
        internal const int MaximumAutomaticAttempts = 2;
        internal string OperationId, State;
        internal int Attempts;
        internal bool Pending { get { return State == "logout-pending"; } }
        internal bool CanResume { get { return Pending && Attempts < MaximumAutomaticAttempts; } }
        internal static SelectionLogoutJournal Read(string path) {
            if (!File.Exists(path) || new FileInfo(path).Length > 2048) return null;
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            // Expected layout: state=32-hex GUID, reason=user-button, attempts=0..2, updated=UTC
            // timestamp. A file over 2048 bytes or of any other shape reads as null.
            if (lines.Length != 4 || lines[1] != "reason=user-button") return null;
            string[] identity = lines[0].Split('=');
            Guid id; int attempts;
            if (identity.Length != 2 || ((identity[0] != "logout-pending" && identity[0] != "logged-out")
                || !Guid.TryParseExact(identity[1], "N", out id) || !lines[2].StartsWith("attempts=") || !int.TryParse(lines[2].Substring(9), out attempts)
                || attempts < 0 || attempts > MaximumAutomaticAttempts || !lines[3].StartsWith("updated="))) return null;
            return new SelectionLogoutJournal { State = identity[0], OperationId = identity[1], Attempts = attempts };
        }
        internal static SelectionLogoutJournal Begin(string path) {
            SelectionLogoutJournal journal = new SelectionLogoutJournal { State = "logout-pending", OperationId = Guid.NewGuid().ToString("N") };
            journal.Write(path);
            return journal;
        }
        internal void StartAttempt(string path) {
            if (!CanResume) throw new InvalidOperationException("LOGOUT_ATTEMPTS_EXHAUSTED");
            // The new count is saved as the attempt starts, so an attempt cut short by a crash
            // still counts. With a limit of 2, a third call throws.
            Attempts++; Write(path);
        }
        internal void Complete(string path) { State = "logged-out"; Write(path); }
        private void Write(string path) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            SelectionSessionStore.AtomicWrite(path, Encoding.UTF8.GetBytes(State + "=" + OperationId + "\nreason=user-button\nattempts=" + Attempts + "\nupdated=" + DateTime.UtcNow.ToString("O")));
        }
    }
}
