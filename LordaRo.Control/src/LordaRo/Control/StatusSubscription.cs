/*
 * Keeps a status subscription alive on a background task that the constructor starts. LoopAsync
 * opens a session through ConnectAsync, emits its first snapshot, then lets ReadAsync stream
 * events until the connection fails, the heartbeat lapses or the telemetry flag changes. Failures
 * are reported as SubscriptionInterrupted and retried after an exponential Backoff, while a
 * telemetry change reconnects at once. Every status passes one SequenceGuard that is shared across
 * reconnections. All emits come from the loop, so this instance never invokes onSignal
 * concurrently.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ControlProtocol2;

namespace LordaRo.Control;


public sealed class StatusSubscription : IAsyncDisposable, IDisposable
{
     private readonly ConnectOptions options;
     private readonly Action<SubscriptionSignal> onSignal;
     private readonly CancellationTokenSource stop = new();
     private readonly Task loop;
     private volatile bool telemetry;
     /// <summary>
     /// SetTelemetry replaces this source and completes the old one, so a ReadAsync waiting on the
     /// old task wakes and rechecks the flag.
     /// </summary>
     private TaskCompletionSource generation = NewGeneration();
     /// <summary>
     /// Set by Dispose; once it is seen, Emit drops every signal.
     /// </summary>
     private volatile bool closed;


     internal StatusSubscription(ConnectOptions options, bool telemetry, Action<SubscriptionSignal> onSignal)
     {
          ArgumentNullException.ThrowIfNull(onSignal);
          this.options = options;
          this.telemetry = telemetry;
          this.onSignal = onSignal;
          // The loop starts immediately and reads options, telemetry and onSignal, so those fields
          // are assigned first.
          loop = Task.Run(LoopAsync);
     }


     public bool Telemetry => telemetry;


     public void SetTelemetry(bool value)
     {
          telemetry = value;
          // The old task is completed only after the flag is written, so a reader woken by it sees
          // the new value.
          Interlocked.Exchange(ref generation, NewGeneration()).TrySetResult();
     }


     public async ValueTask DisposeAsync()
     {
          // Idempotent local stop; the running connection is cancelled first.
          Dispose();
          try
          {
               // WaitAsync throws TimeoutException when StopTimeout elapses first; the loop keeps
               // running until it notices cancellation.
               await loop.WaitAsync(options.StopTimeout).ConfigureAwait(false);
          }
          catch (TimeoutException)
          {
               // The subscription remains stopped even if the loop has not
               // finished within the stop timeout.
          }
     }


     public void Dispose()
     {
          // Cancellation is requested without waiting for registered callbacks.
          closed = true;
          // The returned task is discarded. closed is set first so Emit stops forwarding signals
          // even before the loop observes cancellation.
          stop.CancelAsync();
     }


     /// <summary>
     /// Continuations run asynchronously, so SetTelemetry's caller does not execute loop code
     /// inline when it completes the task.
     /// </summary>
     private static TaskCompletionSource NewGeneration() =>
          new(TaskCreationOptions.RunContinuationsAsynchronously);


     private async Task LoopAsync()
     {
          // guard lives for the whole loop, so ordering is enforced across reconnections. attempts
          // counts consecutive failures for Backoff.
          CancellationToken token = stop.Token;
          SequenceGuard guard = new();
          int attempts = 0;
          ConnectionSession? accepted = null;
          try
          {
               while (!token.IsCancellationRequested)
               {
                    string reason;
                    try
                    {
                         if (accepted is null)
                         {
                              accepted = await ConnectAsync(telemetry, token)
                                                     .ConfigureAwait(false);
                              // Passed as strict, so a fresh snapshot with the same sequence as
                              // the last one seen is still delivered.
                              Emit(guard, accepted.First, accepted.Telemetry, false, true);
                         }
                         string? ended = await ReadAsync(accepted, guard, token)
                                                 .ConfigureAwait(false);
                         // Only a session that decoded at least one event resets the backoff. One
                         // that fails before any event keeps growing the delay.
                         if (accepted.Healthy) attempts = 0;
                         if (ended is null)
                         {
                              // Telemetry changed: the replacement connection is
                              // opened before the current one is released.
                              ConnectionSession replacement = await ConnectAsync(telemetry, token)
                                                                      .ConfigureAwait(false);
                              accepted.Dispose();
                              accepted = replacement;
                              Emit(guard, replacement.First, replacement.Telemetry, false, true);
                              continue;
                         }
                         reason = ended;
                    }
                    catch (ControlException error)
                    {
                         reason = error.Code;
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                         break;
                    }
                    catch (Exception)
                    {
                         reason = "client_error";
                    }
                    // If opening the replacement session fails, accepted still holds the old
                    // session, and it is disposed here.
                    accepted?.Dispose();
                    accepted = null;
                    // Example with ReconnectDelay 1 s and cap 30 s: attempts 1 to 5 wait 1, 2, 4,
                    // 8 and 16 s, and later attempts wait 30 s.
                    TimeSpan delay = Backoff(++attempts);
                    Emit(new SubscriptionInterrupted(reason, delay));
                    // Cancellation during the wait throws out of the while loop to the outer
                    // catch.
                    await Task.Delay(delay, token).ConfigureAwait(false);
               }
          }
          catch (OperationCanceledException) when (token.IsCancellationRequested)
          {
          }
          finally
          {
               accepted?.Dispose();
          }
     }


     private async Task<ConnectionSession> ConnectAsync(bool telemetry,
                                                        CancellationToken cancellation)
     {
          string requestId = ControlProtocol.NewId();
          byte[] request = ControlCodec.EncodeRequest(new ControlRequest(
               requestId, ControlMethod.SubscribeStatus,
               new SubscribeParams(telemetry)));
          using CancellationTokenSource attempt =
               CancellationTokenSource.CreateLinkedTokenSource(cancellation);
          // Bounds both the connect and the first response. When this timer fires rather than the
          // caller's token, the catch below turns the cancellation into a Timeout
          // ControlException.
          attempt.CancelAfter(options.TimeoutFor(ControlMethod.SubscribeStatus));
          NamedPipeConnection? connection = null;
          try
          {
               connection = await NamedPipeConnection.ConnectAsync(options, attempt.Token)
                                           .ConfigureAwait(false);
               // The cast throws InvalidCastException for any other response type, and LoopAsync
               // reports that as client_error.
               StatusSnapshot first = (StatusSnapshot)await ControlClient.ExchangeAsync(
                    connection, ControlMethod.SubscribeStatus, requestId, request,
                    attempt.Token).ConfigureAwait(false);
               ConnectionSession result = new(connection, telemetry, first);
               // Ownership passes to the session, so the finally block disposes the connection
               // only when an earlier step failed.
               connection = null;
               return result;
          }
          catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
          {
               throw new ControlException(ControlFailure.Timeout);
          }
          finally
          {
               connection?.Dispose();
          }
     }


     private async Task<string?> ReadAsync(ConnectionSession session,
                                           SequenceGuard guard,
                                           CancellationToken cancellation)
     {
          Task<byte[]?>? read = null;
          CancellationTokenSource? heartbeat = null;
          try
          {
               while (true)
               {
                    // Captured before the flag comparison. A later SetTelemetry either changes the
                    // flag before the comparison or completes this captured task, so no change is
                    // missed.
                    Task generationChange =
                         Volatile.Read(ref generation).Task;
                    if (session.Telemetry != telemetry) return null;
                    if (read is null)
                    {
                         heartbeat = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                         heartbeat.CancelAfter(options.HeartbeatTimeout);
                         // Each read gets a new linked source, so every received frame restarts
                         // the heartbeat window.
                         read = session.Connection.ReceiveFrameAsync(ControlProtocol.MaxFrameBytes, heartbeat.Token);
                    }
                    Task winner = await Task.WhenAny(read, generationChange)
                                             .ConfigureAwait(false);
                    // If generation won, the pending read is kept and reused with its timer still
                    // running, and the loop rechecks the flag.
                    if (!ReferenceEquals(winner, read)) continue;
                    Task<byte[]?> completed = read;
                    read = null;
                    heartbeat?.Dispose();
                    heartbeat = null;
                    byte[]? packet;
                    // A cancellation that did not come from the caller's token is treated as the
                    // heartbeat lapsing.
                    try { packet = await completed.ConfigureAwait(false); }
                    catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
                    { return "heartbeat_timeout"; }
                    catch (ControlException error) { return error.Code; }
                    if (packet is null) return "disconnected";
                    ControlEvent update;
                    try
                    {
                         update = ControlCodec.DecodeEvent(packet);
                    }
                    catch (InvalidResponseException)
                    {
                         return "invalid_response";
                    }
                    // Any decoded event, whether a status or not, marks the session healthy for
                    // the backoff reset.
                    session.Healthy = true;
                    if (update is not StatusEvent status) continue;
                    // A stream that switches to a different instance than its first snapshot is
                    // treated as a bad response and forces a reconnect.
                    if (status.Status.InstanceId != session.First.InstanceId)
                         return "invalid_response";
                    Emit(guard, status.Status, session.Telemetry, status.Resync, false);
               }
          }
          finally
          {
               if (read is not null)
               {
                    // An abandoned read is left running; observing its exception keeps a later
                    // fault from going unobserved.
                    _ = read.ContinueWith(
                         static task => task.Exception,
                         CancellationToken.None,
                         TaskContinuationOptions.ExecuteSynchronously,
                         TaskScheduler.Default);
               }
               heartbeat?.Dispose();
          }
     }


     private TimeSpan Backoff(int attempt)
     {
          TimeSpan delay = options.ReconnectDelay * Math.Pow(
               2, Math.Min(attempt - 1, 16));
          return delay < options.ReconnectDelayCap
               ? delay : options.ReconnectDelayCap;
     }


     /// <summary>
     /// Holds the connection together with the telemetry value and first snapshot it was subscribed
     /// with; ReadAsync sets Healthy.
     /// </summary>
     private sealed class ConnectionSession : IDisposable
     {
          public ConnectionSession(NamedPipeConnection connection, bool telemetry,
                                   StatusSnapshot first)
          {
               Connection = connection;
               Telemetry = telemetry;
               First = first;
          }
          internal NamedPipeConnection Connection { get; }
          internal bool Telemetry { get; }
          internal StatusSnapshot First { get; }
          internal bool Healthy { get; set; }
          public void Dispose() => Connection.Dispose();
     }


     private void Emit(SequenceGuard guard, StatusSnapshot status,
                       bool telemetry, bool resync, bool strictSequence)
     {
          if (guard.Accept(status, strictSequence))
               Emit(new StatusReceived(status, resync, strictSequence, telemetry));
     }


     private void Emit(SubscriptionSignal signal)
     {
          if (closed) return;
          // Handler exceptions are swallowed so a failing callback cannot stop the loop.
          try { onSignal(signal); } catch (Exception) { }
     }


     private sealed class SequenceGuard
     {
          private string? id;
          private ulong sequence;
          /// <summary>
          /// For the same instance, strict rejects only lower sequences, while non-strict also
          /// rejects equal ones. After 7, a reconnect snapshot at 7 passes but a streamed event at
          /// 7 is dropped. A new instance id always passes and resets the baseline.
          /// </summary>
          internal bool Accept(StatusSnapshot status, bool strict)
          {
               if (status.InstanceId == id &&
                   (strict ? status.Sequence < sequence
                           : status.Sequence <= sequence)) return false;
               id = status.InstanceId;
               sequence = status.Sequence;
               return true;
          }
     }
}
