/*
 * Runs direct file transfers between authorized mesh members over mutual TLS, where each side
 * accepts only a peer certificate that matches that member's pin. A TCP listener accepts incoming
 * connections and runs ReceiveAsync for each one, while Send opens an outgoing connection and runs
 * SendAsync. Both sides record a Job in a shared list guarded by gate. The exchange goes in this
 * order: offer, the receiver's decision, decline or accept (optionally preceded by checking),
 * resume or restart, the file bytes, a raw 32-byte SHA-256 digest, then saved or error. Revalidate
 * and periodic Require checks cancel transfers whose peer is no longer authorized.
 */
using System.Buffers;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using TellaDex.Contracts;

namespace TellaDex.Platform;

/// <summary>
/// Bounded, resumable direct transfers over authenticated mesh members.
/// </summary>
public class PeerFiles : IDisposable
{
    /// <summary>
    /// Guards jobs, workers, disposed, handshakes and the mutable fields of every Job.
    /// </summary>
    private readonly object gate = new();
    private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 identity;
    private readonly TcpListener listener;
    private readonly IPAddress address;
    /// <summary>
    /// Holds both incoming and outgoing transfers: at most 8 unfinished ones and about 30 entries
    /// in total.
    /// </summary>
    private readonly List<Job> jobs = [];
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Holds running tasks so that Dispose can wait for them before it disposes identity and
    /// lifetime.
    /// </summary>
    private readonly HashSet<Task> workers = [];
    private readonly FilePeerDirectory directory;
    private bool disposed;
    /// <summary>
    /// Counts the live ReceiveAsync connections. AcceptLoop increments it under gate and caps it at
    /// 12, and ReceiveAsync decrements it in its finally block.
    /// </summary>
    private int handshakes;

    public string Fingerprint { get; }
    public string Inbox { get; }
    internal PeerFiles(FilePeerDirectory directory, string? inbox = null)
    {
        this.directory = directory;
        address = directory.Address;
        Inbox = inbox ?? FileInbox.DefaultDirectory();
        // Inbox recovery runs before the listener starts, so no receive can be writing into the
        // inbox while it runs.
        FileInbox.Recover(Inbox);
        identity = FileTransferWire.Identity();
        // The SHA-256 fingerprint of this node's own certificate is passed to directory.Authorized
        // and VerificationCode.
        Fingerprint = identity.GetCertHashString(HashAlgorithmName.SHA256);
        listener = new TcpListener(address, directory.Port);
        try
        {
            listener.ExclusiveAddressUse = true;
            listener.Start(12);
        }
        catch
        {
            // If the listener cannot start, the constructor throws and Dispose is never reachable,
            // so the certificate is released here.
            identity.Dispose();
            throw;
        }
        // The accept loop starts only after the listener has started successfully.
        Track(AcceptLoop());
    }

    internal void Revalidate()
    {
        // Jobs that are already finished are skipped because their Cancel source has already been
        // disposed in Finish.
        lock (gate)
            foreach (var job in jobs.Where(j => !j.Finished && !Authorized(j.Peer)))
                job.Cancel.Cancel();
    }

    private bool Authorized(MeshMember peer)
    { lock (gate) return !disposed && directory.Authorized(peer, Fingerprint); }

    private void Require(MeshMember peer)
    { if (!Authorized(peer)) throw new OperationCanceledException("membership changed"); }

    /// <summary>
    /// Returns the items newest first.
    /// </summary>
    public MeshFileItem[] Items { get { lock (gate) return jobs.Select(j => j.Item).Reverse().ToArray(); } }
    public void Decide(Guid id, bool accept, string? destination = null)
    {
        // Only an incoming job that is still Pending and has no decision yet can match, because
        // outgoing jobs start in Connecting. Repeated or late calls do nothing. The destination is
        // stored as a full path.
        lock (gate) { var job = jobs.Find(j => j.Item.Id == id && j.Item.Phase == FilePhase.Pending && !j.Finished); if (job != null && !job.Decision.Task.IsCompleted) { job.Destination = destination == null ? null : System.IO.Path.GetFullPath(destination); job.Decision.TrySetResult(accept); } }
    }
    public void Cancel(Guid id) { lock (gate) { var job = jobs.Find(j => j.Item.Id == id && !j.Finished); if (job == null) return; job.Cancel.Cancel(); } }

    private Job Add(MeshMember peer, string name, long size, bool incoming)
    {
        lock (gate)
        {
            Require(peer);
            // Callers see a full queue as an IOException, which the receive path treats as a
            // transfer error.
            if (jobs.Count(j => !j.Finished) >= 8) throw new IOException("Transfer queue full");
            while (jobs.Count >= 30) jobs.Remove(jobs.First(j => j.Finished));
            // Incoming jobs wait in Pending for Decide, and outgoing jobs begin by connecting.
            var phase = incoming ? FilePhase.Pending : FilePhase.Connecting;
            var job = new Job(new MeshFileItem(Guid.NewGuid(), peer.Name, name, size, incoming,
                phase, 0, "", directory.VerificationCode(peer, Fingerprint)), peer, lifetime.Token);
            jobs.Add(job);
            return job;
        }
    }
    private void Set(Job job, FilePhase phase, string detail = "")
    { lock (gate) job.Item = job.Item with { Phase = phase, Detail = detail }; }
    private void Progress(Job job, long bytes)
    {
        // Require runs first, so a progress callback during the copy aborts it as soon as the peer
        // loses authorization.
        Require(job.Peer);
        lock (gate)
        {
            var now = Environment.TickCount64;
            // Updates are throttled to one every 100 ms, but the final count is always recorded.
            // For example, with callbacks every 20 ms, roughly one in five is stored, plus the
            // last one at Size.
            if (bytes == job.Item.Size || now - job.LastProgress >= 100)
            {
                job.LastProgress = now;
                job.Item = job.Item with { Bytes = bytes };
            }
        }
    }
    private void Finish(Job job)
    {
        lock (gate)
        {
            job.Finished = true;
            // Only outgoing jobs (those with SourcePath set) that ended Failed, Canceled or
            // Declined can be retried.
            job.Item = job.Item with { CanRetry = job.SourcePath != null &&
                job.Item.Phase is FilePhase.Failed or FilePhase.Canceled or FilePhase.Declined };
            job.Cancel.Dispose();
        }
    }
    private void Track(Task work)
    {
        lock (gate) workers.Add(work);
        // The continuation reads Exception so that a faulted worker is observed, then removes the
        // task from the tracked set.
        _ = work.ContinueWith(t =>
        {
            _ = t.Exception;
            lock (gate) workers.Remove(t);
        }, TaskScheduler.Default);
    }

    public Guid Send(string device, string path)
    {
        MeshMember? target;
        lock (gate) target = directory.Members.FirstOrDefault(m => m.Device == device);
        // A user-facing message for a device that is unknown or not authorized.
        if (target == null || !Authorized(target)) throw new IOException("对方尚未准备好文件互传，请刷新成员。");
        // The file is opened before a job is added, so a missing or locked file throws without
        // creating a job entry.
        var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 << 10,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        try
        {
            var name = System.IO.Path.GetFileName(path);
            if (!FileTransferWire.SafeName(name)) throw new IOException("文件名不适合在 Windows 上传输。");
            // The resume key depends on path and length, and the receiver uses it to find an
            // existing partial file for the same content.
            var resume = FileTransferWire.ResumeKey(path, source.Length);
            var job = Add(target, name, source.Length, false);
            job.SourcePath = path;
            job.ResumeKey = resume;
            // SendAsync takes ownership of the stream and disposes it. Before that, the catch
            // below disposes it if anything fails.
            Track(Task.Run(() => SendAsync(job, source)));
            return job.Item.Id;
        }
        catch { source.Dispose(); throw; }
    }

    /// <summary>
    /// A retry creates a new job with a new id, and the old entry stays in the list.
    /// </summary>
    public Guid Retry(Guid id)
    {
        string path; string device;
        lock (gate)
        {
            var old = jobs.Find(j => j.Item.Id == id && j.Finished && j.SourcePath != null &&
                j.Item.Phase is FilePhase.Failed or FilePhase.Canceled or FilePhase.Declined);
            if (old == null) throw new IOException("该传输暂不能重试。");
            path = old.SourcePath!; device = old.Peer.Device;
        }
        // Send is called outside the lock because it takes gate itself and opens the file.
        return Send(device, path);
    }

    private async Task SendAsync(Job job, FileStream source)
    {
        // This becomes true once the digest has been written. A failure after that point is
        // reported as Unconfirmed, because the receiver may already have saved the file.
        var confirmationPending = false;
        using (source)
        try
        {
            var ct = job.Cancel.Token;
            // The client binds to the mesh address, so the receiver's AcceptLoop can identify this
            // node by its remote IP.
            using var tcp = new TcpClient(new IPEndPoint(address, 0)) { NoDelay = true, SendBufferSize = 1 << 20 };
            using var setup = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // This one 12-second budget covers the connect, the TLS handshake and writing the
            // offer.
            setup.CancelAfter(TimeSpan.FromSeconds(12));
            await tcp.ConnectAsync(IPAddress.Parse(job.Peer.Ip), directory.Port, setup.Token);
            // A server certificate is accepted only when the peer is still authorized and the
            // certificate matches its FilePin.
            using var tls = new SslStream(tcp.GetStream(), false, (_, cert, _, _) =>
                Authorized(job.Peer) && FileTransferWire.Matches(cert, job.Peer.FilePin));
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "telladex-mesh-files",
                ClientCertificates = [identity],
                LocalCertificateSelectionCallback = (_, _, _, _, _) => identity,
                AllowRenegotiation = false
            }, setup.Token);
            Require(job.Peer);
            await FileTransferWire.WriteHeader(tls, new("offer", 1, job.Item.Name, job.Item.Size, job.ResumeKey, false), setup.Token);
            using var approval = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The receiver's decision has 125 seconds to arrive.
            approval.CancelAfter(TimeSpan.FromSeconds(125));
            var reply = await FileTransferWire.ReadHeader(tls, approval.Token);
            // A checking reply means the receiver is hashing an existing partial file, so the wait
            // for accept extends to 15 minutes.
            if (reply.Kind == "checking" && reply.Resume)
            {
                Set(job, FilePhase.Checking, "对方正在校验断点");
                using var checking = CancellationTokenSource.CreateLinkedTokenSource(ct);
                checking.CancelAfter(TimeSpan.FromMinutes(15));
                reply = await FileTransferWire.ReadHeader(tls, checking.Token);
            }
            if (reply.Kind == "decline") { Set(job, FilePhase.Declined, ""); return; }
            // Any reply other than accept or decline fails the transfer as invalid data.
            if (reply.Kind != "accept") throw new InvalidDataException();
            Require(job.Peer);
            long resumeOffset = 0;
            using var prefix = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            if (reply.Resume)
            {
                // The offset must lie within 0..Size and the prefix digest must be well formed
                // before either is used.
                if (reply.Offset < 0 || reply.Offset > job.Item.Size || !FileTransferWire.ValidDigest(reply.PrefixSha256))
                    throw new InvalidDataException();
                resumeOffset = reply.Offset;
                if (resumeOffset > 0) Set(job, FilePhase.Checking, "正在校验已传部分");
                // Hashes the first resumeOffset bytes of the local file. If the hash does not
                // match, the stream is rewound and the hash reset, so the whole file is sent and
                // hashed from zero.
                await FileTransferWire.HashPrefix(source, resumeOffset, prefix, ct);
                var match = CryptographicOperations.FixedTimeEquals(prefix.GetCurrentHash(),
                    Convert.FromHexString(reply.PrefixSha256!));
                if (!match)
                {
                    resumeOffset = 0;
                    source.Position = 0;
                    _ = prefix.GetHashAndReset();
                }
                using var checking = CancellationTokenSource.CreateLinkedTokenSource(ct);
                checking.CancelAfter(TimeSpan.FromSeconds(15));
                // Tells the receiver whether to resume at the agreed offset or restart at zero.
                await FileTransferWire.WriteHeader(tls,
                    new(match ? "resume" : "restart", 1, null, 0, null, false, resumeOffset), checking.Token);
            }
            // Both counters start at the resume point, so progress does not appear to jump back to
            // zero.
            lock (gate) job.Item = job.Item with { Bytes = resumeOffset, ResumedBytes = resumeOffset };
            Set(job, FilePhase.Sending);
            // Sends exactly the remaining bytes and continues the prefix hash, so the digest
            // covers the whole file. For example, with Size 1000 and offset 400, 600 bytes are
            // copied and a callback with n=100 reports 500.
            var digest = await FileTransferWire.CopyExactly(source, tls, job.Item.Size - resumeOffset,
                n => Progress(job, n + resumeOffset), ct, prefix);
            using var receipt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            receipt.CancelAfter(TimeSpan.FromSeconds(45));
            // The digest is sent as 32 raw bytes, not as a header.
            await tls.WriteAsync(digest, receipt.Token);
            confirmationPending = true;
            var ack = await FileTransferWire.ReadHeader(tls, receipt.Token);
            if (ack.Kind == "error") { Set(job, FilePhase.Failed, "收件方未能校验或保存文件。"); return; }
            if (ack.Kind != "saved") throw new InvalidDataException();
            Set(job, FilePhase.Sent);
        }
        catch (Exception e) when (IsTransferError(e))
        {
            // Errors are classified in order: unconfirmed after the digest was sent, canceled if
            // canceled or deauthorized, otherwise failed.
            if (confirmationPending) Set(job, FilePhase.Unconfirmed, "未收到保存回执，请与对方核对。");
            else if (job.Cancel.IsCancellationRequested || !Authorized(job.Peer)) Set(job, FilePhase.Canceled);
            else Set(job, FilePhase.Failed, "未能完成传输，请检查双方连接及客户端版本。");
        }
        finally { Finish(job); }
    }

    private async Task AcceptLoop()
    {
        var ct = lifetime.Token;
        try
        {
            // Each accepted socket is handed off under gate, so the handshake count and the task
            // start stay consistent.
            while (!ct.IsCancellationRequested)
            {
                var tcp = await listener.AcceptTcpClientAsync(ct);
                // The peer is identified by its remote IP, which works because senders bind to
                // their mesh address.
                var ip = ((IPEndPoint)tcp.Client.RemoteEndPoint!).Address.ToString();
                lock (gate)
                {
                    var peer = directory.Members.FirstOrDefault(m => m.Ip == ip);
                    // Connections from unknown or unauthorized addresses are closed, as are any
                    // beyond 12 concurrent receives.
                    if (peer == null || !Authorized(peer) || handshakes >= 12) { tcp.Dispose(); continue; }
                    handshakes++;
                    Track(Task.Run(() => ReceiveAsync(tcp, peer)));
                }
            }
        }
        catch (Exception e) when (ct.IsCancellationRequested && IsTransferError(e)) { }
    }

    private async Task ReceiveAsync(TcpClient tcp, MeshMember peer)
    {
        Job? job = null;
        string? partial = null;
        // When set, a resumable partial file is kept after a failure so a later offer can continue
        // from it.
        var preservePartial = false;
        // Set only after this call has opened the partial file, so the finally block never deletes
        // a file it did not create or lock.
        var ownsPartial = false;
        using (tcp)
        using (var tls = new SslStream(tcp.GetStream(), false, (_, cert, _, _) =>
            Authorized(peer) && FileTransferWire.Matches(cert, peer.FilePin)))
        try
        {
            tcp.NoDelay = true;
            using var setup = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            setup.CancelAfter(TimeSpan.FromSeconds(12));
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = identity, ClientCertificateRequired = true, AllowRenegotiation = false
            }, setup.Token);
            // Checked again after the handshake, so the transfer continues only if a certificate
            // was presented and it matches the pin.
            if (!FileTransferWire.Matches(tls.RemoteCertificate, peer.FilePin))
                throw new System.Security.Authentication.AuthenticationException();
            var offer = await FileTransferWire.ReadHeader(tls, setup.Token);
            // An offer needs a non-negative size, a safe name, and a resume key that is either
            // absent or a valid digest.
            if (offer.Kind != "offer" || offer.Size < 0 || !FileTransferWire.SafeName(offer.Name) ||
                offer.ResumeKey != null && !FileTransferWire.ValidDigest(offer.ResumeKey)) throw new InvalidDataException();
            // If Add throws (queue full or unauthorized), job stays null and the connection closes
            // without any item being shown.
            job = Add(peer, offer.Name!, offer.Size, true);
            var ct = job.Cancel.Token;
            var closeAt = DateTimeOffset.UtcNow.AddSeconds(FileTransferWire.OfferSeconds);
            // Polls every 200 ms until Decide answers or OfferSeconds runs out, checking
            // authorization and cancellation on each pass.
            while (!job.Decision.Task.IsCompleted && DateTimeOffset.UtcNow < closeAt)
            {
                Require(peer);
                ct.ThrowIfCancellationRequested();
                // The sender sends nothing while it waits for a reply, so readability here means
                // it has closed the connection.
                if (tcp.Client.Poll(0, SelectMode.SelectRead)) { Set(job, FilePhase.Canceled); return; }
                await Task.WhenAny(job.Decision.Task, Task.Delay(200, ct));
            }
            // A timeout, an explicit refusal or a cancelled decision all lead to a decline header.
            if (!(job.Decision.Task.IsCompletedSuccessfully && job.Decision.Task.Result))
            {
                Set(job, FilePhase.Declined);
                using var declined = CancellationTokenSource.CreateLinkedTokenSource(ct);
                declined.CancelAfter(TimeSpan.FromSeconds(5));
                await FileTransferWire.WriteHeader(tls, new("decline", 1, null, 0, null, false), declined.Token);
                return;
            }
            Require(peer);
            var destination = job.Destination ?? Inbox;
            var resumable = FileTransferWire.ValidDigest(offer.ResumeKey);
            // A resumable offer maps to a stable path derived from scope, device, key, name and
            // size. Other offers get a unique .part file in staging.
            partial = resumable ? FileInbox.ResumePath(destination, directory.ResumeScope,
                peer.Device, offer.ResumeKey!, offer.Name!, offer.Size)
                : System.IO.Path.Combine(FileInbox.Staging(destination), $".telladex-{Guid.NewGuid():N}.part");
            // FileShare.None stops two transfers from writing the same partial file at once, and
            // CreateNew refuses a name collision.
            using var output = new FileStream(partial, resumable ? FileMode.OpenOrCreate : FileMode.CreateNew,
                FileAccess.ReadWrite, FileShare.None, 128 << 10,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            ownsPartial = true; preservePartial = resumable;
            // An existing partial is reused only if it is no longer than the offer. For example,
            // 400 of 1000 bytes resumes at 400, while 1200 bytes restarts at 0 and is truncated.
            long offset = resumable && output.Length <= offer.Size ? output.Length : 0;
            if (offset == 0) output.SetLength(0);
            using var prefix = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            if (offset > 0)
            {
                Set(job, FilePhase.Checking, "正在校验已收到的部分");
                using var checking = CancellationTokenSource.CreateLinkedTokenSource(ct);
                checking.CancelAfter(TimeSpan.FromSeconds(10));
                // Checking is sent before hashing so the sender extends its wait while large
                // partials are hashed.
                await FileTransferWire.WriteHeader(tls, new("checking", 1, null, 0, null, true), checking.Token);
            }
            await FileTransferWire.HashPrefix(output, offset, prefix, ct);
            using var acceptWrite = CancellationTokenSource.CreateLinkedTokenSource(ct);
            acceptWrite.CancelAfter(TimeSpan.FromSeconds(10));
            // Only resumable offers carry an offset and prefix hash. For others, Resume is false,
            // so the sender skips the resume step and starts at zero.
            await FileTransferWire.WriteHeader(tls, new("accept", 1, null, 0, null, resumable, offset,
                resumable ? Convert.ToHexString(prefix.GetCurrentHash()) : null), acceptWrite.Token);
            if (resumable)
            {
                using var checking = CancellationTokenSource.CreateLinkedTokenSource(ct);
                checking.CancelAfter(TimeSpan.FromMinutes(15));
                var choice = await FileTransferWire.ReadHeader(tls, checking.Token);
                // A restart is accepted only with offset 0, and a resume must echo the offset this
                // side proposed.
                if (choice.Kind == "restart" && choice.Offset == 0)
                {
                    offset = 0; output.SetLength(0); output.Position = 0; prefix.GetHashAndReset();
                }
                else if (choice.Kind != "resume" || choice.Offset != offset) throw new InvalidDataException();
            }
            lock (gate) job.Item = job.Item with { Bytes = offset, ResumedBytes = offset };
            Set(job, FilePhase.Receiving);
            // Reads exactly the remaining bytes and returns the digest of the whole file,
            // including the hashed prefix.
            var actual = await FileTransferWire.CopyExactly(tls, output, offer.Size - offset,
                n => Progress(job, n + offset), ct, prefix);
            var expected = new byte[32];
            using (var verify = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                verify.CancelAfter(TimeSpan.FromSeconds(45));
                await tls.ReadExactlyAsync(expected, verify.Token);
            }
            // On a digest mismatch the partial file is discarded, because its contents cannot be
            // used for a later resume.
            if (!CryptographicOperations.FixedTimeEquals(actual, expected)) { preservePartial = false; throw new InvalidDataException("digest"); }
            // Flushed to disk and closed before publishing, so the saved file is complete and
            // can be moved.
            output.Flush(true);
            output.Dispose();
            lock (gate)
            {
                // Publishing happens under gate after rechecking authorization and cancellation,
                // so Cancel or Revalidate cannot race past it. Setting partial to null keeps the
                // finally block from deleting anything.
                Require(peer); ct.ThrowIfCancellationRequested();
                var saved = FileInbox.Publish(partial!, destination, offer.Name!);
                partial = null;
                Set(job, FilePhase.Saved, saved);
            }
            using var ackWrite = CancellationTokenSource.CreateLinkedTokenSource(ct);
            ackWrite.CancelAfter(TimeSpan.FromSeconds(10));
            // If this acknowledgement fails, the phase is already Saved, so the catch leaves it
            // unchanged.
            await FileTransferWire.WriteHeader(tls, new("saved", 1, null, 0, null), ackWrite.Token);
        }
        catch (Exception e) when (IsTransferError(e))
        {
            // Saved and Declined outcomes are final and are not overwritten.
            if (job != null && job.Item.Phase is not FilePhase.Saved and not FilePhase.Declined)
            {
                Set(job, job.Cancel.IsCancellationRequested || !Authorized(peer) ? FilePhase.Canceled : FilePhase.Failed,
                    preservePartial ? "传输中止。再次发送同一文件并选择原位置可续传，临时数据保留 7 天。" : "传输中止，未保存文件。");
                try
                {
                    // This is a best-effort error header with its own 2-second timeout, separate
                    // from ct because ct may already be cancelled.
                    using var nack = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await FileTransferWire.WriteHeader(tls, new("error", 1, null, 0, null), nack.Token);
                }
                catch (Exception ex) when (IsTransferError(ex)) { }
            }
        }
        finally
        {
            // The partial file is deleted only when this call owns it and it is not kept for
            // resume. Delete errors are ignored.
            if (partial != null && ownsPartial && !preservePartial) { try { File.Delete(partial); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            if (job != null) Finish(job);
            lock (gate) handshakes--;
        }
    }

    /// <summary>
    /// Exceptions of these types are treated as transfer outcomes. Anything else escapes to the
    /// faulted task observed by Track.
    /// </summary>
    private static bool IsTransferError(Exception e) =>
        e is IOException or SocketException or OperationCanceledException or
            System.Security.Authentication.AuthenticationException or InvalidDataException or
            System.Text.Json.JsonException or UnauthorizedAccessException or InvalidOperationException or
            System.Security.Cryptography.CryptographicException or ArgumentException;
    public virtual void Dispose()
    {
        Task[] observed;
        lock (gate)
        {
            // Repeated calls return early.
            if (disposed) return;
            disposed = true;
            // Cancelling lifetime also cancels every job token, since each one is linked to it,
            // and stopping the listener ends AcceptLoop.
            lifetime.Cancel();
            listener.Stop();
            observed = workers.ToArray();
        }
        // Wait outside the state lock so Decide/Cancel are not blocked while a
        // stalled socket unwinds.
        _ = Task.WhenAll(observed).ContinueWith(task =>
        {
            _ = task.Exception;
            identity.Dispose();
            lifetime.Dispose();
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Holds the state of one transfer. Its mutable fields are read and written under gate.
    /// </summary>
    private sealed class Job
    {
        public MeshFileItem Item;
        public readonly MeshMember Peer;
        public readonly CancellationTokenSource Cancel;
        /// <summary>
        /// Continuations run asynchronously, so TrySetResult inside Decide's lock does not resume
        /// the waiting receiver on that thread.
        /// </summary>
        public readonly TaskCompletionSource<bool> Decision =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool Finished;
        public string? Destination;
        public string? SourcePath;
        public string? ResumeKey;
        /// <summary>
        /// Measured in Environment.TickCount64 milliseconds. Starting at 0 makes the first progress
        /// update always recorded.
        /// </summary>
        public long LastProgress;

        public Job(MeshFileItem item, MeshMember peer, CancellationToken stop)
            { Item = item; Peer = peer; Cancel = CancellationTokenSource.CreateLinkedTokenSource(stop); }
    }
}
