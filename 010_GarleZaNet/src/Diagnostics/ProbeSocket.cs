/*
 * Wraps a ClientWebSocket so that, once ConnectAsync succeeds, a background loop reassembles each
 * message's frames and posts the decoded UTF-8 text to an unbounded channel read through Messages.
 * Sends are serialized by a one-slot semaphore, since ClientWebSocket allows only one send at a
 * time. Dispose cancels the shared stop token and aborts the socket, which ends the loop and
 * completes the channel.
 */
using System.Net.WebSockets;
using System.Threading.Channels;
using static GarleZa.Net.HappyEyeballs;
using System.Buffers;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace GarleZa.Net.Diagnostics;

/// <summary>
/// A WebSocket whose receive loop runs all along, feeding a channel.
/// One text message = one logical message.
/// </summary>
sealed class ProbeSocket : IDisposable
{
	readonly string label;
	readonly ClientWebSocket socket = new();
	readonly System.Threading.SemaphoreSlim send = new(1, 1);
	readonly Channel<string> messages = Channel.CreateUnbounded<string>();
	readonly CancellationTokenSource stop = new();

	public ProbeSocket(string label) => this.label = label;

	/// <summary>All text received, in arrival order.</summary>
	public ChannelReader<string> Messages => this.messages.Reader;

	public async Task ConnectAsync(Uri uri, Action<ClientWebSocketOptions> configure, CancellationToken cancellation)
	{
		this.socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
		configure(this.socket.Options);

		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
		// The handshake is capped at ten seconds, while the caller's token can still cancel it
		// sooner.
		timeout.CancelAfter(TimeSpan.FromSeconds(10));
		await this.socket.ConnectAsync(uri, WebSocketInvoker, timeout.Token).ConfigureAwait(false);
		// Receiving starts only after the handshake succeeds; the task is not awaited, so its end
		// shows only as the channel completing.
		_ = Task.Run(this.ReceiveAsync);
	}

	public async Task SendAsync(string text, CancellationToken cancellation)
	{
		var bytes = Encoding.UTF8.GetBytes(text);
		await this.send.WaitAsync(cancellation).ConfigureAwait(false);
		try { await this.socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellation).ConfigureAwait(false); }
		finally { this.send.Release(); }
	}

	async Task ReceiveAsync()
	{
		var buffer = new byte[64 * 1024];
		var assembly = new MemoryStream();
		try
		{
			while (!this.stop.IsCancellationRequested && this.socket.State == WebSocketState.Open)
			{
				// One stream is reused for every message, and clearing it drops the previous
				// message's bytes.
				assembly.SetLength(0);
				WebSocketReceiveResult result;
				do
				{
					result = await this.socket.ReceiveAsync(new ArraySegment<byte>(buffer), this.stop.Token).ConfigureAwait(false);
					// A close frame discards any partly assembled message.
					if (result.MessageType == WebSocketMessageType.Close) return;
					assembly.Write(buffer, 0, result.Count);
				}
				while (!result.EndOfMessage);

				// GetBuffer avoids a copy, but only the first Length bytes are valid.
				this.messages.Writer.TryWrite(Encoding.UTF8.GetString(assembly.GetBuffer(), 0, (int)assembly.Length));
			}
		}
		catch (Exception e) when (e is OperationCanceledException or WebSocketException or ObjectDisposedException)
		{ }
		finally
		{
			// Wake anything still waiting, so a dead connection shows as silence rather than a hang.
			this.messages.Writer.TryComplete();
		}
	}

	public void Dispose()
	{
		this.stop.Cancel();
		try { this.socket.Abort(); } catch (Exception) { }
		this.socket.Dispose();
	}

	public override string ToString() => this.label;
}
