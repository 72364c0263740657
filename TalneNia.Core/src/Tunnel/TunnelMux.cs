using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipelines;

namespace TalneNia.Core.Tunnel;

/// <summary>
/// Byte streams carried over one message channel (a WebRTC data channel), so a TLS connection to
/// the host's HTTPS address runs inside it end to end. Both ends speak the same framing: every
/// message is <c>[kind:1][stream id:4, little endian][payload]</c>, kind 1 opening a stream,
/// 2 carrying its bytes and 3 closing it. The client opens streams; the host accepts them.
/// </summary>
public sealed class TunnelMux : IDisposable
{
	private const byte OpenKind = 1, DataKind = 2, CloseKind = 3;

	/// <summary>Bytes per message, well inside what a data channel carries in one piece.</summary>
	private const int Chunk = 16 * 1024;

	private readonly Func<byte[], CancellationToken, Task> _send;
	private readonly SemaphoreSlim _sending = new(1, 1);
	private readonly ConcurrentDictionary<int, TunnelStream> _streams = new();
	private int _lastId;

	/// <summary>A stream the other end opened.</summary>
	public event Action<Stream>? Accepted;

	public TunnelMux(Func<byte[], CancellationToken, Task> send) => _send = send;

	/// <summary>Open a stream to the other end.</summary>
	public async Task<Stream> OpenAsync(CancellationToken ct = default)
	{
		var stream = Add(Interlocked.Increment(ref _lastId));
		await SendAsync(OpenKind, stream.Id, ReadOnlyMemory<byte>.Empty, ct);
		return stream;
	}

	/// <summary>Hand every message that arrives on the channel here, in order.</summary>
	public void OnMessage(byte[] message)
	{
		if (message.Length < 5) return;
		var id = BinaryPrimitives.ReadInt32LittleEndian(message.AsSpan(1));
		switch (message[0])
		{
			case OpenKind:
				Accepted?.Invoke(Add(id));
				break;
			case DataKind when _streams.TryGetValue(id, out var s):
				s.Arrived(message.AsSpan(5));
				break;
			case CloseKind when _streams.TryRemove(id, out var s):
				s.Ended();
				break;
		}
	}

	private TunnelStream Add(int id) => _streams[id] = new TunnelStream(this, id);

	private async Task SendAsync(byte kind, int id, ReadOnlyMemory<byte> payload, CancellationToken ct)
	{
		var message = new byte[5 + payload.Length];
		message[0] = kind;
		BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(1), id);
		payload.CopyTo(message.AsMemory(5));
		// One message at a time, so a stream's bytes arrive in the order they were written.
		await _sending.WaitAsync(ct);
		try { await _send(message, ct); }
		finally { _sending.Release(); }
	}

	public void Dispose()
	{
		foreach (var id in _streams.Keys)
			if (_streams.TryRemove(id, out var s)) s.Ended();
	}

	/// <summary>One stream: what arrives is read from a pipe, what is written goes out in chunks.</summary>
	private sealed class TunnelStream : Stream
	{
		private readonly TunnelMux _mux;
		// Arrivals come on the channel's own thread and must never wait, so the pipe has no limit.
		private readonly Pipe _in = new(new PipeOptions(pauseWriterThreshold: 0));
		private readonly Stream _reader;
		private int _closed;

		public readonly int Id;

		public TunnelStream(TunnelMux mux, int id)
		{
			_mux = mux;
			Id = id;
			_reader = _in.Reader.AsStream();
		}

		public void Arrived(ReadOnlySpan<byte> data)
		{
			_in.Writer.Write(data);
			_ = _in.Writer.FlushAsync();
		}

		public void Ended() => _in.Writer.Complete();

		public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
			await _reader.ReadAsync(buffer, ct);

		public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
			ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

		public override int Read(byte[] buffer, int offset, int count) => _reader.Read(buffer, offset, count);

		public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
		{
			if (_closed != 0) throw new IOException("The tunnel stream is closed.");
			for (var at = 0; at < buffer.Length; at += Chunk)
				await _mux.SendAsync(DataKind, Id, buffer.Slice(at, Math.Min(Chunk, buffer.Length - at)), ct);
		}

		public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
			WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();

		public override void Write(byte[] buffer, int offset, int count) =>
			WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

		public override void Flush() { }
		public override bool CanRead => true;
		public override bool CanWrite => true;
		public override bool CanSeek => false;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();

		protected override void Dispose(bool disposing)
		{
			// The other end hears of it once; a stream it already closed is simply dropped.
			if (Interlocked.Exchange(ref _closed, 1) == 0 && _mux._streams.TryRemove(Id, out _))
				_ = _mux.SendAsync(CloseKind, Id, ReadOnlyMemory<byte>.Empty, default).ContinueWith(_ => { });
			_in.Writer.Complete();
			base.Dispose(disposing);
		}
	}
}
