using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Solnevik.Scale;

/// <summary>Finds scales on the till's own subnets by the PV2 weight helper handshake on UDP 5001.</summary>
public static class ScaleDiscovery
{
	private static uint Value(string address) => IPAddress.TryParse(address, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork
		? ip.GetAddressBytes().Aggregate(0u, (sum, b) => sum << 8 | b) : throw new FormatException(address);

	private static string Text(uint value) => new IPAddress([(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value]).ToString();

	private static uint Mask(int prefix) => prefix <= 0 ? 0 : prefix >= 32 ? uint.MaxValue : uint.MaxValue << (32 - prefix);

	/// <summary>True when the address is a host of the network: inside its prefix, not its network or broadcast address.</summary>
	public static bool OnLink(ScaleNetwork network, string address)
	{
		if (!IPAddress.TryParse(address, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork || network.PrefixLength is < 1 or > 32) return false;
		uint mask = Mask(network.PrefixLength), target = Value(address);
		if ((target & mask) != (Value(network.Address) & mask)) return false;
		return network.PrefixLength >= 31 || (target & ~mask) != 0 && (target & ~mask) != ~mask;
	}

	/// <summary>
	/// The local hosts of each network, without the till's own addresses; a network wider than /24 is searched in
	/// the /24 around the till's address.
	/// </summary>
	public static string[] Targets(IEnumerable<ScaleNetwork> networks)
	{
		var all = networks.Where(n => ScaleExchange.LocalAddress(n.Address) && n.PrefixLength is >= 1 and <= 32).ToArray();
		var own = all.Select(n => n.Address).ToHashSet();
		return [.. all.SelectMany(n =>
		{
			var range = n with { PrefixLength = Math.Max(n.PrefixLength, 24) };
			uint mask = Mask(range.PrefixLength), first = Value(n.Address) & mask;
			return Enumerable.Range(0, (int)(~mask + 1)).Select(i => Text(first + (uint)i)).Where(a => OnLink(range, a));
		}).Where(a => !own.Contains(a) && ScaleExchange.LocalAddress(a)).Distinct()];
	}

	/// <summary>Probes every target, at most 32 at a time, and returns those whose probe answered true, in target order.</summary>
	public static async Task<string[]> Find(IEnumerable<ScaleNetwork> networks, CancellationToken token,
		Func<string, CancellationToken, Task<bool>> probe, IProgress<(int Completed, int Total)>? progress = null)
	{
		string[] targets = Targets(networks);
		using var slots = new SemaphoreSlim(32);
		int completed = 0;
		progress?.Report((0, targets.Length));
		bool[] found = await Task.WhenAll(targets.Select(async address =>
		{
			await slots.WaitAsync(token);
			try { return await probe(address, token); }
			finally
			{
				slots.Release();
				progress?.Report((Interlocked.Increment(ref completed), targets.Length));
			}
		}));
		token.ThrowIfCancellationRequested();
		return [.. targets.Where((_, i) => found[i])];
	}

	/// <summary>
	/// Sends a PV2 connect query and waits one second for a connect reply ("reply", then a disconnect is sent),
	/// counting other datagrams as rejected; otherwise "timeout" or "socket-error" with the socket's error code.
	/// A fresh socket each time, because Mono hands a cancelled receive to the next call on the same client.
	/// </summary>
	public static async Task<ScaleProbeResult> ProbeDetailed(IPEndPoint target, CancellationToken token, IPAddress? source)
	{
		string address = target.Address.ToString();
		int received = 0, rejected = 0;
		using var socket = new UdpClient(new IPEndPoint(source ?? IPAddress.Any, 0));
		using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
		wait.CancelAfter(TimeSpan.FromSeconds(1));
		try
		{
			socket.Connect(target);
			await socket.SendAsync(ScaleWeightSession.ConnectQuery(DateTime.Now), wait.Token);
			while (true)
			{
				byte[] packet = (await socket.ReceiveAsync(wait.Token)).Buffer;
				if (!ScaleWeightSession.IsConnectReply(packet)) { rejected++; continue; }
				received++;
				await socket.SendAsync(ScaleWeightSession.DisconnectQuery(), token);
				return new ScaleProbeResult(address, "reply", received, rejected);
			}
		}
		catch (OperationCanceledException) when (!token.IsCancellationRequested)
		{
			return new ScaleProbeResult(address, "timeout", received, rejected);
		}
		catch (SocketException e)
		{
			return new ScaleProbeResult(address, "socket-error", received, rejected, e.SocketErrorCode.ToString());
		}
	}
}
