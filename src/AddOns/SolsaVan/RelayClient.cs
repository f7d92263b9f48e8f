/*
 * Keeps one WebSocket connection to a relay server alive on a background loop and carries JSON
 * messages both ways. RunAsync builds a fresh socket on each attempt, sends identity and resume
 * headers, flushes queued outbound messages, then reads until the socket fails or closes. It waits
 * 1, 2, 4 and up to 30 seconds between attempts. Send and QueryPresence only queue a timestamped
 * JSON string. FlushAsync drains that queue under a single lock and drops entries older than five
 * seconds. Handle parses each inbound message, tracks the epoch and sequence used to resume, and
 * raises the events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NinjaTrader.NinjaScript.AddOns.SolsaVan
{
	/// <summary>
	/// WebSocket connection to the SolsaVan relay. Runs on background
	/// threads only. Reconnects with backoff and resumes via X-RK-Epoch / X-RK-Since.
	/// </summary>
	internal sealed class RelayClient : IDisposable
	{
		/// <summary>
		/// Dispose cancels this token, which stops the reconnect loop, the backoff wait and any
		/// send in flight.
		/// </summary>
		private readonly CancellationTokenSource cts = new CancellationTokenSource();
		/// <summary>
		/// Holds one permit, so only one FlushAsync sends at a time; this keeps queue order and
		/// ClientWebSocket's limit of one outstanding send.
		/// </summary>
		private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Each entry pairs the UTC time it was queued with already-serialized JSON; FlushAsync
		/// compares that time against MaxQueueAge.
		/// </summary>
		private readonly ConcurrentQueue<KeyValuePair<DateTime, string>> pending = new ConcurrentQueue<KeyValuePair<DateTime, string>>();
		private readonly string serverUrl;
		private readonly string accessKey;
		private readonly Identity identity;

		/// <summary>
		/// Replaced on every connection attempt and read without a lock from other threads by
		/// IsConnected, FlushAsync and Dispose.
		/// </summary>
		private ClientWebSocket socket;
		/// <summary>
		/// Null until the first hello message; while null, no resume headers are sent.
		/// </summary>
		private string epoch;
		/// <summary>
		/// Advanced only by hello (on a new epoch) and by order messages, and sent back as
		/// X-RK-Since on reconnect.
		/// </summary>
		private long lastSeq;
		/// <summary>
		/// Lets Friendly log each distinct failure message once; a successful connect clears it so
		/// a repeat gets logged again.
		/// </summary>
		private string lastError;

		/// <summary>Messages queued while disconnected for longer than this are dropped, not replayed.</summary>
		private static readonly TimeSpan MaxQueueAge = TimeSpan.FromSeconds(5);

		/// <summary>Fired on a background thread. args: (kind, sender account id, data).</summary>
		public event Action<string, string, Dictionary<string, object>> MessageReceived;

		/// <summary>Fired on a background thread with the IDs, of those QueryPresence asked about, that the
		/// relay reports connected.</summary>
		public event Action<HashSet<string>> PresenceReceived;

		/// <summary>Fired on a background thread with a short status label for the panel.</summary>
		public event Action<string> StatusChanged;


		public RelayClient(string serverUrl, string accessKey, Identity identity)
		{
			this.serverUrl = serverUrl;
			this.accessKey = accessKey;
			this.identity = identity;
		}

		public bool IsConnected
		{
			get { return socket != null && socket.State == WebSocketState.Open; }
		}

		public void Start()
		{
			Task.Run(() => RunAsync(cts.Token));
		}

		public void Dispose()
		{
			// Cancels before aborting, so the loop exits instead of scheduling another reconnect.
			cts.Cancel();
			try { if (socket != null) socket.Abort(); }
			catch { /* best effort */ }
		}

		/// <summary>Sends a typed message to the relay, addressed to the given remote IDs.
		/// Queued and delivered in order once connected.</summary>
		public void Send(string kind, IEnumerable<string> to, object data)
		{
			// Materialized once so the emptiness check and the serialized "to" list see the same
			// recipients.
			string[] recipients = to.ToArray();
			if (recipients.Length == 0)
				return; // nobody to deliver to, so nobody can apply it: do not queue
			Enqueue(new Dictionary<string, object>
			{
				{ "kind", kind },
				{ "to", recipients }, // server rejects frames without a non-empty "to"
				{ "data", data }
			});
		}

		/// <summary>Asks the server which of these remote IDs have a machine connected right now.
		/// Dropped, not queued, while offline.</summary>
		public void QueryPresence(IEnumerable<string> ids)
		{
			string[] wanted = ids.ToArray();
			if (wanted.Length == 0) return;
			// A presence answer only describes the present, so nothing is queued while offline.
			if (!IsConnected) return;
			Enqueue(new Dictionary<string, object> { { "kind", "presence" }, { "ids", wanted } });
		}

		private void Enqueue(object message)
		{
			// Serializes now, so the queued text reflects the data at call time and carries its
			// own timestamp for the age check.
			pending.Enqueue(new KeyValuePair<DateTime, string>(DateTime.UtcNow, Json.Serializer.Serialize(message)));
			// If offline, this flush returns at once and the entry waits for the flush RunAsync
			// does after connecting.
			Task.Run(() => FlushAsync());
		}

		private async Task RunAsync(CancellationToken ct)
		{
			// Backoff: failures wait 1, 2, 4, 8, 16, then 30 seconds every time after; a
			// connection that stayed up longer than 30 seconds resets it to 1.
			var delay = TimeSpan.FromSeconds(1);
			while (!ct.IsCancellationRequested)
			{
				DateTime connectedAt = DateTime.MaxValue;
				try
				{
					// A new ClientWebSocket per attempt, because an instance cannot be connected
					// again once it has been used.
					socket = new ClientWebSocket();
					socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
					socket.Options.SetRequestHeader("X-RK-Id", identity.RemoteId);
					socket.Options.SetRequestHeader("X-RK-Secret", identity.Secret);
					socket.Options.SetRequestHeader("X-RK-Version", "1.3.3.0");
					socket.Options.SetRequestHeader("X-RK-NT", Product.NinjaTraderVersion);
					if (!string.IsNullOrEmpty(accessKey))
						socket.Options.SetRequestHeader("X-RK-Access", accessKey);
					// Resume headers ask the server to replay what followed lastSeq in the same
					// epoch.
					if (epoch != null)
					{
						socket.Options.SetRequestHeader("X-RK-Epoch", epoch);
						socket.Options.SetRequestHeader("X-RK-Since", lastSeq.ToString());
					}

					if (StatusChanged != null) StatusChanged("Conectando…");
					await socket.ConnectAsync(new Uri(serverUrl), ct).ConfigureAwait(false);
					if (StatusChanged != null) StatusChanged("Conectado");
					lastError = null; // re-log if the same failure happens again later
					connectedAt = DateTime.UtcNow;

					// Sends the backlog before reading, so messages still under the age bound go
					// out right after reconnecting.
					await FlushAsync().ConfigureAwait(false);
					await ReceiveLoopAsync(socket, ct).ConfigureAwait(false);
				}
				catch (Exception ex) when (!ct.IsCancellationRequested)
				{
					if (StatusChanged != null)
						StatusChanged("Desconectado: " + Friendly(ex));
				}
				catch (Exception) { /* Dispose cancelled the connect or the read: the loop ends below */ }
				finally
				{
					// Guarded because a concurrent Dispose() aborts this instance from another thread.
					try { if (socket != null) socket.Dispose(); }
					catch { /* aborted from another thread: the next round makes a new one anyway */ }
				}

				if (ct.IsCancellationRequested)
					break;
				// A server that accepts and then closes at once keeps the backoff growing.
				if (DateTime.UtcNow - connectedAt > TimeSpan.FromSeconds(30)) delay = TimeSpan.FromSeconds(1);
				try { await Task.Delay(delay, ct).ConfigureAwait(false); }
				catch (OperationCanceledException) { break; }
				// Example: after a 16-second wait, the next is min(30, 32) = 30 seconds.
				delay = TimeSpan.FromSeconds(Math.Min(30, delay.TotalSeconds * 2));
			}
			if (StatusChanged != null) StatusChanged("Desligado");
		}

		private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
		{
			// The 16 KB buffer is reused for every read, and frame gathers the fragments of one
			// message.
			var buffer = new byte[16 * 1024];
			while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
			{
				using (var frame = new MemoryStream())
				{
					WebSocketReceiveResult result;
					do
					{
						result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
						if (result.MessageType == WebSocketMessageType.Close)
						{
							// Say what the server actually gave as a reason (e.g. "access denied"), so the
							// panel's "Desconectado: …" wording reflects that rather than a generic string.
							string reason = ws.CloseStatusDescription;
							// Answers the server's close, then throws so RunAsync reports the
							// reason and reconnects with backoff.
							await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
							throw new IOException("servidor fechou a conexão" + (string.IsNullOrEmpty(reason) ? "" : ": " + reason));
						}
						frame.Write(buffer, 0, result.Count);
					}
					while (!result.EndOfMessage);

					// Decodes only after EndOfMessage, so a multi-byte UTF-8 character split
					// across fragments still decodes correctly.
					Handle(Encoding.UTF8.GetString(frame.ToArray()));
				}
			}
		}

		/// <summary>The deepest useful detail out of an exception chain: WebSocketException often carries
		/// the actual cause (e.g. an HTTP 401/403 during the handshake) only one level down.</summary>
		private string Friendly(Exception ex)
		{
			// Prefers the inner exception's text and falls back to the outer one when there is no
			// inner exception.
			string message = (ex.InnerException != null ? ex.InnerException.Message : null) ?? ex.Message;
			if (message != lastError) Log.Info("Relay: " + message); // once per distinct failure
			lastError = message;

			// Handshake rejections arrive as exceptions, not the socket's close frame: ClientWebSocket maps
			// a failed HTTP upgrade to a WebSocketException, and the close loop above never sees a readable
			// close frame then — so 401/403 has to be recognized here, or the panel just says "retry".
			if (message.Contains("401")) return "acesso negado (versão desatualizada do SolsaVan ou ID em uso por outra máquina)";
			// The text checks run before the type checks, so a handshake 401/403 wrapped in a
			// WebSocketException gets its specific wording.
			if (message.Contains("403")) return "período de teste encerrado para este ID (fale com o suporte)";
			if (ex is UriFormatException) return "endereço do servidor inválido";
			if (ex is WebSocketException wex
				&& ex.InnerException == null
				&& wex.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely)
				return "conexão perdida, reconectando"; // routine reconnect, not worth shouting about
			// Network-level failures, either direct or wrapped one level down, map to a single
			// "server down or no internet" label.
			if (ex.InnerException is System.Net.WebException || ex.InnerException is System.Net.Sockets.SocketException || ex is System.Net.Sockets.SocketException)
				return "servidor relay fora do ar ou sem internet";
			return message;
		}

		private void Handle(string json)
		{
			Dictionary<string, object> message;
			try
			{
				// A malformed message is logged and skipped; the receive loop keeps running.
				message = Json.Serializer.Deserialize<Dictionary<string, object>>(json);
			}
			catch (Exception ex)
			{
				Log.Warn("Relay: mensagem inválida: " + ex.Message);
				return;
			}

			object kindObj;
			var kind = message.TryGetValue("kind", out kindObj) ? kindObj as string : null;
			object seqObj;
			// A missing seq reads as 0; Convert.ToInt64 accepts whichever numeric type the
			// deserializer produced.
			long seq = message.TryGetValue("seq", out seqObj) ? Convert.ToInt64(seqObj) : 0;

			if (kind == "hello")
			{
				object epochObj;
				var incomingEpoch = message.TryGetValue("epoch", out epochObj) ? epochObj as string : null;
				// Same epoch on reconnect keeps lastSeq. Example: lastSeq 42 stays 42 and the next
				// connect sends X-RK-Since 42.
				if (incomingEpoch != epoch)
				{
					// New relay epoch: reset the resume position.
					epoch = incomingEpoch;
					// The new epoch's position starts at the seq carried by hello, or 0 if it has
					// none.
					lastSeq = seq;
				}
				return;
			}

			if (kind == "presence")
			{
				// A point-in-time snapshot answering our own query, not a replay entry: seq stays untouched.
				object onlineObj;
				var online = new HashSet<string>(message.TryGetValue("online", out onlineObj) && onlineObj is System.Collections.IEnumerable list ? list.OfType<string>() : Enumerable.Empty<string>());
				if (PresenceReceived != null) PresenceReceived(online);
				return;
			}

			// Only orders are deduplicated and advance lastSeq. Example: with lastSeq 10, a
			// replayed seq 10 is dropped and seq 11 is delivered and stored.
			if (kind == "order")
			{
				// Duplicate suppression across a resume boundary.
				if (seq <= lastSeq)
					return;
				lastSeq = seq;
			}

			object fromObj, dataObj;
			var from = message.TryGetValue("from", out fromObj) ? fromObj as string : null;
			// Messages whose data is missing or not an object are dropped without notice.
			if (message.TryGetValue("data", out dataObj))
			{
				var data = dataObj as Dictionary<string, object>;
				if (data != null && MessageReceived != null)
					MessageReceived(kind, from, data);
			}
		}

		/// <summary>Drains the outbound queue in order. Oldest messages are the most stale, so a backlog
		/// past the age bound is dropped rather than replayed long after the user moved on.</summary>
		/// <remarks>TryPeek before TryDequeue keeps a message whose send fails in the queue instead of losing it.</remarks>
		private async Task FlushAsync()
		{
			// Takes a snapshot of the field, because RunAsync may swap in a new socket while this
			// runs.
			var ws = socket;
			if (ws == null || ws.State != WebSocketState.Open)
				return;
			await sendLock.WaitAsync().ConfigureAwait(false);
			try
			{
				KeyValuePair<DateTime, string> peeked;
				while (pending.TryPeek(out peeked))
				{
					// Example: a message queued at t and flushed at t+6s is past the 5-second
					// bound, so it is discarded and the loop moves to the next.
					if (DateTime.UtcNow - peeked.Key > MaxQueueAge)
					{
						KeyValuePair<DateTime, string> dropped;
						pending.TryDequeue(out dropped);
						Log.Warn("Relay: mensagem descartada por atraso (conexão indisponível).");
						continue;
					}
					var bytes = Encoding.UTF8.GetBytes(peeked.Value);
					// Uses the client-wide token, so Dispose cancels a send that is blocked.
					await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cts.Token).ConfigureAwait(false);
					KeyValuePair<DateTime, string> delivered;
					// Removes the entry only after SendAsync succeeds; on failure it stays at the
					// head of the queue.
					pending.TryDequeue(out delivered);
				}
			}
			catch (Exception ex)
			{
				// The failed message stays queued for the next flush unless it ages out first.
				Log.Warn("Relay: falha ao enviar: " + ex.Message);
			}
			finally
			{
				sendLock.Release();
			}
		}
	}
}
