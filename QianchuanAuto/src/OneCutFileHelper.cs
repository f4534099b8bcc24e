using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    /// <summary>
    /// Read-modify-write of a JSON object file: updates of one path are taken in turn, so
    /// concurrent writers merge their keys instead of overwriting each other.
    /// </summary>
    internal static class OneCutFileHelper
    {
        private static readonly Dictionary<string, SemaphoreSlim> FileGates = new Dictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

        internal static SemaphoreSlim FileGate(string path)
        {
            string key = Path.GetFullPath(path);
            lock (FileGates)
            {
                SemaphoreSlim gate;
                if (!FileGates.TryGetValue(key, out gate)) FileGates[key] = gate = new SemaphoreSlim(1, 1);
                return gate;
            }
        }

        public static async Task ModifyJsonFile(string path, Action<Dictionary<string, object>> modify)
        {
            SemaphoreSlim gate = FileGate(path);
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                Dictionary<string, object> entries = File.Exists(path)
                    ? serializer.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>
                    : null;
                if (entries == null) entries = new Dictionary<string, object>(StringComparer.Ordinal);
                modify(entries);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                string temporary = path + ".tmp";
                File.WriteAllText(temporary, serializer.Serialize(entries), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally
            {
                gate.Release();
            }
        }
    }

    /// <summary>
    /// A task's evidence record file: acquiring it creates the record (an empty JSON object)
    /// when it does not exist yet, and leaves an existing record as it is.
    /// </summary>
    internal static class OneCutEvidenceExpectedRecord
    {
        public static async Task AcquireAsync(string path)
        {
            SemaphoreSlim gate = OneCutFileHelper.FileGate(path);
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (File.Exists(path)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllText(path, "{}", new UTF8Encoding(false));
            }
            finally
            {
                gate.Release();
            }
        }
    }
}
