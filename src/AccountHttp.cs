/*
 * Sends JSON requests to the account service and defines the serializable shapes that JsonUtility
 * maps to and from. Send runs each request on the thread pool and returns a task; AccountClient
 * polls that task from coroutines, while Call blocks on it and parses the result. Non-success
 * replies become an AccountRequestException carrying the status and body. The file also holds a
 * retry queue for lease releases, an acceptance probe that dumps client state and takes a
 * screenshot, and a Linux-only recorder of per-frame CPU and interval statistics.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace LabScavs
{
    public static class AccountHttp
    {
        /// <summary>
        /// One shared client for every request. A stalled request fails after about 3 seconds,
        /// which bounds how long each blocking Call holds its thread.
        /// </summary>
        private static readonly HttpClient client =
            new HttpClient { Timeout = TimeSpan.FromSeconds(3) };

        /// <summary>
        /// Accepts only absolute URLs with no user info, query or fragment. Plain http is allowed
        /// only when the host is a literal loopback IP; any host name must use https. The trailing
        /// slash is trimmed so endpoint plus a route that starts with a slash gives exactly one
        /// slash.
        /// </summary>
        public static string Endpoint(string text)
        {
            if (!Uri.TryCreate(text, UriKind.Absolute, out Uri uri) ||
                uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "")
                throw new IOException("账号地址无效。");
            if (uri.Scheme != "https" &&
                !(uri.Scheme == "http" && IPAddress.TryParse(uri.Host, out IPAddress address) &&
                  IPAddress.IsLoopback(address)))
                throw new IOException("互联网账号服务必须使用HTTPS。");
            return text.TrimEnd('/');
        }

        public static Task<string> Send(string endpoint, string route,
            string token, string body = null)
        {
            // Running on the thread pool means Call can block on the result from Unity's main
            // thread without the continuation needing that thread. HttpClient ends a timeout as a
            // canceled task; rethrown from a continuation, its exception faults the task instead.
            return Task.Run(() => SendCore(endpoint, route, token, body))
                .ContinueWith(task => task.GetAwaiter().GetResult(), TaskScheduler.Default);
        }

        /// <summary>
        /// Uses GET when there is no body and POST with a UTF-8 JSON body otherwise. An empty token
        /// sends no Authorization header, which is how anonymous login and register calls go out.
        /// </summary>
        private static async Task<string> SendCore(string endpoint,
            string route, string token, string body)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(
                body == null ? HttpMethod.Get : HttpMethod.Post, endpoint + route))
            {
                if (!string.IsNullOrEmpty(token))
                    request.Headers.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue(
                            "Bearer", token);
                if (body != null)
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
                {
                    // The body is read before the status check, so a failure still carries the
                    // server's error text for AccountClient.Error to parse.
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        throw new AccountRequestException((int)response.StatusCode, text);
                    return text;
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread until Send finishes. GetAwaiter().GetResult() rethrows the
        /// original exception rather than an AggregateException, so callers can test for
        /// AccountRequestException directly.
        /// </summary>
        public static T Call<T>(string endpoint, string route, string token,
            object body = null)
        {
            return JsonUtility.FromJson<T>(Send(endpoint, route, token,
                body == null ? null : JsonUtility.ToJson(body)).GetAwaiter().GetResult());
        }
    }

    /// <summary>
    /// An IOException subclass: Status holds the HTTP code and Response holds the raw body.
    /// </summary>
    public sealed class AccountRequestException : IOException
    {
        public readonly int Status;
        public readonly string Response;
        public AccountRequestException(int status, string response) : base("账号请求未完成。")
        {
            Status = status;
            Response = response;
        }
    }

    /// <summary>
    /// JsonUtility only maps public fields of [Serializable] classes, so these shapes keep public
    /// fields whose names match the JSON keys. AccountFailure also serves as the empty body for
    /// logout.
    /// </summary>
    [Serializable]
    public sealed class AccountFailure { public string message, error; }
    [Serializable]
    public sealed class AccountSnapshot
    {
        public string id, username;
        public bool provisioned, locked;
        /// <summary>
        /// Save echoes this back in AccountEdit.revision.
        /// </summary>
        public int revision;
        public CharacterProfile character;
    }
    [Serializable]
    public sealed class AccountResponse
    {
        public AccountSnapshot account;
        public string sessionToken, syncFile;
        public bool tampered;
        public long expiresAt;
    }
    [Serializable]
    public sealed class AccountSyncRequest { public string syncFile; }
    [Serializable]
    public sealed class AccountCredentials { public string username, password; }
    [Serializable]
    public sealed class AccountEdit
    {
        public int revision;
        public string name, weaponInstance, armorInstance, accessoryInstance;
        public BaseAttributes attributes;
        public CharacterAppearance appearance;
    }
    [Serializable]
    public sealed class AccountTicketRequest { public string compatibility; }
    [Serializable]
    public sealed class AccountTicket { public string ticket; public long expiresAt; }
    [Serializable]
    public sealed class AccountSettings { public bool enabled; public string apiUrl, battleUrl; }

    /// <summary>
    /// Holds leases still to be released and retries them in FIFO batches. Each lease in the set is
    /// either waiting in order or in a batch being released, and Add ignores duplicates, so a lease
    /// is never queued twice.
    /// </summary>
    internal sealed class AccountLeaseReleases
    {
        private readonly System.Collections.Generic.HashSet<string> leases =
            new System.Collections.Generic.HashSet<string>();
        private readonly System.Collections.Generic.Queue<string> order =
            new System.Collections.Generic.Queue<string>();
        private readonly object gate = new object();
        /// <summary>
        /// Set to 1 while a Retry pass runs. It is swapped atomically, so overlapping calls return
        /// at once instead of starting a second pass.
        /// </summary>
        private int running;

        public void Add(string lease)
        {
            lock (gate) if (leases.Add(lease)) order.Enqueue(lease);
        }
        public string[] Snapshot()
        {
            // Returns a copy that also includes leases currently being released.
            lock (gate) return leases.ToArray();
        }
        /// <summary>
        /// Takes up to budget entries from the front, and leases found in connected go back to the
        /// end. Example: budget 8 with queue A, B, C where B is connected gives count 3, returns A
        /// and C, and leaves B queued.
        /// </summary>
        private string[] Batch(System.Collections.Generic.ISet<string> connected, int budget)
        {
            lock (gate)
            {
                System.Collections.Generic.List<string> batch =
                    new System.Collections.Generic.List<string>();
                int count = Math.Min(budget, order.Count);
                for (int index = 0; index < count; index++)
                {
                    string lease = order.Dequeue();
                    if (connected.Contains(lease)) order.Enqueue(lease);
                    else batch.Add(lease);
                }
                return batch.ToArray();
            }
        }
        public async System.Threading.Tasks.Task Retry(
            Func<string, System.Threading.Tasks.Task> release,
            System.Collections.Generic.ISet<string> connected, int budget = 8)
        {
            if (budget <= 0) throw new ArgumentOutOfRangeException(nameof(budget));
            if (System.Threading.Interlocked.Exchange(ref running, 1) != 0) return;
            try
            {
                foreach (string lease in Batch(connected, budget))
                {
                    // A failed release is queued again for a later pass. Only a success removes
                    // the lease from the set.
                    try { await release(lease).ConfigureAwait(false); }
                    catch (Exception) { lock (gate) order.Enqueue(lease); continue; }
                    lock (gate) leases.Remove(lease);
                }
            }
            finally { System.Threading.Volatile.Write(ref running, 0); }
        }
    }

    /// <summary>
    /// Every half second of unscaled time, writes account and network state as JSON to the output
    /// folder, and takes one screenshot per run.
    /// </summary>
    public sealed class AccountProbe : MonoBehaviour
    {
        [Serializable]
        private sealed class State
        {
            public bool online, busy, loggedIn, listening, connected, syncTampered;
            public string notice, status;
            public int gold, items;
        }
        private string output;
        private bool capture;
        private float next;

        /// <summary>
        /// Requires both the environment variable set to 1 and a check-output argument.
        /// </summary>
        public static bool AcceptanceEnabled =>
            System.Environment.GetEnvironmentVariable("LABSCAVS_ACCOUNT_ACCEPTANCE") == "1" &&
            !string.IsNullOrEmpty(TrainingSession.Argument("-labscavs-account-check"));

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            string output = TrainingSession.Argument("-labscavs-account-check");
            // Release builds create the probe only when acceptance is enabled; debug builds need
            // only the output argument.
            if (!Debug.isDebugBuild && !AcceptanceEnabled) return;
            if (string.IsNullOrEmpty(output)) return;
            AccountProbe probe = new GameObject("Account acceptance").AddComponent<AccountProbe>();
            probe.output = output;
            Directory.CreateDirectory(output);
        }

        private void Update()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;
            AccountClient client = AccountClient.Instance;
            TrainingSession session = FindFirstObjectByType<TrainingSession>();
            Unity.Netcode.NetworkManager network = session ? session.GetComponent<Unity.Netcode.NetworkManager>() : null;
            // A missing client, session or network manager leaves its fields false, empty or 0.
            State state = new State {
                online = AccountClient.Online,
                busy = client && client.Busy,
                loggedIn = client && client.LoggedIn,
                listening = network && network.IsListening,
                connected = network && network.IsConnectedClient,
                syncTampered = client && client.SyncTampered,
                notice = client ? client.Notice : "",
                status = session ? session.Status : "",
                gold = client?.Snapshot?.character?.gold ?? 0,
                items = client?.Snapshot?.character?.instances?.Length ?? 0 };
            File.WriteAllText(Path.Combine(output, "account-state.json"),
                JsonUtility.ToJson(state, true));
            if (!capture && !Application.isBatchMode && Time.unscaledTime > 2 && !state.busy)
            {
                capture = true;
                StartCoroutine(Capture());
            }
        }

        private System.Collections.IEnumerator Capture()
        {
            yield return new WaitForEndOfFrame();
            UnityEngine.ScreenCapture.CaptureScreenshot(Path.Combine(output, "account-client.png"));
        }
    }

    /// <summary>
    /// On Linux only, measures between consecutive Updates the CPU time read through clock_gettime
    /// and the wall-clock interval. Every 10 seconds it writes the mean, 95th percentile and
    /// maximum of both, plus the working set, to the file named by an environment variable.
    /// </summary>
    public sealed class AccountServerMetrics : MonoBehaviour
    {
        [Serializable]
        private sealed class Sample
        {
            public string utc;
            public int frames;
            public double seconds, cpuMeanMs, cpuP95Ms, cpuMaxMs,
                intervalMeanMs, intervalP95Ms, intervalMaxMs;
            public long rssBytes;
            public string method = "Linux main-thread CPU clock between Updates";
        }
        /// <summary>
        /// Two 64-bit fields in declaration order, matching the seconds-and-nanoseconds pair that
        /// clock_gettime writes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ClockValue { public long seconds, nanoseconds; }
        [DllImport("libc", EntryPoint = "clock_gettime")]
        private static extern int ReadClock(int clock, out ClockValue value);
        private readonly System.Collections.Generic.List<double> cpu =
            new System.Collections.Generic.List<double>();
        private readonly System.Collections.Generic.List<double> interval =
            new System.Collections.Generic.List<double>();
        private double lastCpu, lastTime, started;
        private string output;

        /// <summary>
        /// Must run before Update does anything. Off Linux it disables the component; otherwise it
        /// sets output, and without that path Update returns at once.
        /// </summary>
        public void Initialize()
        {
            if (Application.platform != RuntimePlatform.LinuxPlayer &&
                Application.platform != RuntimePlatform.LinuxServer)
            {
                enabled = false;
                return;
            }
            output = System.Environment.GetEnvironmentVariable("LABSCAVS_BATTLE_METRICS_PATH");
            started = Time.realtimeSinceStartupAsDouble;
        }

        /// <summary>
        /// Nearest-rank percentile using index ceil(n × 0.95) − 1: 200 samples give index 189, one
        /// sample gives index 0. The list must be non-empty, which Update's count check ensures.
        /// </summary>
        private static double P95(System.Collections.Generic.List<double> values)
        {
            double[] sorted = values.OrderBy(x => x).ToArray();
            return sorted[Math.Max(0, (int)Math.Ceiling(sorted.Length * 0.95) - 1)];
        }

        private void Update()
        {
            // A failed clock read skips the whole frame.
            if (string.IsNullOrEmpty(output) || ReadClock(3, out ClockValue clock) != 0) return;
            double now = Time.realtimeSinceStartupAsDouble;
            double current = clock.seconds + clock.nanoseconds / 1000000000.0;
            // The first frame only records a baseline, because lastTime starts at 0.
            if (lastTime > 0f)
            {
                // Negative CPU deltas are clamped to 0.
                cpu.Add(Math.Max(0, (current - lastCpu) * 1000));
                interval.Add((now - lastTime) * 1000);
            }
            lastTime = now;
            lastCpu = current;
            if (now - started < 10 || cpu.Count == 0) return;
            Sample sample = new Sample {
                utc = DateTime.UtcNow.ToString("O"), frames = cpu.Count, seconds = now - started,
                cpuMeanMs = cpu.Average(), cpuP95Ms = P95(cpu), cpuMaxMs = cpu.Max(),
                intervalMeanMs = interval.Average(), intervalP95Ms = P95(interval),
                intervalMaxMs = interval.Max(), rssBytes = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 };
            try
            {
                // Writing a temp file and then moving it means readers see a complete sample,
                // apart from the brief gap after the delete.
                string temp = output + ".tmp";
                File.WriteAllText(temp, JsonUtility.ToJson(sample, true));
                if (File.Exists(output)) File.Delete(output);
                File.Move(temp, output);
            }
            catch (IOException) { Debug.LogWarning("ACCOUNT_METRICS_WRITE_FAILED"); }
            // Clearing the lists and restarting the window makes each file cover only the latest
            // window.
            cpu.Clear();
            interval.Clear();
            started = now;
        }
    }
}
