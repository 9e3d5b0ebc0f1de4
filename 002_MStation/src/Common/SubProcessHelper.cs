using System.Diagnostics;
using MShared.Common;

namespace MStation.Common
{
    /// <summary>
    /// Starts programs found on PATH and keeps each by its process id until it is stopped or exits;
    /// their input is a pipe, so ffmpeg never takes over the service's terminal.
    /// </summary>
    public class SubProcessHelper
    {
        private readonly Dictionary<int, Process> processes = new();
        private readonly object locker = new();

        /// <summary>
        /// Returns the new process id, or -1 when the program cannot start.
        /// </summary>
        public int Start(string name, string args)
        {
            try
            {
                var p = Process.Start(new ProcessStartInfo(name, args) { UseShellExecute = false, RedirectStandardInput = true });
                if (p == null) return -1;
                lock (locker) { processes[p.Id] = p; }
                return p.Id;
            }
            catch (Exception ex)
            {
                Logger.Error(this, $"Start({name}): {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Kills the process if it still runs; an exited or unknown pid is no error.
        /// </summary>
        public void Stop(int pid)
        {
            Process? p;
            lock (locker) { processes.Remove(pid, out p); }
            try
            {
                if (p != null && !p.HasExited) p.Kill();
            }
            catch (Exception ex)
            {
                Logger.Error(this, ex);
            }
            p?.Dispose();
        }

        public void RemoveDeaths()
        {
            lock (locker)
            {
                foreach (var pid in processes.Where(kv => kv.Value.HasExited).Select(kv => kv.Key).ToList())
                {
                    processes[pid].Dispose();
                    processes.Remove(pid);
                }
            }
        }
    }
}
