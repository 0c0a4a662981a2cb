/*
 * Keeps a TCP client connection to one endpoint open while receiving is started, and turns the
 * length-prefixed frames it reads into byte-array notifications for observers. StartReceiving
 * begins a cycle. ReconnectAndReceiveMessage replaces the CancellableSocket, Connect waits and
 * retries the connection, and HandleConnectResult then starts the keep-alive timer and a
 * long-running KeepReceivingMessage loop that reads frames with ReceiveMessage. A failed connect,
 * a disconnect, a zero-length frame or a failed keep-alive send each lead back to
 * RestartReceiving, which opens a new cycle only while receiving is still started. The receiving
 * flag, the current socket and the background task are shared across timer and task threads and
 * are handled under one recursive reader-writer lock. Disposing a cycle's socket cancels its
 * token, which ends that cycle's pending work.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common.Async;
using Foundation.Common.Diagnostics;
using Foundation.Common.Networking;
using JetBrains.Annotations;
using NLog;

namespace Foundation.Common.NotificationChannel
{
    public sealed class NotificationTcpChannel : ObservableBase<byte[]>, INotificationTcpChannel
    {
        /// <summary>
        /// Wait before each extra connect attempt made by Reconnect, after the first attempt in
        /// Connect has failed.
        /// </summary>
        private static readonly TimeSpan TimeoutForConnectingRetries = TimeSpan.FromSeconds(5.0);

        /// <summary>
        /// Wait at the start of every Connect call, so a cycle started right after an error does
        /// not reconnect at once. With four retries after the first attempt, a fully failed cycle
        /// spends about 25 seconds in delays (5 + 4 × 5).
        /// </summary>
        private static readonly TimeSpan SleepAfterErrorBeforeReconnectTimeout = TimeSpan.FromSeconds(5.0);

        private static readonly ILogger mLogger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Empty array that ReceiveMessage returns as a sentinel for a disconnected socket, a
        /// zero-length frame, an invalid length, an error or cancellation. KeepReceivingMessage
        /// compares it by reference, so it is never confused with a received body.
        /// </summary>
        private static readonly byte[] SynchronizationMessageContent = new byte[0];

        /// <summary>
        /// Upper bound on the first body buffer. Larger bodies grow the buffer by doubling, up to
        /// their declared length.
        /// </summary>
        private const int InitialBodyBufferSize = 64 * 1024;

        /// <summary>
        /// Payload the keep-alive timer sends on the socket. Its UTF-8 length of 9 bytes is what
        /// IsSendAsyncSucceded expects to have been sent.
        /// </summary>
        private static readonly byte[] KeepAliveMessageContent = Encoding.UTF8.GetBytes("KEEPALIVE");

        /// <summary>
        /// Name given to the ObjectDisposedException thrown by EnsureNotDisposed. ClearTask
        /// compares against it to tell this channel's disposal apart from the disposal of any other
        /// object.
        /// </summary>
        private static readonly string ObjectName = typeof (NotificationTcpChannel).FullName;

        /// <summary>
        /// Concurrent half of a ConcurrentExclusiveSchedulerPair built on the scheduler that is
        /// current at construction. Observer callbacks run on it, so they may run in parallel and
        /// are not bound to arrival order.
        /// </summary>
        [NotNull]
        private readonly TaskScheduler mTaskScheduler;

        /// <summary>
        /// Due time and period given to the keep-alive timer each time a connection is established.
        /// </summary>
        private readonly TimeSpan mKeepAliveTimeout;

        /// <summary>
        /// Send keep alive message
        /// </summary>
        [NotNull]
        private readonly Timer mKeepAliveTimer;

        /// <summary>
        /// Recursive lock taken around the receiving flag, the current socket, the background task
        /// and the disposed check. Recursion is needed because RestartReceiving holds the write
        /// lock while ReconnectAndReceiveMessage enters the lock again in upgradeable and write
        /// mode.
        /// </summary>
        [NotNull]
        private readonly ReaderWriterLockSlim mLock;

        /// <summary>
        /// Socket and cancellation source of the current cycle. It is null until the first cycle,
        /// replaced by ReconnectAndReceiveMessage, and disposed on stop or dispose.
        /// KeepAliveCallback reads it without the lock.
        /// </summary>
        private CancellableSocket mSocketToListen;

        /// <summary>
        /// Latest connect failure, written by Connect and Reconnect. Connect takes it and resets it
        /// to null when the attempts run out, then rethrows it.
        /// </summary>
        private Exception mLastConnectException;

        /// <summary>
        /// Set by Dispose after teardown; EnsureNotDisposed reads it under the read lock.
        /// </summary>
        private bool mIsDisposed;

        /// <summary>
        /// True from StartReceiving until StopReceiving or Dispose. The connect, receive and
        /// restart loops check it, so their work winds down once it is cleared.
        /// </summary>
        private bool mIsReceivingStarted;

        /// <summary>
        /// Counts the current cycle's connect attempts after the first. ReconnectAndReceiveMessage
        /// resets it to 0, and Connect's retry loop increments it.
        /// </summary>
        private int mNumberAttemptCounter;

        /// <summary>
        /// Task of the current receive cycle, or CompletedTask when none has been started.
        /// Replacing it does not stop the old task, which ends through its socket's cancellation.
        /// </summary>
        [NotNull]
        private Task mReceiveMessageBackgroundTask;

        /// <summary>
        /// Simple Socket-based communication protocol.
        /// First of all, sender sends integer message length, 
        /// than octet content.
        /// </summary>
        [NotNull]
        private readonly IPEndPoint mEndPoint;

        /// <summary>
        /// The keep-alive timer is created without a due time, so it does not fire until
        /// HandleConnectResult sets its schedule. No connection is made until StartReceiving.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NotificationTcpChannel([NotNull] IPEndPoint endPoint, TimeSpan keepAliveTimeout)
        {
            mEndPoint = Protect.AgainstNullArgument(endPoint, "endPoint");
            mKeepAliveTimeout = keepAliveTimeout;
            mReceiveMessageBackgroundTask = TaskServices.CompletedTask;
            mKeepAliveTimer = new Timer(KeepAliveCallback);
            var pair = new ConcurrentExclusiveSchedulerPair(TaskScheduler.Current);
            mTaskScheduler = pair.ConcurrentScheduler;
            mLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        }

        /// <summary>
        /// Reads the receiving flag under the read lock, for callers on timer and task threads.
        /// </summary>
        private bool IsReceivingStartedSafe
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                mLock.EnterReadLock();
                try
                {
                    return mIsReceivingStarted;
                }
                finally
                {
                    mLock.ExitReadLock();
                }
            }
        }

        [NotNull]
        public IPEndPoint EndPoint
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return mEndPoint; }
        }

        /// <summary>
        /// Starts receiving notifications
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartReceiving()
        {
            EnsureNotDisposed();
            mLogger.Trace(CultureInfo.InvariantCulture, "Start receiving...");

            // Only one thread can hold the upgradeable lock, so two concurrent starts cannot both
            // pass the flag check and begin two cycles.
            mLock.EnterUpgradeableReadLock();
            try
            {
                // A second start only logs a warning; the running cycle is left as it is.
                if (mIsReceivingStarted)
                {
                    mLogger.Warn(CultureInfo.InvariantCulture, "Already {0}", "Start receiving...");
                    return;
                }

                mLock.EnterWriteLock();
                try
                {
                    // The flag is set before ReconnectAndReceiveMessage runs, because that method
                    // starts nothing and returns CompletedTask while the flag is false.
                    mIsReceivingStarted = true;
                    mReceiveMessageBackgroundTask = ReconnectAndReceiveMessage();
                    return;
                }
                finally
                {
                    mLock.ExitWriteLock();
                }
            }
            finally
            {
                mLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Stops receiving notifications
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopReceiving()
        {
            EnsureNotDisposed();
            mLogger.Trace(CultureInfo.InvariantCulture, "Stop receiving...");

            mLock.EnterUpgradeableReadLock();
            try
            {
                if (!mIsReceivingStarted)
                {
                    mLogger.Warn(CultureInfo.InvariantCulture, "Already {0}", "Stop receiving...");
                    return;
                }

                mLock.EnterWriteLock();
                try
                {
                    mIsReceivingStarted = false;
                    // Only drops the reference; the running cycle ends through the socket disposal
                    // below.
                    ClearTask(ref mReceiveMessageBackgroundTask);
                    // Stopping the timer keeps KeepAliveCallback from sending on a socket that is
                    // about to close.
                    mKeepAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    // Disposal cancels the cycle's token and closes the socket. This ends the old
                    // cycle's pending delay, connect and receive operations, whose catch filters
                    // then treat the errors as shutdown.
                    mSocketToListen?.Dispose();
                    return;
                }
                finally
                {
                    mLock.ExitWriteLock();
                }
            }
            finally
            {
                mLock.ExitUpgradeableReadLock();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // This check is made without the lock; a call after a completed Dispose returns here.
            if (mIsDisposed)
            {
                return;
            }

            ForceUnsubscribeAll();
            mLock.EnterWriteLock();
            try
            {
                // A receive loop woken by the socket's disposal then starts no new cycle.
                mIsReceivingStarted = false;
                ClearTask(ref mReceiveMessageBackgroundTask);
                mKeepAliveTimer.Dispose();
                mSocketToListen?.Dispose();
            }
            catch (Exception exception)
            {
                // Cleanup failures are logged and not thrown, so the factory return and the lock
                // release below still happen.
                mLogger.Error(exception, CultureInfo.InvariantCulture, "{0}", ObjectName);
            }
            finally
            {
                // Runs even when cleanup failed, while the write lock is still held.
                NotificationChannelFactory.Return(this);
                mLock.ExitWriteLock();
            }
            // Set after the write lock is released. Once mLock is disposed, as attempted next,
            // entering it throws ObjectDisposedException from the lock itself.
            mIsDisposed = true;
            try
            {
                mLock.Dispose();
            }
            catch (SynchronizationLockException)
            {
                // A receive loop woken by the link's end at this moment still waits for the lock.
                // The lock then stays usable, and the loop finds the channel disposed.
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void NotifyObserver(IObserver<byte[]> observer, byte[] message)
        {
            // Each message is delivered on its own task on the concurrent scheduler, so the caller
            // does not wait for OnNext. The started task is not kept or awaited.
            Task.Factory.StartNew
                (
                    () => NotifyObserverCore(observer, message),
                    CancellationToken.None,
                    TaskCreationOptions.None, 
                    mTaskScheduler
                );
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void NotifyObserverCore([NotNull] IObserver<byte[]> observer, byte[] message)
        {
            try
            {
                Protect.AgainstNullArgument(observer, "observer");
                Protect.AgainstNullArgument(message, "message");

                observer.OnNext(message);
            }
            catch (Exception exception)
            {
                // The observer's exception is logged and then rethrown into the delivery task,
                // which NotifyObserver does not keep.
                mLogger.Error(exception, CultureInfo.InvariantCulture, "{0}", "NotifyObserverCore");
                throw;
            }
        }

        /// <summary>
        /// Attaches logging continuations to a task and returns the same task, so it can sit inside
        /// a call chain. A cancellation or a successful end is traced. A fault is traced when it
        /// comes from cancellation or shutdown, and logged as an error otherwise.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Task ClearTask([NotNull] Task task)
        {
            task.ContinueWith(t =>
            {
                mLogger.Trace(CultureInfo.InvariantCulture, "Task has been canceled.");
            },
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnCanceled | TaskContinuationOptions.LazyCancellation,
            TaskScheduler.Current);

            task.ContinueWith(t =>
            {
                var exceptions = t.Exception?.Flatten();
                // OnlyOnFaulted ensures Exception is set here. The loop returns at the first
                // cancellation-like exception, and each other exception logs the whole flattened
                // aggregate once.
                foreach (var exception in exceptions.InnerExceptions)
                {
                    if (exception is OperationCanceledException)
                    {
                        mLogger.Trace(CultureInfo.InvariantCulture, "Task has been canceled.");
                        return;
                    }
                    var inner = exception as ObjectDisposedException;
                    if (inner != null)
                    {
                        // A disposed object other than this channel counts as shutdown. This
                        // channel's own ObjectDisposedException, raised by EnsureNotDisposed,
                        // falls through to the error log.
                        if (!string.Equals(inner.ObjectName, ObjectName, StringComparison.Ordinal))
                        {
                            mLogger.Trace(CultureInfo.InvariantCulture, "Task has been canceled.");
                            return;
                        }
                    }
                    else
                    {
                        var socketException = exception as SocketException;
                        if (socketException != null && socketException.SocketErrorCode == SocketError.OperationAborted)
                        {
                            mLogger.Trace(CultureInfo.InvariantCulture, "Task has been canceled.");
                            return;
                        }
                    }
                    mLogger.Error(exceptions, CultureInfo.InvariantCulture, "t.");
                }                
            },
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Current);

            task.ContinueWith(t =>
            {
                mLogger.Trace(CultureInfo.InvariantCulture, "Task has been completed.");
            },
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnRanToCompletion,
            TaskScheduler.Current);

            return task;
        }

        /// <summary>
        /// Replaces the stored task with CompletedTask. A null or already-placeholder value is left
        /// as it is, and the old task is neither cancelled nor awaited.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ClearTask(ref Task task)
        {
            if (task == null || task == TaskServices.CompletedTask)
            {
                return;
            }
            task = TaskServices.CompletedTask;
        }

        /// <summary>
        /// Reads the first 4 bytes as a big-endian signed 32-bit length on any host. Example on a
        /// little-endian host: bytes 00 00 01 00 give 0x00010000 from ToUInt32, and
        /// NetworkToHostOrder swaps that to 256. A first byte of 0x80 or more gives a negative
        /// value, which ReceiveMessage rejects. Arrays shorter than 4 bytes throw
        /// InvalidOperationException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int GetBodyLength([NotNull] byte[] headerContent)
        {
            Protect.AgainstNullArgument(headerContent, "headerContent");
            if (headerContent.Length < 4)
            {
                var message = string.Format(CultureInfo.InvariantCulture,
                    @"Header should is of ""{0}"" type and byte length is ""{1}""", headerContent, 4);
                throw new InvalidOperationException(message);
            }

            var networkOrderLength = BitConverter.ToUInt32(headerContent, 0);
            return IPAddress.NetworkToHostOrder((int) networkOrderLength);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EnsureNotDisposed()
        {
            mLock.EnterReadLock();
            try
            {
                if (mIsDisposed)
                {
                    throw new ObjectDisposedException(ObjectName);
                }
            }
            finally
            {
                mLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Sets both the due time and the period of the keep-alive timer to the given value, which
        /// restarts its schedule.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleSocketSettingsChanged([NotNull] object sender, ValueEventArgs<TimeSpan> e)
        {
            var period = e.Value;
            mKeepAliveTimer.Change(period, period);
        }

        /// <summary>
        /// Timer callback that sends the keep-alive payload on the current socket. A short send or
        /// a failed send leads to RestartReceiving.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void KeepAliveCallback(object state)
        {
            // An interlocked read with a null comparand returns the current field value with a
            // full fence, without taking the lock.
            var socketToListen = Interlocked.CompareExchange(ref mSocketToListen, null, null);

            // Nothing is sent while no cycle has a live, uncancelled socket, or while receiving is
            // stopped.
            if ((socketToListen == null) || (socketToListen.IsDisposed) || (socketToListen.Cancellation.IsCancellationRequested)
                || (IsReceivingStartedSafe == false))
            {
                return;
            }

            mLogger.Trace(CultureInfo.InvariantCulture, "Send keep alive synchro.");
            try
            {
                // The token is taken before the send so both continuations belong to this socket's
                // cycle. If that socket is cancelled first, both continuations are cancelled and
                // neither runs.
                var cancellationToken = socketToListen.Cancellation.Token;
                var sendTask = socketToListen.Socket.SendAsync
                    (
                        KeepAliveMessageContent,
                        0,
                        KeepAliveMessageContent.Length
                    );
                // A completed send goes to HandleKeepAliveMessageSent, which checks that all 9
                // bytes went out.
                sendTask.ContinueWith
                (
                    HandleKeepAliveMessageSent,
                    cancellationToken,
                    TaskContinuationOptions.OnlyOnRanToCompletion,
                    System.Threading.Tasks.TaskScheduler.Current
                );

                // The flags leave only the faulted case. Shutdown-related exceptions are skipped
                // and others are logged, and RestartReceiving follows in every faulted case.
                sendTask.ContinueWith
                    (
                        t =>
                        {
                            var exceptions = t.Exception?.Flatten();
                            foreach (var exception in exceptions.InnerExceptions)
                            {
                                if (exception is OperationCanceledException)
                                {
                                    mLogger.Trace(CultureInfo.InvariantCulture, "Canceled.", "Object disposed.");
                                    continue;
                                }
                                var ode = exception as ObjectDisposedException;
                                if (ode != null && cancellationToken.IsCancellationRequested)
                                {
                                    mLogger.Trace(CultureInfo.InvariantCulture, "Canceled.", "Object disposed.");
                                    continue;
                                }
                                var socketException = exception as SocketException;
                                if (socketException != null &&
                                    socketException.SocketErrorCode == SocketError.OperationAborted &&
                                    cancellationToken.IsCancellationRequested)
                                {
                                    mLogger.Trace(CultureInfo.InvariantCulture, "Canceled.", "Object disposed.");
                                    continue;
                                }
                                mLogger.Error(exceptions, CultureInfo.InvariantCulture, "Keep alive timer callback.", "Object disposed.");
                            }
                            RestartReceiving();
                        },
                        cancellationToken,
                        TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
                            | TaskContinuationOptions.ExecuteSynchronously,
                        System.Threading.Tasks.TaskScheduler.Current
                    );
            }
            catch (ObjectDisposedException exception)
            {
                // Exceptions thrown while starting the send land here; only those other than
                // disposal are passed on to ExceptionPolicy.
                mLogger.Error(exception, "NotificationTcpChannel", "Object disposed.");
            }
            catch (Exception exception)
            {
                mLogger.Error(exception, "NotificationTcpChannel", "Object disposed.");
                ExceptionPolicy.ReportException(exception);
            }
        }

        /// <summary>
        /// One retry. It waits TimeoutForConnectingRetries and then connects the same socket, but
        /// only while receiving is started and the socket is unconnected. Cancellation and shutdown
        /// exceptions propagate to Connect. Any other failure is logged, stored in
        /// mLastConnectException and swallowed, leaving Connect's loop to decide whether to try
        /// again.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task Reconnect([NotNull] Socket socket, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                mLogger.Trace
                    (
                        CultureInfo.InvariantCulture,
                        "Try to re-establish connection to remote endpoint: {0}{1}",
                        "attempt mNumberAttemptCounter: ",
                        mNumberAttemptCounter
                    );

                if (IsReceivingStartedSafe && socket.Connected == false)
                {
                    await Task.Delay
                        (
                            TimeoutForConnectingRetries,
                            cancellationToken
                        );

                    await Foundation.Common.Networking.SocketExtensions.ConnectAsync(socket, mEndPoint);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (SocketException exception) when (exception.SocketErrorCode == SocketError.OperationAborted
                && cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception)
            {
                mLogger.Error
                (
                    exception,
                    CultureInfo.InvariantCulture,
                    "{0}",
                    "Reconnect"
                );
                Interlocked.Exchange
                (
                    ref mLastConnectException, 
                    exception
                );
            }
        }

        /// <summary>
        /// Starts one cycle and returns its task. It resets the attempt counter, disposes the
        /// previous socket (which cancels the old cycle), and creates a fresh CancellableSocket
        /// whose token governs every step of the new cycle. It returns CompletedTask only when
        /// receiving is not started, and RestartReceiving uses that to end its loop.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Task ReconnectAndReceiveMessage()
        {
            mLock.EnterUpgradeableReadLock();
            try
            {
                if (mIsReceivingStarted == false)
                {
                    return TaskServices.CompletedTask;
                }
                mLock.EnterWriteLock();
                try
                {
                    mNumberAttemptCounter = 0;
                    ClearTask(ref mReceiveMessageBackgroundTask);
                    mSocketToListen?.Dispose();
                    mSocketToListen = new CancellableSocket();

                    var cancellationToken = mSocketToListen.Cancellation.Token;
                    // LazyCancellation keeps the continuation from being cancelled before Connect
                    // has finished. Once Connect is done, the continuation runs whether Connect
                    // succeeded or threw, unless the token is cancelled by then. Unwrap makes the
                    // returned task follow the receive loop that HandleConnectResult starts.
                    return ClearTask
                        (
                            Connect
                                (
                                    mSocketToListen.Socket, 
                                    cancellationToken
                                )
                        )
                        .ContinueWith
                            (
                                t => HandleConnectResult(t, mSocketToListen.Socket, cancellationToken),
                                cancellationToken,
                                TaskContinuationOptions.LazyCancellation,
                                TaskScheduler.Default
                            )
                        .Unwrap();
                }
                finally
                {
                    mLock.ExitWriteLock();
                }
            }
            finally
            {
                mLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Starts a new cycle from a completion path and stores its task. The write lock is held
        /// across the call, so the flag cannot change inside it, and the body starts at most one
        /// cycle; a CompletedTask result means the flag was false, and the next check ends the
        /// loop. After Dispose, EnsureNotDisposed throws here, so the calling task ends with that
        /// exception and no reconnect happens.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RestartReceiving()
        {
            EnsureNotDisposed();
            mLogger.Trace(CultureInfo.InvariantCulture, "Restart receiving...");

            Task task = TaskServices.CompletedTask;
            while (IsReceivingStartedSafe && ReferenceEquals(task, TaskServices.CompletedTask))
            {
                mLock.EnterWriteLock();
                task = ReconnectAndReceiveMessage();
                mReceiveMessageBackgroundTask = task ?? TaskServices.CompletedTask;
                mLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Decides what follows Connect. With a connected socket and an uncancelled token, it
        /// starts the keep-alive timer and runs KeepReceivingMessage on a long-running task,
        /// returning that task unwrapped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Task HandleConnectResult([NotNull] Task antecedent, [NotNull] Socket socket, CancellationToken cancellationToken)
        {
            if ((antecedent.Status == TaskStatus.RanToCompletion) && socket.Connected 
                && !cancellationToken.IsCancellationRequested)
            {
                // Keep-alive sends begin only once a connection exists: first after
                // mKeepAliveTimeout, then every mKeepAliveTimeout.
                mKeepAliveTimer.Change(mKeepAliveTimeout, mKeepAliveTimeout);
                try
                {
                    return Task.Factory
                        .StartNew
                            (
                                () => KeepReceivingMessage(socket, cancellationToken),
                                cancellationToken, 
                                TaskCreationOptions.LongRunning,
                                TaskScheduler.Default
                            )
                        .Unwrap();
                }
                catch (ObjectDisposedException)
                {
                    return TaskServices.CompletedTask;
                }
            }
            // A failed connect's error is logged. A cycle that ends without a connection then
            // starts a new one, unless its socket was cancelled.
            if (antecedent.IsFaulted)
            {
                var exceptions = antecedent.Exception?.Flatten();
                // Cancellation and shutdown exceptions are skipped; each other exception logs the
                // whole flattened aggregate once.
                foreach (var exception in exceptions.InnerExceptions)
                {
                    if (exception is OperationCanceledException)
                    {
                        continue;
                    }
                    var ode = exception as ObjectDisposedException;
                    if (ode != null && cancellationToken.IsCancellationRequested)
                    {
                        continue;
                    }
                    var socketException = exception as SocketException;
                    if (socketException != null && socketException.SocketErrorCode == SocketError.OperationAborted
                        && cancellationToken.IsCancellationRequested)
                    {
                        continue;
                    }
                    mLogger.Error(exceptions, CultureInfo.InvariantCulture, "{0}", "HandleConnectResult");
                }
            }
            if (!cancellationToken.IsCancellationRequested)
            {
                RestartReceiving();
            }
            return TaskServices.CompletedTask;
        }

        /// <summary>
        /// A send that reports any byte count other than the 9-byte payload length is taken as a
        /// broken connection and starts a new cycle.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void IsSendAsyncSucceded(int bytesSent)
        {
            mLogger.Trace
                (
                    CultureInfo.InvariantCulture,
                    "Keep alive content sent = '{0}'. Mean that connection is still alive. All right.",
                    bytesSent
                );
            if (bytesSent != KeepAliveMessageContent.Length)
            {
                mLogger.Warn
                (
                    CultureInfo.InvariantCulture,
                    "Failed to send keep alive confirmation. The socket is closed, reconnect should reestablished connection!"
                );
                RestartReceiving();
            }
        }

        /// <summary>
        /// Scheduled only on RanToCompletion, so reading Result here neither blocks nor throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleKeepAliveMessageSent([NotNull] Task<int> antecedent)
        {
            IsSendAsyncSucceded(antecedent.Result);
        }

        /// <summary>
        /// Connect phase of a cycle: it waits SleepAfterErrorBeforeReconnectTimeout, tries once,
        /// then retries through Reconnect. It ends normally when the socket is connected, or when
        /// the retries stop without a stored failure. It throws the last stored connect exception
        /// when all attempts failed. Cancellation and shutdown exceptions are rethrown as they are,
        /// and other errors are logged and rethrown.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SuppressMessage
            (
                "Microsoft.Usage",
                "CA2200:RethrowToPreserveStackDetails",
                Justification = "N/A"
            )]
        private async Task Connect([NotNull] Socket socket, CancellationToken cancellationToken)
        {
            Protect.AgainstNullArgument(socket, "socket");
            EnsureNotDisposed();
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                mLogger.Trace
                    (
                        CultureInfo.InvariantCulture,
                        "{0}{1}s",
                        "Delay for: ",
                        SleepAfterErrorBeforeReconnectTimeout.TotalSeconds
                    );

                await Task.Delay
                    (
                        SleepAfterErrorBeforeReconnectTimeout, 
                        cancellationToken
                    );

                mLogger.Trace
                    (
                        CultureInfo.InvariantCulture, 
                        "{0}{1}",
                        "Connect to Remote Endpoint: ",
                        mEndPoint
                    );

                try
                {
                    await Foundation.Common.Networking.SocketExtensions.ConnectAsync(socket, mEndPoint);
                }
                catch (SocketException exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // Stored like a failed Reconnect, so the attempts below still run.
                    Interlocked.Exchange(ref mLastConnectException, exception);
                }

                // Interlocked.Increment returns 1 to 4 for the four retries. The fifth increment
                // returns 5, ends the loop and leaves the counter at 5, which the check below
                // treats as exhausted. The loop also ends early when receiving stops or the socket
                // connects.
                while (IsReceivingStartedSafe && !socket.Connected && cancellationToken.CanBeCanceled
                    && Interlocked.Increment(ref mNumberAttemptCounter) < 5)
                {
                    await Reconnect(socket, cancellationToken);
                }
                // Cancellation is checked before the result is judged, so a cancelled cycle
                // neither reports success nor throws a stored connect error.
                cancellationToken.ThrowIfCancellationRequested();
                if (socket.Connected)
                {
                    mLogger.Info
                        (
                            CultureInfo.InvariantCulture, 
                            "{0}",
                            "Connection to remote endpoint is established!"
                        );
                    return;
                }

                // Below 5 means the loop ended because receiving stopped or the socket connected.
                // In the unconnected case Connect ends normally, and HandleConnectResult finds no
                // connection.
                var counter = Interlocked.CompareExchange(ref mNumberAttemptCounter, 0, 0);
                if (counter >= 5)
                {
                    mLogger.Warn
                        (
                            CultureInfo.InvariantCulture,
                            "{0}{1}",
                            "Connecting to Endpoint is failed after number attempts: ",
                            counter
                        );
                    // The stored exception is taken and cleared so that a later cycle does not
                    // rethrow it. If none was stored, Connect ends normally without a connection.
                    var exception = Interlocked.Exchange(ref mLastConnectException, null);
                    if (exception != null)
                    {
                        // Throwing the stored object replaces its stack trace with this location.
                        throw exception;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (SocketException exception) when (exception.SocketErrorCode == SocketError.OperationAborted
                && cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception)
            {
                mLogger.Error
                    (
                        exception, 
                        CultureInfo.InvariantCulture, 
                        "{0}", 
                        "Connect"
                    );
                throw;
            }
        }

        /// <summary>
        /// Receive loop of one connected cycle: each body from ReceiveMessage is handed to
        /// OnMessageReceived in arrival order, and the sentinel or a lost connection ends the loop.
        /// RestartReceiving then follows whatever the cause, and opens a new cycle only while
        /// receiving is still started.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task KeepReceivingMessage([NotNull] Socket socket, CancellationToken cancellationToken)
        {
            Protect.AgainstNullArgument(socket, "socket");
            EnsureNotDisposed();
            cancellationToken.ThrowIfCancellationRequested();

            mLogger.Info
                (
                    CultureInfo.InvariantCulture,
                    "Notification channel is established, listen to the notifications..."
                );

            while (IsReceivingStartedSafe && socket.Connected && cancellationToken.CanBeCanceled)
            {
                var message = await ReceiveMessage(socket, cancellationToken);
                // Compared by reference: only the shared empty array counts as a stop signal.
                if (ReferenceEquals(message, SynchronizationMessageContent))
                {
                    break;
                }
                OnMessageReceived(message);
            }
            RestartReceiving();
        }

        /// <summary>
        /// Reads one frame: a 4-byte big-endian length, then exactly that many body bytes. It
        /// returns the body, or the sentinel for an unconnected socket, a short header, a length of
        /// 0 or below, a body cut off by the peer, cancellation or any other failure. Apart from
        /// the checks before the try, it does not throw.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task<byte[]> ReceiveMessage([NotNull] Socket socket, CancellationToken cancellationToken)
        {
            Protect.AgainstNullArgument(socket, "socket");
            EnsureNotDisposed();

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!socket.Connected)
                {
                    mLogger.Error
                        (
                            CultureInfo.InvariantCulture,
                            "Can't send a notification message. The destination device is not connected to the notification socket."
                        );
                    return SynchronizationMessageContent;
                }

                var headerContent = new byte[4];
                mLogger.Trace(CultureInfo.InvariantCulture, "Reading header from socket...");

                // A header that arrives in pieces is read on until its 4 bytes are in, or until a
                // read returns 0 bytes.
                var receives = 0;
                // Starting at -1 makes the loop run at least once. Example: reads of 3 bytes and
                // then 1 byte fill the header at offsets 0 to 2 and then 3; a read of 0 bytes
                // after 2 have arrived stops the loop with receives = 2.
                var headerReceived = -1;
                while ((headerReceived != 0) && (receives < headerContent.Length))
                {
                    headerReceived = await Foundation.Common.Networking.SocketExtensions.ReceiveAsync
                        (
                            socket,
                            headerContent, 
                            receives, 
                            headerContent.Length - receives
                        );
                    receives += headerReceived;
                }

                cancellationToken.ThrowIfCancellationRequested();

                // A peer that closes before the whole header has arrived is treated as a
                // disconnect.
                if ((receives == 0) || (receives < headerContent.Length))
                {
                    mLogger.Warn
                        (
                            CultureInfo.InvariantCulture,
                            "Header content cannot be read from the socket, socket is disconnected."
                        );
                    return SynchronizationMessageContent;
                }

                var expectedToReceive = GetBodyLength(headerContent);
                mLogger.Info
                    (
                        CultureInfo.InvariantCulture, 
                        "Body length received: {0}; length = {1}",
                        receives,
                        expectedToReceive
                    );

                // A zero length is the synchronization frame. Returning the sentinel ends the
                // receive loop, so the connection is reopened.
                if (expectedToReceive == 0)
                {
                    return SynchronizationMessageContent;
                }

                if (expectedToReceive < 0)
                {
                    mLogger.Warn
                        (
                            CultureInfo.InvariantCulture,
                            "Invalid body length received: {0}.",
                            expectedToReceive
                        );
                    return SynchronizationMessageContent;
                }

                // The buffer starts at the declared length or 64 KiB, whichever is smaller, so a
                // large declared length is not fully allocated before data arrives.
                var bodyContent = new byte[Math.Min(expectedToReceive, InitialBodyBufferSize)];
                mLogger.Trace(CultureInfo.InvariantCulture, "Reading header from socket...");

                var offset = 0;
                while (offset < expectedToReceive)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // A full buffer doubles, capped at the declared length, so the returned array
                    // is exactly expectedToReceive bytes long. Example for 200,000 bytes: 65,536,
                    // then 131,072, then 200,000.
                    if (offset == bodyContent.Length)
                    {
                        var grown = new byte[(int) Math.Min(expectedToReceive, 2L * bodyContent.Length)];
                        Buffer.BlockCopy(bodyContent, 0, grown, 0, offset);
                        bodyContent = grown;
                    }

                    // Each read asks only for the space left in the buffer, which never goes past
                    // the declared length, so bytes of the next frame stay in the socket.
                    receives = await Foundation.Common.Networking.SocketExtensions.ReceiveAsync
                        (
                            socket,
                            bodyContent, 
                            offset, 
                            bodyContent.Length - offset
                        );

                    offset += receives;
                    mLogger.Info
                        (
                            CultureInfo.InvariantCulture,
                            "Read body bytes: {0}; offset = {1}; expectedBytes = {2}",
                            receives,
                            offset,
                            expectedToReceive
                        );

                    // A 0-byte read means the peer closed the connection mid-body, and the partial
                    // body is dropped.
                    if (receives == 0)
                    {
                        mLogger.Warn
                            (
                                CultureInfo.InvariantCulture,
                                "Body content cannot be read from the socket, socket is disconnected."
                            );
                        return SynchronizationMessageContent;
                    }
                }
                return bodyContent;
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (SocketException exception) when (exception.SocketErrorCode == SocketError.OperationAborted 
                && cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // Any other failure is logged; like the silent cancellation and shutdown cases
                // above, it falls through to return the sentinel.
                mLogger.Error
                    (
                        exception, 
                        CultureInfo.InvariantCulture,
                        "{0}",
                        "Reading timeout, waiting synchronization entry, canceled."
                    );
            }
            return SynchronizationMessageContent;
        }

        /// <summary>
        /// Pairs an IPv4 TCP stream socket with the cancellation source of one cycle, so disposing
        /// it both cancels the cycle's token and closes the socket.
        /// </summary>
        private sealed class CancellableSocket : IDisposable
        {
            [NotNull]
            private readonly Socket mSocket;

            [NotNull]
            private readonly CancellationTokenSource mCancellation;

            private bool mIsDisposed;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public CancellableSocket()
            {
                mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                mCancellation = new CancellationTokenSource();
            }

            public Socket Socket
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get { return mSocket; }
            }

            public CancellationTokenSource Cancellation
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get { return mCancellation; }
            }

            public bool IsDisposed
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get { return mIsDisposed; }
            }

            /// <summary>
            /// Cancels before closing, so operations that fail because of the close already see
            /// cancellation requested, and the catch filters treat them as shutdown. Close does not
            /// mark the object disposed, so a later Dispose still disposes both parts.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Close()
            {
                if (mIsDisposed)
                {
                    return;
                }

                if (!mCancellation.IsCancellationRequested)
                {
                    mCancellation.Cancel();
                }

                mSocket.Close();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Dispose()
            {
                if (mIsDisposed)
                {
                    return;
                }

                Close();
                mSocket.Dispose();
                mCancellation.Dispose();
                mIsDisposed = true;
            }
        }
    }
}
