/*
 * Writes a local crash report for an exception and sends a matching crash event through
 * AppTelemetry. Record unwraps aggregates and skips an exception it has just recorded. It then
 * reduces the stack to sanitized method names, hashes them into a short stack hash, writes a text
 * report under the user's local application data folder, and finally reports type, hash and
 * fatality. Frames and TypeName replace characters outside a small allowed set before names are
 * hashed or sent. Record catches every exception so reporting cannot raise a new crash.
 * MigrateLegacyReports catches only I/O, access, data-format and cryptographic errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using LordaRo.Control;

namespace LordaRo
{
    /// <summary>
    /// Best-effort local diagnostics taken at the last common boundaries.
    /// The same exception is recorded only once. The report is written
    /// synchronously, and no failure escapes to the caller.
    /// </summary>
    internal static class CrashReport
    {
        /// <summary>
        /// Write prunes before each new report so that, counting the new file, at most this many
        /// reports remain.
        /// </summary>
        internal const int MaxFiles = 20;
        private const int MaxFrames = 64;
        private const int MaxInner = 4;
        private static readonly object Gate = new object();
        // Guarded by Gate.
        private static Exception? last;

        internal static void Record(Exception exception, bool fatal)
        {
            string type;
            string stackHash;
            try
            {
                // An AggregateException is replaced by its first flattened inner exception, so a
                // faulted task reports the real fault type and stack. An aggregate with no inner
                // exceptions is kept as is.
                if (exception is AggregateException aggregate &&
                    aggregate.Flatten().InnerExceptions is { Count: >= 1 } inner)
                {
                    exception = inner[0];
                }
                if (exception is null)
                {
                    return;
                }

                lock (Gate)
                {
                    // Only the most recent exception is remembered, by reference. The same object
                    // reaching several handlers in a row is written once, but it would be written
                    // again after a different exception had been recorded.
                    if (ReferenceEquals(last, exception))
                    {
                        return;
                    }
                    last = exception;
                }

                IReadOnlyList<string> frames = Frames(exception);
                // Only sanitized method names are hashed, with no messages or offsets, so the same
                // frame list always gives the same 16 lowercase hex characters, which are the
                // first 8 bytes of the SHA-256.
                stackHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                    string.Join("\n", frames))))[..16].ToLowerInvariant();
                type = TypeName(exception.GetType());
                // The local report is written before any telemetry starts, so diagnostics on disk
                // do not wait on the network request.
                Write(Text(exception, type, stackHash, frames, fatal, DateTime.UtcNow));

                // The process may terminate immediately after a fatal report.
                var telemetry = Task.Run(() => AppTelemetry.ReportAsync(ClientEvents.ClientCrash,
                    new Dictionary<string, object?>
                    {
                        ["exception_type"] = type,
                        ["stack_hash"] = stackHash,
                        ["fatal"] = fatal
                    }));
                // A non-fatal report leaves the request running in the background. The fatal wait
                // is bounded at 2 seconds, and Record returns even if the request is still
                // pending.
                if (fatal)
                {
                    telemetry.Wait(AppTelemetry.Timeout + TimeSpan.FromMilliseconds(500));
                }
            }
            catch (Exception) { }
        }

        /// <summary>Build the complete local diagnostic record.</summary>
        private static string Text(Exception exception, string type, string stackHash,
                                   IReadOnlyList<string> frames, bool fatal, DateTime utc)
        {
            var text = new StringBuilder();
            text.Append("LordaRo crash report\n");
            // Literal separators and the invariant culture keep the timestamp identical whatever
            // the user's culture or calendar.
            text.Append("time_utc: ")
                .Append(utc.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'", CultureInfo.InvariantCulture))
                .Append('\n');
            text.Append("version: ").Append(AppTelemetry.ClientVersion)
                .Append(" (").Append(AppTelemetry.BuildVersion).Append(")\n");
            text.Append("fatal: ").Append(fatal ? "true" : "false").Append('\n');
            text.Append("exception: ").Append(type).Append('\n');
            text.Append("stack_hash: ").Append(stackHash).Append('\n');
            text.Append("stack:\n");
            foreach (string frame in frames)
            {
                text.Append("  ").Append(frame).Append('\n');
            }

            // Only the type names of up to four inner exceptions are listed. No exception message
            // is written anywhere in the report.
            Exception? inner = exception.InnerException;
            for (int depth = 0; inner is not null && depth < MaxInner; depth++, inner = inner.InnerException)
            {
                text.Append("inner: ").Append(TypeName(inner.GetType())).Append('\n');
            }

            return text.ToString();
        }

        internal static IReadOnlyList<string> Frames(Exception exception)
        {
            var frames = new List<string>();
            // Frames whose method cannot be resolved are skipped, and the list stops at 64 names.
            foreach (var frame in new System.Diagnostics.StackTrace(exception).GetFrames())
            {
                if (frames.Count == MaxFrames)
                {
                    break;
                }
                var method = frame.GetMethod();
                if (method is not null)
                {
                    string scope = method.DeclaringType is null ? "" : Plain(method.DeclaringType);
                    // Each frame becomes the declaring type plus the method name, such as
                    // Ns.Outer+Inner.Run. A method with no declaring type keeps just its name.
                    frames.Add(scope.Length == 0 ? Identifier(method.Name) : scope + "." + Identifier(method.Name));
                }
            }
            return frames;
        }

        internal static string TypeName(Type type)
        {
            // The $, < and > characters that Identifier keeps for frames become underscores here,
            // so A+<B>C becomes A+_B_C.
            string raw = new(Plain(type).Select(c => c is '$' or '<' or '>' ? '_' : c).ToArray());
            // A name not starting with an ASCII letter or underscore gets a leading underscore.
            // The name is then cut to 128 characters, and anything ClientEvents.IsExceptionType
            // rejects falls back to System.Exception.
            if (raw.Length == 0 || !char.IsAsciiLetter(raw[0]) && raw[0] != '_')
            {
                raw = "_" + raw;
            }
            if (raw.Length > 128)
            {
                raw = raw[..128];
            }
            return ClientEvents.IsExceptionType(raw) ? raw : "System.Exception";
        }

        private static string Plain(Type type)
        {
            // A closed generic is reduced to its definition and everything from the first '[' is
            // dropped. So List<int> reads System.Collections.Generic.List`1 and int[] reads
            // System.Int32. A null FullName falls back to Name.
            Type scanned = type.IsGenericType && !type.IsGenericTypeDefinition
                ? type.GetGenericTypeDefinition() : type;
            string full = scanned.FullName ?? scanned.Name;
            int nested = full.IndexOf('[');
            return Identifier(nested < 0 ? full : full[..nested]);
        }

        private static string Identifier(string name)
        {
            var retained = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                // Each UTF-16 char outside ASCII letters, digits and _ . + $ < > ` becomes one
                // underscore, so the length never changes.
                retained.Append(char.IsAsciiLetterOrDigit(c) || c is '_' or '.' or '+' or '$' or '<' or '>' or '`' ? c : '_');
            }
            return retained.ToString();
        }

        /// <summary>Migrate legacy crash-*.txt reports to the private .dat format.</summary>
        internal static void MigrateLegacyReports()
        {
            string directory = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "LordaRo");
            string[] legacy;
            try
            {
                // A missing folder, or one that is a reparse point such as a symbolic link or
                // junction, is left alone, so nothing is migrated through a redirected folder.
                if (!Directory.Exists(directory) ||
                    (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                {
                    return;
                }
                legacy = Directory.GetFiles(directory, "crash-*.txt");
            }
            catch (Exception exception) when (exception is IOException or
                                              UnauthorizedAccessException)
            {
                return;
            }

            foreach (string file in legacy)
            {
                // Only names of the exact crash-yyyyMMdd-HHmmssZ form, with an optional
                // single-digit suffix, are handled. Other files matching the wildcard are ignored.
                if (!System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(file),
                        @"^crash-\d{8}-\d{6}Z(?:-\d)?\.txt$"))
                {
                    continue;
                }
                try
                {
                    // The returned bytes are not used and are zeroed at once. The call is made for
                    // what PrivateUserFile does with the .dat path and the legacy file, reading at
                    // most 128 KiB.
                    byte[] text = PrivateUserFile.ReadOrMigrate(Path.ChangeExtension(file, ".dat"), file,
                        "crash", 128 * 1024);
                    CryptographicOperations.ZeroMemory(text);
                }
                catch (Exception exception) when (exception is IOException or
                    UnauthorizedAccessException or InvalidDataException or
                    CryptographicException) { }
            }
        }

        private static void Write(string report)
        {
            // DoNotVerify returns the path even if the folder does not exist yet. A result that is
            // not rooted, such as an empty path, stops the write instead of writing relative to
            // the working directory.
            string folder = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.DoNotVerify), "LordaRo");
            if (!Path.IsPathRooted(folder))
            {
                return;
            }

            Directory.CreateDirectory(folder);
            var existing = Directory.GetFiles(folder, "crash-*.dat")
                .Order(StringComparer.Ordinal).ToList();
            // With 25 existing reports, indices 0 to 5 are deleted, leaving 19 plus the new one.
            // Ordinal order of the yyyyMMdd-HHmmss stamp puts the oldest first, and a file that
            // cannot be deleted is simply skipped.
            for (int index = 0; index <= existing.Count - MaxFiles; index++)
            {
                try { File.Delete(existing[index]); } catch (IOException) { continue; } catch (UnauthorizedAccessException) { continue; }
            }

            string stamp = DateTime.UtcNow.ToString("yyyyMMdd'-'HHmmss'Z'",
                CultureInfo.InvariantCulture);
            // UTF-8 without a byte order mark.
            byte[] utf8 = new UTF8Encoding(false).GetBytes(report);
            // Reports within the same second get suffixes -1 to -9. An IOException is retried only
            // when the candidate already exists. Any other error propagates to Record's catch, and
            // after ten collisions no file is written.
            for (int sequence = 0; sequence < 10; sequence++)
            {
                string candidate = Path.Combine(folder, sequence == 0
                    ? "crash-" + stamp + ".dat" : $"crash-{stamp}-{sequence}.dat");
                try
                {
                    PrivateUserFile.Write(candidate, "crash", utf8, false);
                    break;
                }
                catch (IOException) when (File.Exists(candidate)) { }
            }
        }
    }
}
