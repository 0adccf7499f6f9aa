/*
 * Sends client health events through one shared ControlClient and turns every exception, timeout
 * or rejection into a false result instead of a throw. ReportAsync is the single request path, and
 * the start and exit helpers only build fixed field sets for it. ReportExit blocks its caller for
 * at most two seconds, so shutdown goes on whether or not the request finishes. The two version
 * strings are computed once from the App assembly and are also used by crash reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using LordaRo.Control;

namespace LordaRo
{
    /// <summary>
    /// Bounded request path for low-cardinality client health telemetry.
    /// It intentionally suppresses all failures so product startup, shutdown
    /// and local crash reporting remain independent.
    /// </summary>
    internal static class AppTelemetry
    {
        /// <summary>
        /// Per-request cancellation budget. ReportExit and fatal crash reports wait this plus 500
        /// ms (2 seconds), so the token normally fires before the outer wait gives up.
        /// </summary>
        internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(1.5);
        internal static string ClientVersion { get; } = NumericVersion();
        internal static string BuildVersion { get; } = Informational();
        private static readonly ControlClient Client = new();

        internal static async Task<bool> ReportAsync(string name,
                                                    IReadOnlyDictionary<string, object?> fields)
        {
            try
            {
                // Disposing the source when the method exits releases the timer for this one
                // request.
                using var timeout = new System.Threading.CancellationTokenSource(Timeout);
                var result = await Client.ReportEventAsync(name, fields,
                    timeout.Token).ConfigureAwait(false);
                // A response that arrives but is not accepted also yields false, the same as a
                // timeout or an exception.
                return result.Accepted;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Version.Build is -1 when that component is undefined, so it is clamped to 0 before the
        /// cast to ulong.
        /// </summary>
        internal static Task<bool> ReportStartAsync() => ReportAsync(ClientEvents.AppStart, new Dictionary<string, object?>
        {
            ["client_version"] = ClientVersion,
            ["os_build"] = (ulong)Math.Max(Environment.OSVersion.Version.Build, 0)
        });

        /// <summary>Synchronously report exit, waiting only a bounded time.</summary>
        internal static void ReportExit()
        {
            try
            {
                // Task.Run starts the call on the thread pool, so this Wait does not depend on the
                // caller's synchronization context. If the wait times out, the request is left
                // running and the method returns anyway.
                Task.Run(() => ReportAsync(ClientEvents.AppExit,
                    new Dictionary<string, object?>())).Wait(Timeout + TimeSpan.FromMilliseconds(500));
            }
            catch (Exception) { }
        }

        private static string NumericVersion()
        {
            var version = typeof(App).Assembly.GetName().Version;
            string value = version is null ? "0.0.0" :
                $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
            return ClientEvents.IsVersion(value) ? value : "0.0.0";
        }

        private static string Informational()
        {
            string raw = typeof(App).Assembly
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion ?? "";
            // Keeps only ASCII letters, digits and . + - _ and at most 64 characters, so
            // "1.2.0+ab/cd" becomes "1.2.0+abcd". An empty result reads "unknown".
            string value = new(raw.Where(c => char.IsAsciiLetterOrDigit(c) ||
                c is '.' or '+' or '-' or '_').Take(64).ToArray());
            return value.Length == 0 ? "unknown" : value;
        }
    }
}
